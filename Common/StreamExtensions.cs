using System;
using System.IO;
using System.Threading.Tasks;

namespace Common
{
    public static class StreamExtensions
    {
        /// <summary>
        /// Copies the stream to its end and answers the number of bytes copied; throws a
        /// TimeoutException when no data comes within waitForDataTimeout.
        /// </summary>
        public static async Task<long> Copy(this Stream source, Stream destination, int bufferSize, TimeSpan waitForDataTimeout)
        {
            var buffer = new byte[bufferSize];
            long copied = 0;
            while (true)
            {
                var reading = source.ReadAsync(buffer, 0, buffer.Length);
                if (!await reading.Before(waitForDataTimeout).ConfigureAwait(false))
                {
                    throw new TimeoutException($"No data came within [{waitForDataTimeout}].");
                }

                var read = await reading.ConfigureAwait(false);
                if (read == 0)
                {
                    return copied;
                }

                await destination.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                copied += read;
            }
        }
    }
}
