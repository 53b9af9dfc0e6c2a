namespace IppCore.Jobs.Enums
{
    /// <summary>
    /// Wire enum values for job-state. Values start at 3 and Canceled, Aborted and Completed are
    /// terminal.
    /// </summary>
    public enum JobState
    {
        Pending = 3, //pending
        PendingHeld = 4, //pending-held
        Processing = 5, //processing
        ProcessingStopped = 6, //processing-stopped
        Canceled = 7, //canceled
        Aborted = 8, //aborted
        Completed = 9 //completed
    }
}
