/*
 * Takes a job over a raw connection with no protocol: every byte until the sender closes goes
 * straight into the job store. Start returns the JobProcessing at once and marks initializing
 * finished immediately, since no header has to be read first; receiving runs on a background task
 * that reports its outcome through ReceivingFinished or ReceivingFailed.
 */
using Common;
using Configuration;
using JobReceiver;
using JobStores;
using NLog;
using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace JobListener
{
    /// <summary>
    /// Receives the job's bytes as they come until the sender closes the connection.
    /// </summary>
    public class LegacyClientHandler : IHandler
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IJobStore jobStore;
        private readonly IReceiveConfiguration receiveConfiguration;
        private readonly IConfiguration configuration;

        public LegacyClientHandler(IJobStore jobStore, IReceiveConfiguration receiveConfiguration, IConfiguration configuration)
        {
            this.jobStore = jobStore;
            this.receiveConfiguration = receiveConfiguration;
            this.configuration = configuration;
        }

        public JobProcessing Start(NetworkStream source, Guid jobId, string sourceAddress)
        {
            var jobProcessing = new JobProcessing(new JobInfo
            {
                Id = jobId,
                ReceivingStarted = DateTime.UtcNow,
                SpoolerId = configuration.SpoolerId
            });
            jobProcessing.InitializingFinished();
            Task.Run(() => Receive(source, jobProcessing));
            return jobProcessing;
        }

        private async Task Receive(NetworkStream source, JobProcessing jobProcessing)
        {
            var jobId = jobProcessing.JobId;
            try
            {
                long size;
                using (var data = jobStore.Create(jobId))
                {
                    // Copy throws TimeoutException when one read waits longer than
                    // WaitForDataTimeout milliseconds; the data stream is closed before the size
                    // is recorded.
                    size = await source.Copy(data, configuration.BufferSize, TimeSpan.FromMilliseconds(receiveConfiguration.WaitForDataTimeout)).ConfigureAwait(false);
                }
                jobProcessing.JobInfo.Size = size;
                // A failed save of the job info is only logged and does not fail the job.
                await jobStore.TrySave(jobId, jobProcessing.JobInfo).ConfigureAwait(false);
                logger.Info($"Job [{jobId}] received, size [{size}].");
                jobProcessing.ReceivingFinished(size);
            }
            catch (Exception ex)
            {
                logger.Warn(ex, $"Receiving job [{jobId}] failed.");
                // Removes any partly written data before the failure is reported.
                await jobStore.DeleteJob(jobId).ConfigureAwait(false);
                jobProcessing.ReceivingFailed();
            }
        }
    }
}
