/*
 * Lists the jobs still in the job store. Initialize only counts them and logs the number. Run
 * rebuilds each job's info, with a fallback when none was stored, and passes all the jobs
 * concurrently to the given receive function.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using JobStores;
using NLog;

namespace JobReceiver
{
    /// <summary>
    /// Offers the jobs left in the job store, for example by a stop, to be processed again.
    /// </summary>
    public class JobRecovery : IJobRecovery
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IJobStore jobStore;

        public JobRecovery(IJobStore jobStore)
        {
            this.jobStore = jobStore;
        }

        /// <summary>
        /// Returns false when the store cannot be listed, so startup can tell.
        /// </summary>
        public bool Initialize()
        {
            try
            {
                logger.Info($"Found [{jobStore.ListJobs().Count}] jobs to recover.");
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Cannot list the jobs to recover.");
                return false;
            }
        }

        public Task Run(Func<JobProcessing, Task<bool>> receive)
        {
            // All jobs are recovered at once; the returned task ends when every receive call has
            // ended.
            return Task.WhenAll(jobStore.ListJobs().Select(async jobId =>
            {
                // A job whose info was never stored gets a new one with only its Id and the
                // current time.
                var jobInfo = jobStore.Contains<JobInfo>(jobId)
                    ? await jobStore.Load<JobInfo>(jobId).ConfigureAwait(false)
                    : new JobInfo { Id = jobId, ReceivingStarted = DateTime.UtcNow };
                // The size comes from the stored data, which FromJobInfo then reports as already
                // received.
                jobInfo.Size = jobStore.GetDataFileSize(jobId);
                logger.Info($"Recovering job [{jobId}].");
                await receive(JobProcessing.FromJobInfo(jobInfo)).ConfigureAwait(false);
            }));
        }
    }
}
