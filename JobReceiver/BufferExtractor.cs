using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace JobReceiver
{
    /// <summary>
    /// Reads the text lines of a job header out of the job's leading bytes.
    /// </summary>
    public class BufferExtractor : IBufferExtractor
    {
        public List<string> ExtractLines(string start, string end, byte[] buffer)
        {
            // Latin-1 keeps one character for each byte, whatever the job's encoding.
            var text = Encoding.GetEncoding("iso-8859-1").GetString(buffer);
            var startIndex = text.IndexOf(start, StringComparison.Ordinal);
            if (startIndex < 0)
            {
                return new List<string>();
            }

            var endIndex = text.IndexOf(end, startIndex + start.Length, StringComparison.Ordinal);
            var header = text.Substring(startIndex, (endIndex < 0 ? text.Length : endIndex) - startIndex);
            return header.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim()).Where(line => line.Length > 0).ToList();
        }
    }
}
