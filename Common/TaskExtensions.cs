using System;
using System.Threading.Tasks;

namespace Common
{
    public static class TaskExtensions
    {
        /// <summary>
        /// True when the task ends before the timeout; the task is not cancelled either way.
        /// </summary>
        public static async Task<bool> Before(this Task task, TimeSpan timeout)
        {
            return await Task.WhenAny(task, Task.Delay(timeout)).ConfigureAwait(false) == task;
        }

        /// <summary>
        /// True when the task ends before the other one (or both have ended already).
        /// </summary>
        public static async Task<bool> Before(this Task task, Task other)
        {
            return await Task.WhenAny(task, other).ConfigureAwait(false) == task;
        }
    }
}
