using System.Collections.Generic;

namespace DesktopInterfaceUtils
{
    /// <summary>
    /// Callers get sessions from GetInteractiveSessions and pass each to the other two methods. The
    /// launcher does not dispose them, so the caller should dispose every returned session, even on
    /// an empty or failed launch.
    /// </summary>
    public interface IWindowsProcessLauncher
    {
        /// <summary>
        /// Attempts to launch a process in the interactive user session.
        /// </summary>
        /// <param name="session">The interactive session to target.</param>
        /// <param name="executablePath">The path to the executable to launch.</param>
        /// <returns>True if the process was successfully launched in the user's session.</returns>
        bool TryLaunchProcessInInteractiveSession(IUserSession session, string executablePath);

        /// <summary>
        /// Collects a list of all interactive user sessions.
        /// </summary>
        /// <returns>List of all interactive user sessions.</returns>
        List<IUserSession> GetInteractiveSessions();

        /// <summary>
        /// Convenience method for determining if a specific process is running in a specific session.
        /// </summary>
        /// <param name="session">User session to check in.</param>
        /// <param name="processName">Name of process to check for (excluding .exe suffix).</param>
        /// <returns>True if that process is running in the user session.</returns>
        bool ProcessExistsInSession(IUserSession session, string processName);
    }
}
