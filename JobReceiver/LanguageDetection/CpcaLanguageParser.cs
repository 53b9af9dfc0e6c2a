/*
 * Walks a stream of CPCA packets, either collecting the document language announced in
 * set-document packets or copying the payload of send packets into a file. Both passes share one
 * loop: OpenCpcaPacket reads the header and fixed fields, a handler consumes part of the
 * parameter, and CloseCpcaPacket skips the remainder so the reader lands on the next packet. The
 * loop ends at the first position whose three bytes do not match the header, which includes end of
 * stream, since ReadBytes then returns fewer bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Contracts;
using NLog;

namespace JobReceiver.LanguageDetection
{
    public class CpcaLanguageParser
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly byte[] cpcaPacketHeader = { 0xCD, 0xCA, 0x10 };
        private static readonly byte[] cpcaAttributeDocumentFormat = { 0x00, 0x2e };
        private static readonly byte cpcaSetDocumentOperation = 0x18;
        private static readonly byte cpcaSendOperation = 0x1A;
        /// <summary>
        /// Set-document packets whose parameter is this long or shorter are not checked for a
        /// language attribute.
        /// </summary>
        private static readonly int cpcaMinimalLengthOfExtendedSetDocumentOperation = 4;

        public void AnalyseStream(List<JobLanguage> languages, BinaryReader reader)
        {
            CpcaPacket packet = null;
            do
            {
                packet = OpenCpcaPacket(reader);
                if (packet != null)
                {
                    // Any other packet consumes none of its parameter, so 0 makes CloseCpcaPacket
                    // skip the whole parameter.
                    int readBytesFromPacket = packet.OperationCode == cpcaSetDocumentOperation && packet.ParameterLength > cpcaMinimalLengthOfExtendedSetDocumentOperation
                        ? ProcessLanguageFamilyPacket(reader, languages)
                        : 0;
                    // Subtracting what the handler read keeps the reader aligned; for example, a
                    // parameter length of 10 with 3 bytes read leaves 7 to skip.
                    CloseCpcaPacket(reader, packet.ParameterLength - readBytesFromPacket);
                }
            } while (packet != null);
        }

        public void ExtractPrintDataToFile(BinaryReader reader, string outputFilePath)
        {
            logger.Debug($"Going to extract print data from CPCA job into file {outputFilePath}...");
            // FileMode.Create replaces any existing file at the path.
            using (var outFileStream = new FileStream(outputFilePath, FileMode.Create))
            using (var writer = new BinaryWriter(outFileStream))
            {
                CpcaPacket packet = null;
                do
                {
                    packet = OpenCpcaPacket(reader);
                    if (packet != null)
                    {
                        int readBytesFromPacket = packet.OperationCode == cpcaSendOperation
                            ? StoreDataFromSendPacket(reader, writer, packet.ParameterLength)
                            : 0;
                        CloseCpcaPacket(reader, packet.ParameterLength - readBytesFromPacket);
                    }
                } while (packet != null);

                writer.Close();
            }
        }

        /// <summary>
        /// Fixed layout read here: 3 header bytes, 1 ignored byte, a 2-byte operation code, 2
        /// ignored bytes, a 2-byte parameter length and 10 ignored bytes, which is 20 bytes before
        /// the parameter. On a header mismatch only the header bytes are consumed, and null is
        /// returned.
        /// </summary>
        private CpcaPacket OpenCpcaPacket(BinaryReader reader)
        {
            CpcaPacket packet = null;

            bool isCpcaPacket = ReadCpcaPacketHeader(reader);
            if (isCpcaPacket)
            {
                SkipBytes(reader, 1);
                int operationCode = ReadTwoBytesAsInt(reader);
                SkipBytes(reader, 2);
                int parameterLength = ReadTwoBytesAsInt(reader);
                packet = new CpcaPacket(operationCode, parameterLength);
                SkipBytes(reader, 10);
            }
            return packet;
        }

        private void CloseCpcaPacket(BinaryReader reader, int bytesToSkipToEndOfPacket)
        {
            // A zero or negative remainder skips nothing.
            if (bytesToSkipToEndOfPacket > 0)
            {
                SkipBytes(reader, bytesToSkipToEndOfPacket);
            }
        }

        private int ProcessLanguageFamilyPacket(BinaryReader reader, List<JobLanguage> languages)
        {
            // The two attribute bytes always count as read, and the value byte counts only when
            // the attribute matches.
            int lengthRead = 2;
            byte[] attribute = reader.ReadBytes(2);
            if (cpcaAttributeDocumentFormat.SequenceEqual(attribute))
            {
                byte value = reader.ReadByte();
                lengthRead++;
                JobLanguage language;
                // Value 0x03 maps to Plcl1 and 0x06 to Plcl5. Any other value is still recorded,
                // as LanguageUnknown.
                switch (value)
                {
                    case 0x03:
                        language = JobLanguage.Plcl1;
                        break;
                    case 0x06:
                        language = JobLanguage.Plcl5;
                        break;
                    default:
                        language = JobLanguage.LanguageUnknown;
                        break;
                }
                logger.Debug($"CPCA document wraps [{language}] print job");
                languages.Add(language);
            }
            return lengthRead;
        }

        private int StoreDataFromSendPacket(BinaryReader reader, BinaryWriter writer, int length)
        {
            // The first parameter byte is skipped but counted, and the other length-1 bytes are
            // copied one by one. For example, a length of 5 skips 1, copies 4 and returns 5, so
            // nothing is left to close.
            int lengthRead = 1;
            SkipBytes(reader, 1);
            for (int i = 1; i < length; i++)
            {
                byte value = reader.ReadByte();
                lengthRead++;
                writer.Write(value);
            }
            writer.Flush();
            return lengthRead;
        }

        private bool ReadCpcaPacketHeader(BinaryReader reader)
        {
            var readCpcaHeaderBytes = reader.ReadBytes(3);
            return cpcaPacketHeader.SequenceEqual<byte>(readCpcaHeaderBytes);
        }

        private void SkipBytes(BinaryReader reader, int countOfBytesToSkip)
        {
            reader.ReadBytes(countOfBytesToSkip);
        }

        private int ReadTwoBytesAsInt(BinaryReader reader)
        {
            byte[] readBytes = ReadBytes(reader, 2);
            // Big-endian: bytes 0x01, 0x2C give 1*256 + 44 = 300.
            return ToInt(readBytes[0]) * 256 + ToInt(readBytes[1]);
        }

        private byte[] ReadBytes(BinaryReader reader, int countOfBytesToRead)
        {
            return reader.ReadBytes(countOfBytesToRead);
        }

        private int ToInt(byte b)
        {
            return b & 0xFF;
        }
    }
}
