/*
 * Holds the state of one print job that LprCommunicator reads on each step. This covers the names
 * sent in the control file, the announced length, the network stream, and the linked cancellation
 * source whose timeout is restarted for each network operation.
 */
using System.Net.Sockets;
using System.Threading;

namespace LprSender
{
    internal class PrintJob
    {
        public readonly int BufferSize;
        public readonly long Length;
        public readonly NetworkStream Output;
        public readonly string FileName;
        public readonly string QueueName;
        public readonly string Title;
        public readonly string UserName;
        /// <summary>
        /// Owned by the job; LprBufferSender disposes it when Initialize fails or in Finalize.
        /// </summary>
        public readonly CancellationTokenSource CancellationSource;

        public PrintJob(string userName, string queueName, string fileName, string title, long length,
            NetworkStream output, int bufferSize, CancellationTokenSource cancellationSource)
        {
            UserName = userName;
            QueueName = queueName;
            FileName = fileName;
            Title = title;
            Length = length;
            Output = output;
            BufferSize = bufferSize;
            CancellationSource = cancellationSource;
        }
    }
}
