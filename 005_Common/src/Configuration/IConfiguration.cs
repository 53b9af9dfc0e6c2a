using System;

namespace Configuration
{
    /// <summary>
    /// Settings of the receiving service, handed in by the caller.
    /// </summary>
    public interface IConfiguration
    {
        /// <summary>
        /// How many times the desktop program is checked or launched in one session.
        /// </summary>
        int UiLaunchAttempts { get; }

        /// <summary>
        /// How long one attempt waits for the desktop program to connect.
        /// </summary>
        TimeSpan UiLaunchAttemptTimeout { get; }

        /// <summary>
        /// Seconds between two checks of the desktop programs.
        /// </summary>
        int UiLaunchCheckInterval { get; }
    }
}
