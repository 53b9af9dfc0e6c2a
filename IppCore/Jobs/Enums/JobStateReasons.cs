/*
 * Job-state-reason keywords held as static readonly strings. Unlike const fields, they are read at
 * run time and cannot appear as switch case labels or attribute arguments.
 */
namespace IppCore.Jobs.Enums
{
    public static class JobStateReasons
    {
        /// <summary>
        /// None is a reason keyword of its own, not an empty or null value.
        /// </summary>
        public static readonly string None = "none";

        public static readonly string JobIncoming = "job-incoming";

        //Indicates that the job is not yet ready to print because of insufficient data.
        public static readonly string JobDataInsufficient = "job-data-insufficient";
      
        public static readonly string DocumentAccessError = "document-access-error";
        public static readonly string SubmissionInterrupted = "submission-interrupted";


        public static readonly string JobOutgoing = "job-outgoing";
        public static readonly string JobHoldUntilSpecified = "job-hold-until-specified";
        public static readonly string QueuedInDevice = "queued-in-device";
        public static readonly string JobCompletedSuccessfully = "job-completed-successfully";

        public static readonly string JobCanceledByUser = "job-canceled-by-user";
        public static readonly string JobAbortedBySystem = "aborted-by-system";
    }
}
