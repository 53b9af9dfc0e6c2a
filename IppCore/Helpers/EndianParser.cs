/*
 * Converts between .NET integers and big-endian byte arrays. The Parse methods check that the
 * slice fits and copy it into a fresh buffer, so the caller's array is never reordered. They
 * reverse that buffer on little-endian hosts and then read it with BitConverter. The Convert
 * methods do the same in the other direction. For example, bytes 00 00 01 02 at index 0 parse to
 * 258, and 258 converts back to 00 00 01 02.
 */
using System;
using System.Linq;
using System.Text;

namespace IppCore.Helpers
{
    public static class EndianParser
    {
        public static int ParseInt32BigEndian(byte[] array, int startIndex)
        {
            // A slice that runs past the end is rejected with ArgumentException. A negative
            // startIndex passes this check and fails in Array.Copy instead.
            if (array.Length < startIndex + sizeof(Int32))
            {
                throw new ArgumentException("array does not have 4 bytes from startIndex for Int32");
            }

            byte[] buffer = new byte[sizeof(Int32)];
            Array.Copy(array, startIndex, buffer, 0, sizeof(Int32));
            if (BitConverter.IsLittleEndian)
                Array.Reverse(buffer);

            return BitConverter.ToInt32(buffer, 0);
        }

        public static UInt16 ParseUShort16BigEndian(byte[] array, int startIndex)
        {
            if (array.Length < startIndex + sizeof(UInt16))
            {
                throw new ArgumentException("array does not have 2 bytes from startIndex for UInt16");
            }

            byte[] buffer = new byte[sizeof(UInt16)];
            Array.Copy(array, startIndex, buffer, 0, sizeof(UInt16));
            if (BitConverter.IsLittleEndian)
                Array.Reverse(buffer);

            return BitConverter.ToUInt16(buffer, 0);
        }

        public static short ParseShort16BigEndian(byte[] array, int startIndex)
        {
            if (array.Length < startIndex + sizeof(short))
            {
                throw new ArgumentException("array does not have 2 bytes from startIndex for UInt16");
            }

            byte[] buffer = new byte[sizeof(short)];
            Array.Copy(array, startIndex, buffer, 0, sizeof(short));
            if (BitConverter.IsLittleEndian)
                Array.Reverse(buffer);

            // Reads the value as signed, so bytes FF FE give -2, where ParseUShort16BigEndian
            // would give 65534.
            return BitConverter.ToInt16(buffer, 0);
        }

        public static byte[] ConvertInt32ToBigEndian(int number)
        {
            // GetBytes returns host order, so after the reverse on little-endian hosts the most
            // significant byte comes first.
            byte[] bytes = BitConverter.GetBytes(number);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);

            return bytes;
        }

        public static byte[] ConvertInt64ToBigEndian(Int64 number)
        {
            // Gives 8 bytes, so 1 becomes 00 00 00 00 00 00 00 01.
            byte[] bytes = BitConverter.GetBytes(number);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);

            return bytes;
        }

        public static byte[] ConvertUInt32ToBigEndian(UInt32 number)
        {
            byte[] bytes = BitConverter.GetBytes(number);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);

            return bytes;
        }

        public static byte[] ConvertShort16ToBigEndian(short number)
        {
            byte[] bytes = BitConverter.GetBytes(number);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);

            return bytes;
        }
    }
}
