/*
 * Checks IppMessage serialization and parsing by round trips. A message is built from attributes,
 * groups and collections, serialized, parsed back and compared attribute by attribute. Parse takes
 * a flag saying whether the bytes are a server response, which decides how the header's
 * status-or-operation field is read. Other tests feed hand-built byte arrays, through a stream
 * that returns three bytes a read and through ParseError. They check that split reads are joined
 * and that malformed messages raise IppConverterException with a specific MessageErrorType.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using IppConverter;
using IppConverter.Exceptions;
using IppCore;
using IppCore.Core;
using IppCore.Helpers;
using IppCore.Jobs;
using IppCore.Jobs.Enums;
using IppCore.Printers;
using Xunit;

namespace Tests
{
    public class IppTests
    {
        /// <summary>
        /// Serializes to a byte array and parses it again; isServerResponse must match the kind of
        /// message that was built.
        /// </summary>
        private static IppMessage RoundTrip(IppMessage message, bool isServerResponse) =>
            IppMessage.Parse(new MemoryStream(message.Serialize()), isServerResponse);

        /// <summary>
        /// Compares names, tags and value lists of both groups in order, so a reordered or retagged
        /// attribute fails.
        /// </summary>
        private static void AssertSameAttributes(IppGroup expected, IppGroup actual)
        {
            Assert.Equal(expected.Attributes.Select(a => a.Name), actual.Attributes.Select(a => a.Name));
            Assert.Equal(expected.Attributes.Select(a => a.Tag), actual.Attributes.Select(a => a.Tag));
            Assert.Equal(expected.Attributes.Select(a => a.Values), actual.Attributes.Select(a => a.Values));
        }

        [Fact]
        public void PrintJobRequest_SerializesAndParsesBack()
        {
            var request = new IppMessage
            {
                VersionMajor = 2, VersionMinor = 0, OperationId = OperationId.PrintJob, RequestId = 7,
                Data = new MemoryStream(Encoding.ASCII.GetBytes("%PDF-1.7 document"))
            };
            request.AddAttribute(IppTag.OperationAttributesTag, new IppAttribute(IppTag.Charset, "attributes-charset", Utility.ConvertToByte("utf-8")));
            request.AddAttribute(IppTag.OperationAttributesTag, new IppAttribute(IppTag.Uri, "printer-uri", Utility.ConvertToByte("ipp://127.0.0.1/ipp/print")));
            // Two keyword values under one attribute; the parse must keep both, as checked below.
            request.AddAttribute(IppTag.JobAttributesTag, new IppAttribute(IppTag.Keyword, "finishings-col", Utility.ConvertToByte("staple", "punch")));
            var mediaSize = new IppCollection { Name = "media-size" };
            mediaSize.Attributes.Add(new IppAttribute(IppTag.Integer, "x-dimension", Utility.ConvertToByte(21000)));
            mediaSize.Attributes.Add(new IppAttribute(IppTag.Integer, "y-dimension", Utility.ConvertToByte(29700)));
            // media-size goes in as a nested collection of media-col, and media-type is then added
            // as a plain member.
            var mediaCol = Utility.CreateIppCollection("media-col", mediaSize);
            mediaCol.Attributes.Add(new IppAttribute(IppTag.Keyword, "media-type", Utility.ConvertToByte("stationery")));
            request.AddCollection(IppTag.JobAttributesTag, mediaCol);

            var parsed = RoundTrip(request, false);

            Assert.Equal(OperationId.PrintJob, parsed.OperationId);
            // A request carries an operation id, so the parsed status code stays null.
            Assert.Null(parsed.StatusCode);
            Assert.Equal(7, parsed.RequestId);
            Assert.Equal(2, parsed.VersionMajor);
            Assert.Equal(new[] { IppTag.OperationAttributesTag, IppTag.JobAttributesTag }, parsed.IppGroups.Keys.ToArray());
            AssertSameAttributes(request.OperationAttributes, parsed.OperationAttributes);
            AssertSameAttributes(request.JobAttributes, parsed.JobAttributes);
            Assert.Equal(2, parsed.JobAttributes.Attributes[0].Values.Count);
            var col = Assert.Single(parsed.JobAttributes.Collections);
            Assert.Equal("media-col", col.Name);
            Assert.Equal("media-type", Assert.Single(col.Attributes).Name);
            // The nested collection is kept apart from the collection's plain attributes.
            var size = Assert.Single(col.IppCollections);
            Assert.Equal("media-size", size.Name);
            Assert.Equal(new[] { "x-dimension", "y-dimension" }, size.Attributes.Select(a => a.Name));
            Assert.Equal(29700, EndianParser.ParseInt32BigEndian(size.Attributes[1].Values[0], 0));
            Assert.Equal("%PDF-1.7 document", new StreamReader(parsed.Data).ReadToEnd());
            Assert.Contains("Name : x-dimension", parsed.ToString());
        }

        [Fact]
        public void Response_ReadsItsStatusCodeFromTheHeader()
        {
            var response = new IppMessage { VersionMajor = 1, VersionMinor = 1, StatusCode = StatusCode.ClientErrorNotFound, RequestId = 3 };
            // Read as a server response, the header's second field is the status, so the operation
            // id is null. With no attributes added, no group is present.
            var parsed = RoundTrip(response, true);
            Assert.Equal(StatusCode.ClientErrorNotFound, parsed.StatusCode);
            Assert.Null(parsed.OperationId);
            Assert.Empty(parsed.IppGroups);
        }

        [Fact]
        public void PrinterAndJobAttributes_ParseBackFromAResponse()
        {
            var printer = new Printer
            {
                PrinterName = "Office", ColorSupported = true, CopiesSupported = Tuple.Create(1, 99),
                OperationsSupported = new[] { (int)OperationId.PrintJob, (int)OperationId.GetPrinterAttributes },
                DocumentFormatSupported = new[] { "application/pdf", "image/urf" }
            };
            var job = new Job { JobId = 12, JobName = "report", JobUri = "ipp://127.0.0.1/jobs/12", JobState = JobState.Processing, JobStateReasons = "none", JobOriginatingUsername = "alice" };
            // The job's attribute list is filled here, before job.Attributes is read below.
            job.CreateAttributesDictionary();
            var response = new IppMessage { VersionMajor = 2, StatusCode = StatusCode.SuccessfulOk, RequestId = 1 };
            foreach (var attribute in new[] { printer.PrinterNameAttribute, printer.ColorSupportedAttribute, printer.CopiesSupportedAttribute,
                         printer.OperationsSupportedAttribute, printer.DocumentFormatSupportedAttribute })
                response.AddAttribute(IppTag.PrinterAttributesTag, attribute);
            job.Attributes.ForEach(a => response.AddAttribute(IppTag.JobAttributesTag, a));

            var parsed = RoundTrip(response, true);

            AssertSameAttributes(response.PrinterAttributes, parsed.PrinterAttributes);
            AssertSameAttributes(response.JobAttributes, parsed.JobAttributes);
            var text = parsed.ToString();
            // The copies range 1 to 99 shows in the text form as a RangeOfInteger attribute, and
            // at least one attribute carries the NoValue tag.
            Assert.Contains("Tag : RangeOfInteger", text);
            Assert.Contains("1 - 99", text);
            Assert.Contains("image/urf", text);
            Assert.Contains("Tag : NoValue", text);
        }

        /// <summary>A stream that hands out at most three bytes a read, as a network stream may.</summary>
        private class TrickleStream : MemoryStream
        {
            public TrickleStream(byte[] data) : base(data) { }
            /// <summary>
            /// Caps each read at three bytes whatever count is asked for, so a parser that assumes
            /// one read fills its buffer would lose data.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 3));
        }

        [Fact]
        public void ResponseListingSeveralJobs_IsReadWholeFromAStreamThatTrickles()
        {
            // A group tag byte and a value tag byte, then a two-byte name length of 6 and the name
            // job-id, then a two-byte value length of 4 and the id as a big-endian Int32.
            byte[] JobGroup(int id) => new byte[] { 0x02, 0x21, 0, 6 }.Concat(Encoding.ASCII.GetBytes("job-id"))
                .Concat(new byte[] { 0, 4 }).Concat(EndianParser.ConvertInt32ToBigEndian(id)).ToArray();
            // An eight-byte header that parses as version 2, status SuccessfulOk and request id 1,
            // then the same group twice and one closing byte.
            var response = new byte[] { 2, 0, 0, 0, 0, 0, 0, 1 }.Concat(JobGroup(1)).Concat(JobGroup(2)).Concat(new byte[] { 0x03 }).ToArray();

            var parsed = IppMessage.Parse(new TrickleStream(response), isServerResponse: true);

            Assert.Equal(StatusCode.SuccessfulOk, parsed.StatusCode);
            // Both groups' attributes land in JobAttributes, job 1 before job 2.
            Assert.Equal(new[] { 1, 2 }, parsed.JobAttributes.Attributes.Select(a => EndianParser.ParseInt32BigEndian(a.Values[0], 0)));
        }

        [Fact]
        public void ClearedGroup_IsLeftOut_AndAMultiValuedCollectionMemberParsesBack()
        {
            var request = new IppMessage { VersionMajor = 2, OperationId = OperationId.PrintJob, RequestId = 1 };
            var mediaCol = new IppCollection { Name = "media-col" };
            mediaCol.Attributes.Add(new IppAttribute(IppTag.Keyword, "media-source", Utility.ConvertToByte("tray-1", "tray-2")));
            request.AddCollection(IppTag.JobAttributesTag, mediaCol);
            request.AddAttribute(IppTag.UnsupportedAttributesTag, new IppAttribute(IppTag.Keyword, "sides", Utility.ConvertToByte("one-sided")));
            // Clearing the property drops the group it was added to, so only the job group is
            // serialized.
            request.UnsupportedAttributes = null;

            var parsed = RoundTrip(request, false);

            Assert.Equal(new[] { IppTag.JobAttributesTag }, parsed.IppGroups.Keys.ToArray());
            var member = Assert.Single(Assert.Single(parsed.JobAttributes.Collections).Attributes);
            // A collection member with two values keeps both, in order.
            Assert.Equal(new[] { "tray-1", "tray-2" }, member.Values.Select(v => Encoding.ASCII.GetString(v)));
        }

        [Fact]
        public void UserWithoutAPassword_IsFoundInASet()
        {
            // Two separate User instances with the same name and no password must compare equal
            // and hash alike for the set to find one.
            Assert.Contains(new User { Username = "alice" }, new HashSet<User> { new User { Username = "alice" } });
        }

        /// <summary>
        /// Parses with the default response flag and returns the error type of the
        /// IppConverterException that must be thrown.
        /// </summary>
        private static IppMessageErrorType ParseError(params byte[] message) =>
            Assert.Throws<IppConverterException>(() => IppMessage.Parse(new MemoryStream(message))).MessageErrorType;

        [Fact]
        public void Deserializer_RejectsMalformedMessages()
        {
            // Version 2.0, operation bytes 0 and 2, request id 1.
            byte[] header = { 2, 0, 0, 2, 0, 0, 0, 1 };
            byte[] Message(params byte[] body) => header.Concat(body).ToArray();
            byte[] charset = { 0x47, 0, 1, (byte)'a', 0, 1, (byte)'b' };

            Assert.Equal(IppMessageErrorType.UnexpectedEndOfMessage, ParseError(2, 0, 0, 2));
            Assert.Equal(IppMessageErrorType.UnknownTag, ParseError(Message(0x0f, 0x03)));
            Assert.Equal(IppMessageErrorType.MissingAttributeGroupTag, ParseError(Message(0x47, 0x03)));
            // The same group tag byte opens two groups in one request.
            Assert.Equal(IppMessageErrorType.MoreSameAttributeGroups,
                ParseError(Message(new byte[] { 0x01 }.Concat(charset).Concat(new byte[] { 0x01, 0x03 }).ToArray())));
            Assert.Equal(IppMessageErrorType.MalformedMessage,
                ParseError(Message(0x02, 0x34, 0, 1, (byte)'c', 0, 0, 0x44, 0, 0, 0, 1, (byte)'k', 0x37, 0, 0, 0, 0, 0x03)));
            // Request id bytes with the top bit set.
            Assert.Equal(IppMessageErrorType.BadRequestId, ParseError(2, 0, 0, 2, 0x80, 0, 0, 0, 0x03));
            // The attribute declares a five-byte name, but only one byte follows.
            Assert.Equal(IppMessageErrorType.UnexpectedEndOfMessage, ParseError(Message(0x01, 0x47, 0, 5, (byte)'a')));
        }
    }
}
