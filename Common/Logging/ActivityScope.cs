using System;
using System.Diagnostics;

namespace Logging
{
    /// <summary>
    /// Sets the current activity id, which log lines carry, until it is disposed; then the
    /// previous id is back.
    /// </summary>
    public sealed class ActivityScope : IDisposable
    {
        private readonly Guid previousActivityId;

        public ActivityScope(Guid activityId)
        {
            previousActivityId = CurrentActivityId;
            Trace.CorrelationManager.ActivityId = activityId;
        }

        public static Guid CurrentActivityId => Trace.CorrelationManager.ActivityId;

        public void Dispose()
        {
            Trace.CorrelationManager.ActivityId = previousActivityId;
        }
    }
}
