/*
 * Runs a whole print job in one call on a single LprBufferSender: Initialize, then copy the
 * stream, then Finalize while waiting for the server's final acknowledgement. The FileStream
 * overloads take the length from the file, and calls without a token use CancellationToken.None.
 * All calls on one instance share the buffer sender's connection fields, so jobs on one instance
 * must run one after another.
 */
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LprSender
{
    public class LprSender
    {
        private readonly LprBufferSender lprBufferSender;

        public LprSender(string serverAddress, int portNumber = 515, Encoding encoding = null,
            double networkOperationTimeoutInMilliseconds = 30000, int connectionLingerTimeout = 0, int sendBufferSize = 65536)
        {
            lprBufferSender = new LprBufferSender(serverAddress,portNumber,encoding,networkOperationTimeoutInMilliseconds,connectionLingerTimeout,sendBufferSize);
        }

        public Task Send(string userName, string queueName, string fileName, string title, FileStream jobData)
        {
            return Send(userName, queueName, fileName, title, jobData, jobData.Length, CancellationToken.None);
        }

        public Task Send(string userName, string queueName, string fileName, string title, FileStream jobData, CancellationToken cancellationToken)
        {
            return Send(userName, queueName, fileName, title, jobData, jobData.Length, cancellationToken);
        }

        public Task Send(string userName, string queueName, string fileName, string title, Stream jobData,
            long length)
        {
            return Send(userName, queueName, fileName, title, jobData, length, CancellationToken.None);
        }

        public async Task Send(string userName, string queueName, string fileName, string title, Stream jobData,
            long length, CancellationToken cancellationToken)
        {
            // A length of zero makes Initialize announce the default length, while CopyFile then
            // accepts any input once it ends.
            await lprBufferSender.Initialize(userName, queueName, fileName, title, cancellationToken, length).ConfigureAwait(false);
            await lprBufferSender.CopyFile(jobData, length).ConfigureAwait(false);
            await lprBufferSender.Finalize(true).ConfigureAwait(false);
        }
    }
}
