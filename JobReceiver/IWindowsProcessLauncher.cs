/*
 * Defines the three operations WindowsDesktopInterfaceLauncher needs: finding interactive
 * sessions, checking for a running process and launching into a session.
 */
using System.Collections.Generic;

namespace JobReceiver
{
    internal interface IWindowsProcessLauncher
    {
        bool TryLaunchProcessInInteractiveSession(IUserSession session, string executablePath);
        List<IUserSession> GetInteractiveSessions();
        bool ProcessExistsInSession(IUserSession session, string processName);
    }
}
