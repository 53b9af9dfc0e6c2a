/*
 * Groups job states into finished and unfinished sets. Each property builds a new list on every
 * get, so callers may change their copy freely. No state appears in both groups.
 */
using System.Collections.Generic;
using IppCore.Helpers;
using IppCore.Jobs.Enums;
using IppCore.Core;

namespace IppCore.Jobs.Attributes
{
    public static class JobStatesGroups
    {
        public static IEnumerable<JobState> CompletedStates => new List<JobState>
            {
                JobState.Aborted,
                JobState.Canceled,
                JobState.Completed
            };

        public static IEnumerable<JobState> NotCompletedStates => new List<JobState>
            {
                JobState.Processing,
                JobState.ProcessingStopped,
                JobState.Pending,
                JobState.PendingHeld
            };
    }
}
