/*
 * Opens one TCP connection to an LPR server and drives a print job over it in three stages.
 * Initialize connects and sends the queue, the control file and the data file header. CopyFile or
 * SendBuffer then stream the job bytes, and Finalize ends the data stream and releases the
 * connection. The socket, its stream and the current PrintJob live in fields that Initialize
 * replaces, so the other public methods depend on it having run first. Protocol messages are built
 * and acknowledged by the LprCommunicator created in the constructor, which also uses the host
 * name chosen there.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace LprSender
{
    public class LprBufferSender
    {
        /// <summary>
        /// Announced as the data file length when Initialize is given a length of zero.
        /// </summary>
        private const long defaultDataLength = 125899906843000L;
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly int connectionLingerTimeout;
        private readonly IPAddress ipAddress;
        private readonly LprCommunicator lprCommunicator;
        private readonly TimeSpan networkOperationTimeout;
        private readonly int portNumber;
        private NetworkStream outputStream;
        private PrintJob printJob;
        private TcpClient tcpClient;

        public LprBufferSender(string serverAddress, int portNumber = 515, Encoding encoding = null,
            double networkOperationTimeoutInMilliseconds = 30000, int connectionLingerTimeout = 0, int sendBufferSize = 65536)
        {
            // When serverAddress is not a literal IP, it is resolved through DNS and also becomes
            // the host name placed in the control and data file names. A literal IP instead uses
            // this machine's own host name.
            string hostName;
            if (!IPAddress.TryParse(serverAddress, out ipAddress))
            {
                ipAddress = ParseIpAddress(serverAddress);
                hostName = serverAddress;
            }
            else
            {
                hostName = Dns.GetHostName();
            }

            this.portNumber = portNumber;
            this.connectionLingerTimeout = connectionLingerTimeout;
            encoding = encoding ?? Encoding.UTF8;
            networkOperationTimeout = TimeSpan.FromMilliseconds(networkOperationTimeoutInMilliseconds);
            lprCommunicator = new LprCommunicator(hostName, encoding, networkOperationTimeout, sendBufferSize);
        }

        public async Task Initialize(string userName, string queueName, string fileName, string title,
            CancellationToken cancellationToken, long length = 0)
        {
            logger.Debug($"Initializing LPR connection [username = {userName}, queue = {queueName}, fileName = {fileName}]");

            cancellationToken.ThrowIfCancellationRequested();
            await Connect(cancellationToken).ConfigureAwait(false);

            // A linked source lets the communicator arm per-step timeouts with CancelAfter without
            // touching the caller's token, while the caller's cancellation still flows through.
            var cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // A length of zero is replaced by defaultDataLength, and the new socket's send buffer
            // size is stored in the job.
            printJob = new PrintJob(userName, queueName, fileName, title,
                length == 0 ? defaultDataLength : length, outputStream, tcpClient.SendBufferSize, cancellationSource);

            // The three steps must run in this order, each one waiting for the server's zero-byte
            // acknowledgement. On any failure the stream, the linked source and the socket opened
            // by Connect are released before the exception is rethrown.
            try
            {
                await lprCommunicator.SendQueue(printJob).ConfigureAwait(false);
                await lprCommunicator.SendControlFile(printJob).ConfigureAwait(false);
                await lprCommunicator.BeginLprDataStream(printJob).ConfigureAwait(false);
            }
            catch (Exception)
            {
                outputStream.Close();
                cancellationSource.Dispose();
                tcpClient.Close();
                throw;
            }
        }

        private async Task Connect(CancellationToken cancellationToken)
        {
            tcpClient = new TcpClient();

            // Lingering is switched on only for a positive value, given in seconds as LingerOption
            // takes it.
            if (connectionLingerTimeout > 0)
            {
                logger.Debug($"Linger timeout set for LPR printing to [{connectionLingerTimeout} s]");
                tcpClient.LingerState = new LingerOption(true, connectionLingerTimeout);
            }

            var connect = tcpClient.ConnectAsync(ipAddress, portNumber);
            // Connect races a delay, so either the timeout or caller cancellation ends the wait;
            // closing the client then aborts the pending connect.
            var cancel = Task.Delay(networkOperationTimeout, cancellationToken);
            var connectWithCancellation = Task.WhenAny(connect, cancel);
            var cq = await connectWithCancellation.ConfigureAwait(false);
            // When cancel wins, either the caller cancelled, which leaves the delay task
            // cancelled, or the delay ran out, which the message reports as a timeout.
            if (cq == cancel)
            {
                tcpClient.Close();
                throw new OperationCanceledException(
                    $"Cancelled when connecting to endpoint [{ipAddress}:{portNumber}]."
                    +
                    (cancel.IsCanceled ? string.Empty : " Network operation timeout expired"));
            }

            // Awaiting the finished connect task rethrows its error, such as a refused connection.
            await connect.ConfigureAwait(false);
            outputStream = tcpClient.GetStream();
        }


        /// <summary>
        /// Needs Initialize to have run, since outputStream and printJob come from it. An input
        /// stream that ends before dataLength bytes fails with IOException.
        /// </summary>
        public async Task CopyFile(Stream inputStream, long dataLength)
        {
            await lprCommunicator
                .CopyDataFile(inputStream, dataLength, outputStream, printJob.CancellationSource)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Writes the whole buffer in one write with no flush, restarting the job's timeout first.
        /// Like CopyFile, it needs Initialize first.
        /// </summary>
        public async Task SendBuffer(byte[] buffer)
        {
            await lprCommunicator
                .SendBuffer(buffer, outputStream, printJob.CancellationSource)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// With waitForResponse false, bytes the server has already sent are drained and logged
        /// instead of waiting for its acknowledgement. With true, a missing acknowledgement is only
        /// logged as a warning.
        /// </summary>
        public async Task Finalize(bool waitForResponse = false)
        {
            try
            {
                await lprCommunicator.EndLprDataStream(printJob, waitForResponse).ConfigureAwait(false);
            }
            finally
            {
                // Releases stream, linked token source and socket, also when ending the data
                // stream throws.
                outputStream?.Close();
                printJob?.CancellationSource.Dispose();
                tcpClient?.Close();
            }
            // The job's fields stay readable here, because only its cancellation source was
            // disposed.
            logger.Debug($"Closing LPR connection [username = {printJob?.UserName}, queue = {printJob?.QueueName}, fileName = {printJob?.FileName}]");
        }

        /// <summary>
        /// Returns the first address DNS gives for hostName, which may be IPv4 or IPv6 depending on
        /// resolver order. An empty result becomes ArgumentException.
        /// </summary>
        public static IPAddress ParseIpAddress(string hostName)
        {
            var addresses = Dns.GetHostAddresses(hostName);
            if (addresses == null || addresses.Length == 0)
            {
                throw new ArgumentException($"Cannot resolve IP address of host: [{hostName}]");
            }

            return addresses[0];
        }
    }
}
