namespace JobReceiver
{
    public static class ByteArrayExtensions
    {
        /// <summary>
        /// The index of the first occurrence of pattern in buffer, or -1.
        /// </summary>
        public static int LocateFirst(this byte[] buffer, byte[] pattern)
        {
            for (var i = 0; i <= buffer.Length - pattern.Length; i++)
            {
                var j = 0;
                while (j < pattern.Length && buffer[i + j] == pattern[j])
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
