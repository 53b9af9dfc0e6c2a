/*
 * Builds and sends the LPD protocol messages for one print job over a NetworkStream and copies the
 * job's data. LprBufferSender calls SendQueue, SendControlFile and BeginLprDataStream, then
 * CopyDataFile or SendBuffer, then EndLprDataStream. Each command goes through Send and, where the
 * server must acknowledge, through CheckResponse, which expects a single zero byte. Every network
 * step restarts the timeout on the job's CancellationTokenSource with CancelAfter, so the timeout
 * bounds each step rather than the whole job. The host name and fixed job number form both the cfA
 * and dfA file names, which must agree between the control file and the data file header.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace LprSender
{
    internal class LprCommunicator
    {
        /// <summary>
        /// Job number placed in both the cfA and dfA file names.
        /// </summary>
        private const string jobSequence = "000";
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Size of each of the two copy buffers and of the drain buffer.
        /// </summary>
        private readonly int bufferSize;
        private readonly Encoding encoding;
        private readonly string hostName;
        private readonly TimeSpan networkOperationTimeout;

        public LprCommunicator(string hostName, Encoding encoding, TimeSpan networkOperationTimeout, int bufferSize)
        {
            this.networkOperationTimeout = networkOperationTimeout;
            this.encoding = encoding;
            this.hostName = hostName;
            this.bufferSize = bufferSize;
        }

        public async Task CopyDataFile(Stream inputStream, long dataLength, NetworkStream outputStream,
            CancellationTokenSource cancellationTokenSource)
        {
            var cancellationToken = cancellationTokenSource.Token;
            var activeBuffer = 0;
            long totalBytesRead = 0;
            // With two buffers the next read fills one while the previous write still sends the
            // other, so a read never overwrites bytes that are being written.
            var buffers = new[]
            {
                new byte[bufferSize],
                new byte[bufferSize]
            };
            Task writing = null;
            for (;;)
            {
                // Restarted for each chunk, so the timeout measures one read-and-write round, not
                // the whole copy.
                cancellationTokenSource.CancelAfter(networkOperationTimeout);
                var reading = inputStream.ReadAsync(buffers[activeBuffer], 0, buffers[activeBuffer].Length,
                    cancellationToken);
                if (writing != null)
                {
                    // Waits for the new read and the previous write together. When the read
                    // returns zero, this also completes the last write before the loop exits.
                    await Task.WhenAll(reading, writing).ConfigureAwait(false);
                }

                var bytesRead = await reading.ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                totalBytesRead += bytesRead;
                // An empty read is the end of the input stream; before dataLength bytes arrived
                // it fails the job, since the printer waits for the announced length.
                if (bytesRead == 0)
                {
                    // With dataLength 100000 and 65536-byte buffers, reads of 65536 and 34464
                    // bytes bring the total to 100000, so the next empty read breaks out.
                    if (totalBytesRead >= dataLength)
                    {
                        break;
                    }

                    throw new IOException($"Input stream ended after [{totalBytesRead}] of [{dataLength}] bytes.");
                }

                writing = outputStream.WriteAsync(buffers[activeBuffer], 0, bytesRead, cancellationToken);
                // Alternates between buffers 0 and 1.
                activeBuffer ^= 1;
            }
        }

        public async Task SendBuffer(byte[] data, NetworkStream outputStream,
            CancellationTokenSource cancellationTokenSource)
        {
            // The timeout is restarted before the check, so an expiry that already happened is
            // still caught here.
            cancellationTokenSource.CancelAfter(networkOperationTimeout);
            cancellationTokenSource.Token.ThrowIfCancellationRequested();
            await outputStream.WriteAsync(data, 0, data.Length).ConfigureAwait(false);
        }

        public async Task SendQueue(PrintJob printJob)
        {
            logger.Trace($"Sending queue [{printJob.QueueName}]");
            // Here the command byte asks the server to receive a job for the named queue, which it
            // must acknowledge with a zero byte.
            var messageBuffer = encoding.GetBytes(FormatLprCommand("\x02", printJob.QueueName));
            await Send(messageBuffer, printJob).ConfigureAwait(false);
            await CheckResponse(printJob).ConfigureAwait(false);
        }

        public static string FormatLprCommand(string command, string commandData)
        {
            // A newline in the data would end the command early, so it becomes a space. For
            // example, FormatLprCommand("P", "a\nb") gives "Pa b" followed by a newline.
            commandData = commandData.Replace('\n', ' ');
            return command + commandData + '\n';
        }


        private async Task Send(byte[] data, PrintJob printJob)
        {
            var cancellationToken = printJob.CancellationSource.Token;
            cancellationToken.ThrowIfCancellationRequested();
            // Cancellation is checked before the timeout is restarted, so an expired step is not
            // extended. The write and the flush share the token.
            printJob.CancellationSource.CancelAfter(networkOperationTimeout);
            await printJob.Output.WriteAsync(data, 0, data.Length, cancellationToken).ConfigureAwait(false);
            await printJob.Output.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        private async Task CheckResponse(PrintJob printJob)
        {
            var cancellationToken = printJob.CancellationSource.Token;
            cancellationToken.ThrowIfCancellationRequested();
            var result = new byte[1];
            printJob.CancellationSource.CancelAfter(networkOperationTimeout);
            // One byte is read. A zero byte is the acknowledgement, and any other value, or a
            // closed connection returning zero bytes, becomes IOException.
            var bytesRead = await printJob.Output.ReadAsync(result, 0, result.Length, cancellationToken)
                .ConfigureAwait(false);
            if (bytesRead != 1 || result[0] != 0)
            {
                throw new IOException("Invalid response from LPR server");
            }
        }

        public async Task SendControlFile(PrintJob printJob)
        {
            logger.Trace($"Sending control file [username = {printJob.UserName}, fileName = {printJob.FileName}, title = {printJob.Title}, hostname = {hostName}].");

            // The announced size is the encoded byte count, not the string length, so multibyte
            // characters are fully counted.
            var controlFileData = encoding.GetBytes(GetLprControlFile(printJob.UserName, hostName, printJob.FileName, printJob.Title));
            var messageBuffer =
                encoding.GetBytes(FormatLprCommand("\x02", controlFileData.Length + " cfA" + jobSequence + hostName));
            // The order is: header with size and cfA name, acknowledgement, control file bytes,
            // one zero byte closing the file, then a second acknowledgement.
            await Send(messageBuffer, printJob).ConfigureAwait(false);
            await CheckResponse(printJob).ConfigureAwait(false);
            await Send(controlFileData, printJob).ConfigureAwait(false);
            await Send(new byte[1], printJob).ConfigureAwait(false);
            await CheckResponse(printJob).ConfigureAwait(false);
        }

        private string GetLprControlFile(string userName, string hostName, string fileName, string title)
        {
            var host = FormatLprCommand("H", hostName);
            // The user, file name and title lines are left out when null. The host line and the f
            // and U lines, which name the data file, are always present.
            var user = userName != null ? FormatLprCommand("P", userName) : string.Empty;
            var job = FormatLprCommand("f", "dfA" + jobSequence + hostName);
            var job2 = FormatLprCommand("U", "dfA" + jobSequence + hostName);
            var postscript = fileName != null ? FormatLprCommand("N", fileName) : string.Empty;
            var t = title != null ? FormatLprCommand("T", title) : string.Empty;
            return host + user + job + job2 + postscript + t;
        }

        public async Task BeginLprDataStream(PrintJob printJob)
        {
            logger.Trace($"Sending data file [length = {printJob.Length}].");
            // Announces printJob.Length bytes under the same dfA name the control file uses. The
            // data that follows must match this count before the closing zero byte.
            var messageBuffer = encoding.GetBytes(FormatLprCommand("\x03",
                printJob.Length + " dfA" + jobSequence + hostName));
            await Send(messageBuffer, printJob).ConfigureAwait(false);
            await CheckResponse(printJob).ConfigureAwait(false);
        }

        public async Task EndLprDataStream(PrintJob printJob, bool waitForResponse)
        {
            // The zero byte closes the data file.
            await Send(new byte[1], printJob).ConfigureAwait(false);
            if (!waitForResponse)
            {
                // Drains only what has already arrived and returns without waiting for the
                // acknowledgement.
                await ReadIncomingDataIfAvailable(printJob.Output).ConfigureAwait(false);
                return;
            }

            // A missing or non-zero final acknowledgement is logged, not thrown, so the caller
            // still goes on to release the connection.
            try
            {
                await CheckResponse(printJob).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                logger.Warn($"Final response after data file not received [{e.Message}].");
            }
        }

        private async Task ReadIncomingDataIfAvailable(NetworkStream stream)
        {
            var readBuffer = new byte[bufferSize];
            // DataAvailable keeps the loop from blocking, and it stops once no more bytes are
            // queued.
            while (stream.CanRead && stream.DataAvailable)
            {
                var bytesRead = await stream.ReadAsync(readBuffer, 0, bufferSize).ConfigureAwait(false);
                logger.Debug($"Data read when printing [{encoding.GetString(readBuffer, 0, bytesRead).Trim()}].");
            }
        }
    }
}
