using System;
using System.Threading.Tasks;

namespace JobReceiver
{
    /// <summary>
    /// One job on its way through the service: Initializing ends once its info is known,
    /// Receiving with its size once its data is stored (Failed tells a reception that broke off),
    /// Processing once it has been processed.
    /// </summary>
    public class JobProcessing
    {
        private readonly TaskCompletionSource<bool> initializing = new TaskCompletionSource<bool>();
        private readonly TaskCompletionSource<long?> receiving = new TaskCompletionSource<long?>();
        private readonly TaskCompletionSource<bool> processing = new TaskCompletionSource<bool>();

        public JobProcessing(JobInfo jobInfo)
        {
            JobInfo = jobInfo;
        }

        public JobInfo JobInfo { get; }
        public Guid JobId => JobInfo.Id;
        public Task Initializing => initializing.Task;
        public Task<long?> Receiving => receiving.Task;
        public Task<bool> Processing => processing.Task;
        public bool Failed { get; private set; }

        /// <summary>
        /// A job whose data is stored already.
        /// </summary>
        public static JobProcessing FromJobInfo(JobInfo jobInfo)
        {
            var jobProcessing = new JobProcessing(jobInfo);
            jobProcessing.InitializingFinished();
            jobProcessing.ReceivingFinished(jobInfo.Size);
            return jobProcessing;
        }

        public void InitializingFinished() => initializing.TrySetResult(true);

        public void ReceivingFinished(long? size) => receiving.TrySetResult(size);

        public void ReceivingFailed()
        {
            Failed = true;
            receiving.TrySetResult(null);
        }

        public void ProcessingFinished() => processing.TrySetResult(true);
    }
}
