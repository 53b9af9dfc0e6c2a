/*
 * Launches the desktop interface executable into each interactive user session where the tracker
 * does not yet know the user, either on demand or repeatedly from a timer. Each run gets fresh
 * sessions from the process launcher and keeps one session per user name. It leaves out users the
 * tracker already holds and launches into the rest concurrently, each session with its own retry
 * loop. An attempt counts as a success only when the tracker reports the user within the
 * configured timeout; starting the process is not enough. All tokens discovered in a run are
 * disposed when the run ends.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Logger = NLog.Logger;
using RemoteProxies;
using System.IO;
using System.ComponentModel;
using Common;
using Configuration;

namespace JobReceiver
{
    public interface IDesktopInterfaceLauncher
    {
        Task LaunchDesktopInterfaces(string executablePath);
        bool StartChecker(string path);
        void StopChecker();
    }

    /// <summary>
    /// Windows utility that attempts to launch a custom process in all currently open interactive sessions.
    /// </summary>
    /// <remarks>
    /// Depending on the windows security measures this service might need to be elevated (ran as admin) to function.
    /// 
    /// Session 0 is reserved for system processes and can't host windows for an interactive user, difference between Windows/Linux:
    /// https://social.msdn.microsoft.com/Forums/vstudio/en-US/632a2fae-f090-4c16-8282-79d2ba98bc71/what-is-the-difference-between-windows-session-and-login-session-in-linux?forum=os_linux
    /// </remarks>
    internal class WindowsDesktopInterfaceLauncher :IDesktopInterfaceLauncher
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IWindowsProcessLauncher processLauncher;
        private readonly IDesktopInterfaceTracker desktopInterfaceTracker;
        private readonly IConfiguration configuration;

        /// <summary>
        /// Non-null while the periodic checker runs. StartChecker refuses to start a second timer,
        /// and StopChecker clears the field.
        /// </summary>
        private Timer desktopInterfaceCheckerAndLauncher;
        private string uiPath;

        public WindowsDesktopInterfaceLauncher(IWindowsProcessLauncher processLauncher, IDesktopInterfaceTracker desktopInterfaceTracker, IConfiguration configuration)
        {
            this.processLauncher = processLauncher;
            this.desktopInterfaceTracker = desktopInterfaceTracker;
            this.configuration = configuration;
        }

        public async Task LaunchDesktopInterfaces(string executablePath)
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            logger.Debug($"Launching Desktop Interface from executable [{executablePath}], with [{configuration.UiLaunchAttempts}] attempts and timeout [{configuration.UiLaunchAttemptTimeout:g}] for each attempt per interactive session.");
            var interactiveSessions = processLauncher.GetInteractiveSessions();
            // Kept before de-duplication so that every discovered token is disposed in the finally
            // block, not just one per user.
            var discoveredSessions = interactiveSessions;
            // Keeps the first session listed for each user name. A user with two explorer sessions
            // is launched into only once, because the tracker is keyed by user name.
            interactiveSessions = interactiveSessions.GroupBy(session => session.Username).Select(group => group.First()).ToList();
            if (!interactiveSessions.Any())
            {
                logger.Debug("No user has been identified to have logged into the system - no interactive sessions found, will not attempt to launch Desktop Interfaces.");
                return;
            }

            logger.Debug("Attempting to launch Desktop Interfaces in all interactive sessions, where not already running correctly.");
            var sessionsWithDesktopInterface = interactiveSessions.Where(session =>
                desktopInterfaceTracker.Contains(session.Username)).ToList();
            foreach (var sessionWithInterface in sessionsWithDesktopInterface)
            {
                logger.Debug($"Desktop Interface is already running correctly for session [{sessionWithInterface}].");
            }

            // Except uses UserSession equality. Both lists hold the same instances, so exactly the
            // tracked sessions drop out.
            var sessionsWithoutDesktopInterface = interactiveSessions.Except(sessionsWithDesktopInterface).ToList();

            // Incremented with Interlocked because the per-session launches below run
            // concurrently.
            var failedLaunchCounter = 0;
            try
            {
                // Every session's retry loop starts at once, and WhenAll waits for all of them. A
                // failure only raises the counter and does not stop the others, since
                // TryLaunchProcessWithRetry returns false instead of throwing.
                await Task.WhenAll(sessionsWithoutDesktopInterface.Select(async session =>
                    {
                        logger.Debug($"Launching Desktop Interface for session [{session}].");
                        // The tracker check is passed as a delegate, so each poll reads the
                        // tracker's current state for this user.
                        if (!await TryLaunchProcessWithRetry(executablePath, session,
                            () => desktopInterfaceTracker.Contains(session.Username)).ConfigureAwait(false)) Interlocked.Increment(ref failedLaunchCounter);
                    })
                ).ConfigureAwait(false);
            }
            finally
            {
                // Closes every explorer token, including those of sessions that were skipped as
                // already connected or as a user's further session.
                discoveredSessions.ForEach(s => s.Dispose());
            }
            stopWatch.Stop();
            logger.Debug($"Finished attempt to launch Desktop Interfaces for all interactive sessions, duration [{stopWatch.Elapsed:g}]:" + Environment.NewLine
                         + $"Number of ALL interactive sessions discovered [{interactiveSessions.Count}]" + Environment.NewLine
                         + $"Number of interactive sessions discovered WITH Desktop Interface already running [{sessionsWithDesktopInterface.Count}]" + Environment.NewLine
                         + $"Number of interactive sessions discovered WITHOUT Desktop Interface [{sessionsWithoutDesktopInterface.Count}]" + Environment.NewLine
                         + $"Number of FAILED launches of Desktop Interface [{failedLaunchCounter}]");

            if (failedLaunchCounter > 0)
                logger.Error("Could not start all Desktop Interfaces as planned.");
        }

        /// <summary>
        /// Windows based configuration and environment specific logic of starting a process in interactive desktop of all currently logged in users with an identified interactive session.
        /// </summary>
        /// <returns>Task with result of true for successfully launch process in user's interactive session, otherwise false.</returns>
        private async Task<bool> TryLaunchProcessWithRetry(string executablePath, IUserSession session, Func<bool> isConnected)
        {
            try
            {
                var connected = false;
                var attemptNumber = 0; // a process launch and connect attempt
                // Lookups go by name without extension: a path ending in Ui.exe is searched as Ui.
                var processName = Path.GetFileNameWithoutExtension(executablePath);
                // The counter is compared before it is incremented. With UiLaunchAttempts = 3 the
                // body runs for attempts 1, 2 and 3; with 0 it never runs and false is returned.
                // The loop also stops as soon as a wait reports the connection.
                while (attemptNumber++ < configuration.UiLaunchAttempts && !connected)
                {
                    // A process that is running but not yet connected gets another wait instead of
                    // a second launch, so a slow-starting interface is not started twice.
                    if (processLauncher.ProcessExistsInSession(session, processName)
                        && !isConnected.Invoke()) logger.Debug($"Process already running for session [{session}], but Desktop Interface is not connected - waiting for connection, attempt [{attemptNumber}/{configuration.UiLaunchAttempts}].");
                    else
                    {
                        logger.Debug($"Attempting to launch process for session [{session}], attempt [{attemptNumber}/{configuration.UiLaunchAttempts}].");
                        // A failed launch skips the connection wait but still uses up the attempt,
                        // so the next attempt follows at once.
                        if (!processLauncher.TryLaunchProcessInInteractiveSession(session, executablePath)) continue;
                    }
                    // Each wait is bounded by UiLaunchAttemptTimeout, so one session can take
                    // about attempts times timeout.
                    connected = await IsDesktopInterfaceConnected(isConnected, configuration.UiLaunchAttemptTimeout).ConfigureAwait(false);
                }

                logger.Log(connected ? LogLevel.Debug : LogLevel.Error, $"Desktop Interface in session [{session}] {(connected ? "is running and connected" : "could NOT be launched/connected")}.");
                return connected;
            }
            catch (Exception ex)
            {
                // The native code appears only for a Win32Exception; for any other exception the
                // brackets stay empty.
                logger.Error($"Could not launch Desktop Interface for session [{session}], native error code [{(ex as Win32Exception)?.NativeErrorCode}].");
                return false;
            }
        }

        private async Task<bool> IsDesktopInterfaceConnected(Func<bool> isConnected, TimeSpan timeout)
        {
            // Polls every 100 ms; after a timeout the loop ends at its next poll.
            var timedOut = false;
            // The polling task can only finish with true, either once the tracker reports the user
            // or once timedOut is set.
            var hasConnected = Task.Run(async () =>
            {
                while (!timedOut && !isConnected.Invoke()) await Task.Delay(100).ConfigureAwait(false);
                return true;
            });
                
            // The && short-circuits, so Result is read only when Before yields true. The method
            // reports a connection only when both are true.
            var connected = await hasConnected.Before(timeout).ConfigureAwait(false) && hasConnected.Result;
            // Set after the await so that a task still polling sees it and ends, instead of
            // running on in the background.
            timedOut = true;
            return connected;
        }

        public bool StartChecker(string path)
        {
            // One timer per instance. Call StopChecker first to restart with another path.
            if (desktopInterfaceCheckerAndLauncher != null)
            {
                logger.Debug("Desktop interface checker is already running, will not start a new instance.");
                return false;
            }

            uiPath = path;

            int timeInterval = configuration.UiLaunchCheckInterval;
            // The setting is in seconds and is turned into milliseconds only when positive; for
            // example, 30 gives a due time and period of 30000 ms. A value that is not positive is
            // passed to the Timer unchanged.
            if (timeInterval > 0)
            {
                logger.Info("Starting desktop interface checker and launcher with interval {0} seconds", timeInterval);
                timeInterval = configuration.UiLaunchCheckInterval * 1000;
            }
            // With a positive interval, the first run comes one interval after start rather than
            // at once.
            desktopInterfaceCheckerAndLauncher = new Timer(
                CheckAndLaunch, null, timeInterval, timeInterval);
            return true;
        }

        /// <summary>
        /// The catch keeps a failing run from escaping this async void callback, where no caller
        /// could observe the exception.
        /// </summary>
        private async void CheckAndLaunch(object state)
        {
            try
            {
                await LaunchDesktopInterfaces(uiPath);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An error occurred when launching the UI.");
            }
        }


        public void StopChecker()
        {
            desktopInterfaceCheckerAndLauncher?.Dispose();
            // Clearing the field lets StartChecker create a new timer afterwards.
            desktopInterfaceCheckerAndLauncher = null;
        }
        public void Dispose()
        {
            desktopInterfaceCheckerAndLauncher?.Dispose();
            if (desktopInterfaceCheckerAndLauncher != null) GC.SuppressFinalize(desktopInterfaceCheckerAndLauncher);
        }
    }
}
