/*
 * Polls the job store until the job's data appears or its reception ends. It then reads at most
 * the configured number of leading bytes, waiting for more data while reception is still running.
 * It returns only the bytes it actually read.
 */
using System;
using System.Threading.Tasks;
using Configuration;
using JobStores;

namespace JobReceiver
{
    /// <summary>
    /// Collects a job's leading bytes from the job store while the job is still arriving.
    /// </summary>
    public class JobBufferCollector : IJobBufferCollector
    {
        private static readonly TimeSpan pollInterval = TimeSpan.FromMilliseconds(50);
        private readonly IJobStore jobStore;
        private readonly IReceiveConfiguration receiveConfiguration;

        public JobBufferCollector(IJobStore jobStore, IReceiveConfiguration receiveConfiguration)
        {
            this.jobStore = jobStore;
            this.receiveConfiguration = receiveConfiguration;
        }

        public async Task<byte[]> Collect(JobProcessing jobProcessing)
        {
            var buffer = new byte[receiveConfiguration.BufferSize];
            var collected = 0;
            // A job whose reception has ended without data in the store skips the reading below
            // and yields an empty array.
            while (!jobStore.Contains(jobProcessing.JobId) && !jobProcessing.Receiving.IsCompleted)
            {
                await Task.Delay(pollInterval).ConfigureAwait(false);
            }

            if (jobStore.Contains(jobProcessing.JobId))
            {
                using (var data = jobStore.Open(jobProcessing.JobId))
                {
                    while (collected < buffer.Length)
                    {
                        // Read before the data so that no byte stored before the end is missed.
                        var received = jobProcessing.Receiving.IsCompleted;
                        var read = await data.ReadAsync(buffer, collected, buffer.Length - collected).ConfigureAwait(false);
                        collected += read;
                        // A read of 0 means no stored bytes are left for now; reading stops only
                        // if reception had already ended before that read, and otherwise it waits
                        // and tries again.
                        if (read == 0)
                        {
                            if (received)
                            {
                                break;
                            }
                            await Task.Delay(pollInterval).ConfigureAwait(false);
                        }
                    }
                }
            }

            // The array is trimmed to the bytes read; for example, a BufferSize of 4096 with 1000
            // stored bytes returns 1000 bytes.
            Array.Resize(ref buffer, collected);
            return buffer;
        }
    }
}
