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

        /// <summary>
        /// The product name put into messages for the user.
        /// </summary>
        string Brand { get; }

        /// <summary>
        /// Bytes read or written at once when job data is copied.
        /// </summary>
        int BufferSize { get; }

        /// <summary>
        /// Whether a crash also writes the process's memory figures to the log.
        /// </summary>
        bool DumpMemoryOnCrash { get; }

        /// <summary>
        /// This spooler's id at the management server.
        /// </summary>
        string SpoolerId { get; }

        /// <summary>
        /// The resolution a job's first page is kept at as its preview.
        /// </summary>
        Resolution PreviewResolution { get; }

        /// <summary>
        /// The management server's address, such as http://127.0.0.1:8085/.
        /// </summary>
        string ServerAddress { get; }

        /// <summary>
        /// How often an unreachable server is tried again.
        /// </summary>
        TimeSpan ServerCheckInterval { get; }
    }
}
