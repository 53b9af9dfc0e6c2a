/*
 * Starts the desktop interface executable in each interactive user session that lacks a connected
 * instance, either on demand or from a timer. LaunchDesktopInterfaces gets sessions from the
 * process launcher and keeps one per username. It leaves out sessions the tracker already lists
 * and runs TryLaunchProcessWithRetry for the rest in parallel. Each launch first waits for an
 * existing process to connect, then kills a stale one, then starts new processes until the tracker
 * reports the account as connected or the attempts run out. StartChecker stores the path in
 * uiPath, which later calls without a path fall back to.
 */
using Configuration;
using Common;
using NLog;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DesktopInterfaceUtils
{
    public class WindowsDesktopInterfaceLauncher : IDesktopInterfaceLauncher
    {
        private static readonly Logger      logger = LogManager.GetCurrentClassLogger();
        private readonly        IWindowsProcessLauncher processLauncher;
        private readonly        IDesktopInterfaceTracker desktopInterfaceTracker;
        private readonly        IConfiguration           configuration;

        /// <summary>
        /// Created by StartChecker and cleared by StopChecker; a non-null value means a checker is
        /// running.
        /// </summary>
        private          Timer    desktopInterfaceCheckerAndLauncher;
        /// <summary>
        /// Set only by StartChecker; until then LaunchDesktopInterfaces needs an explicit path.
        /// </summary>
        private          string   uiPath;
        
        public WindowsDesktopInterfaceLauncher(
            IWindowsProcessLauncher processLauncher,
            IDesktopInterfaceTracker desktopInterfaceTracker,
            IConfiguration configuration)
        {
            this.processLauncher        = processLauncher;
            this.desktopInterfaceTracker = desktopInterfaceTracker;
            this.configuration          = configuration;
        }
        
        public async Task LaunchDesktopInterfaces(string executablePath = null, bool killItFirst = false)
        {
            // An explicit path wins. Otherwise the path stored by StartChecker is used, and with
            // neither the call only logs an error and returns.
            if (string.IsNullOrWhiteSpace(executablePath))
            {
                if (string.IsNullOrWhiteSpace(uiPath))
                {
                    logger.Error("Executable path for Desktop Interface is not provided, will not attempt to launch Desktop Interfaces.");
                    return;
                }
                executablePath = uiPath;
            }
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            logger.Debug($@"Launching Desktop Interface from executable [{executablePath}], with [{configuration.UiLaunchAttempts}] attempts and timeout [{configuration.UiLaunchAttemptTimeout:g}] for each attempt per interactive session.");        

            // One session object comes back per explorer process, each holding an open token
            // handle that disposal closes.
            var interactiveSessions = processLauncher.GetInteractiveSessions();
            // The full list is kept so that every discovered session is disposed at the end,
            // including duplicates dropped by the grouping below.
            var discoveredSessions = interactiveSessions;
            // Keeps the first session per username, so a user logged on in several sessions gets
            // at most one launch.
            interactiveSessions = interactiveSessions
                .GroupBy(session => session.Username)
                .Select(group => group.First())
                .ToList();
            // Returning here needs no disposal, because the grouped list is empty only when
            // nothing was discovered.
            if (!interactiveSessions.Any())
            {
                logger.Debug("No user has been identified to have logged into the system - no interactive sessions found, will not attempt to launch Desktop Interfaces.");
                return;
            }
            logger.Debug("Attempting to launch Desktop Interfaces in all interactive sessions, where not already running correctly.");
            // Sessions whose account name the tracker already lists are not launched again.
            var sessionsWithDesktopInterface = interactiveSessions
                .Where(session => desktopInterfaceTracker.Contains(session.Username))
                .ToList();
            foreach (var session in sessionsWithDesktopInterface)
                logger.Debug($@"Desktop Interface is already running correctly for session [{session}].");

            // Except uses the sessions' own equality. Both lists hold the same instances, so
            // exactly the untracked sessions remain.
            var sessionsWithoutDesktopInterface = interactiveSessions.Except(sessionsWithDesktopInterface).ToList();

            // At least one session exists at this point, so the count test holds only for exactly
            // one session. With more sessions a restart request is ignored and only missing
            // interfaces are launched.
            if (sessionsWithDesktopInterface.Count + sessionsWithoutDesktopInterface.Count <= 1 & killItFirst)
            {
                logger.Debug($@"Requested restart of Desktop Interface in a single user session, killing Desktop Interface before launching a new one.");
                // Without a session argument, every DesktopInterface process on the machine is
                // killed.
                KillDesktopInterface();
                // The killed client's session is launched again like one without a client.
                sessionsWithoutDesktopInterface.AddRange(sessionsWithDesktopInterface);
                sessionsWithDesktopInterface.Clear();
                await Task.Delay(100).ConfigureAwait(false);
            }

            // Incremented with Interlocked because the launch lambdas run concurrently.
            var failedLaunchCounter = 0;
            try
            {
                // All sessions launch concurrently, and WhenAll waits for every one before the
                // summary is logged.
                await Task.WhenAll(sessionsWithoutDesktopInterface
                    .Select(async session =>
                    {
                        logger.Debug($@"Launching Desktop Interface for session [{session}].");
    
                        // A session counts as connected once the tracker contains its account
                        // name; the retry helpers poll this check.
                        var success = await TryLaunchProcessWithRetry(executablePath, session, () => desktopInterfaceTracker.Contains(session.Username)).ConfigureAwait(false);
                        if (!success)
                            Interlocked.Increment(ref failedLaunchCounter);
                    })).ConfigureAwait(false);
            }
            finally
            {
                // The explorer tokens are closed only after all launches finish, because launching
                // duplicates those tokens.
                discoveredSessions.ForEach(s => s.Dispose());
            }

            stopWatch.Stop();
            logger.Debug(
                $@"Finished attempt to launch Desktop Interfaces for all interactive sessions, duration [{stopWatch.Elapsed:g}]:{Environment.NewLine}" +
                $@"Number of ALL interactive sessions discovered [{interactiveSessions.Count}]{Environment.NewLine}" +
                $@"Number of interactive sessions discovered WITH Desktop Interface already running [{sessionsWithDesktopInterface.Count}]{Environment.NewLine}" +
                $@"Number of interactive sessions discovered WITHOUT Desktop Interface [{sessionsWithoutDesktopInterface.Count}]{Environment.NewLine}" +
                $@"Number of FAILED launches of Desktop Interface [{failedLaunchCounter}]");

            // Failures are only logged here; nothing is thrown to the caller.
            if (failedLaunchCounter > 0)
                logger.Error("Could not start all Desktop Interfaces as planned.");
        }

        /// <summary>
        /// Returns true only when the tracker reports the session as connected. Any exception is
        /// logged and turned into false, so one failing session does not stop the others.
        /// </summary>
        private async Task<bool> TryLaunchProcessWithRetry(string executablePath, IUserSession session, Func<bool> isConnected)
        {
            // For example, a path ending in DesktopInterface.exe gives DesktopInterface, the
            // process name searched for in the session.
            var processName  = Path.GetFileNameWithoutExtension(executablePath);
            // Both steps below reuse these values, so the worst case is about twice attempts times
            // timeout. With 3 attempts and 30 seconds that is up to 90 seconds waiting on an
            // existing process and 90 more for new launches.
            var maxAttempts   = configuration.UiLaunchAttempts;
            var timeout       = configuration.UiLaunchAttemptTimeout;

            try
            {
                logger.Debug($"Checking Desktop Interface for session [{session}]...");

                // Check if already connected — no launch needed
                if (await EnsureInterfaceConnected(session, processName, isConnected, maxAttempts, timeout))
                {
                    logger.Debug($@"Desktop Interface for session [{session}] is already connected.");
                    return true;
                }

                // At this point: process may or may not exist, but either way it's not connected.
                // If it exists, kill it before relaunching — stale instance must not interfere.
                if (TryKillStaleProcess(session, processName))
                    logger.Debug($@"Stale Desktop Interface process for session [{session}] was terminated.");

                // Launch with retries until success or exhaust
                var success = await LaunchInterfaceWithRetries(session, executablePath, isConnected, maxAttempts, timeout);
                logger.Log(success ? LogLevel.Debug : LogLevel.Error, $@"Desktop Interface in session [{session}] {(success ? "is running and connected" : "could NOT be launched/connected")}.");

                return success;
            }
            catch (Exception ex)
            {
                // The native error code is empty for exceptions other than Win32Exception.
                logger.Error($@"Could not launch Desktop Interface for session [{session}], native error code [{(ex as Win32Exception)?.NativeErrorCode}].");
                return false;
            }
        }

        /// <summary>
        /// Returns true when a process with the given name runs in the session and the tracker
        /// reports it connected. It allows up to maxAttempts waits of one timeout each. When no
        /// such process exists an attempt does not wait, so all attempts pass at once and false is
        /// returned.
        /// </summary>
        private async Task<bool> EnsureInterfaceConnected(
            IUserSession session,
            string       processName,
            Func<bool>   isConnected,
            int          maxAttempts,
            TimeSpan     timeout)
        {
            var attempt = 1;
            while (attempt <= maxAttempts)
            {
                var processExists = processLauncher.ProcessExistsInSession(session, processName);

                // The session process must exist and be properly connected before we may reuse the UI.
                if (processExists && isConnected())
                    return true;

                if (processExists && !isConnected())
                {
                    // Stale or disconnected process — check if it recovers within the timeout
                    logger.Debug($@"Process exists but not connected for session [{session}] (attempt {attempt}/{maxAttempts}).");
                    // Each wait polls until the timeout. If the process is still disconnected, the
                    // next attempt checks that it exists again before waiting once more.
                    if (await IsDesktopInterfaceConnected(isConnected, timeout).ConfigureAwait(false))
                        return true;
                }

                attempt++;
            }

            return false;
        }

        /// <summary>
        /// Returns true when a process with processName was found in the session and
        /// KillDesktopInterface returned without throwing. Failures to kill single processes are
        /// logged inside that method and do not change the result.
        /// </summary>
        private bool TryKillStaleProcess(IUserSession session, string processName)
        {
            if (!processLauncher.ProcessExistsInSession(session, processName))
                return false;

            try
            {
                logger.Debug($@"Killing stale Desktop Interface process for session [{session}].");
                // Only DesktopInterface processes whose session id matches this session are
                // killed.
                KillDesktopInterface(session);
                return true;
            }
            catch (Exception ex)
            {
                logger.Warn($@"Failed to kill stale process for session [{session}]: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Each attempt starts the executable in the session. A start that fails moves on to the
        /// next attempt at once, while a successful start waits up to the timeout for the tracker
        /// to report a connection. Example: with 3 attempts, two failed starts and one start that
        /// never connects return false after a single timeout.
        /// </summary>
        private async Task<bool> LaunchInterfaceWithRetries(
            IUserSession session,
            string       executablePath,
            Func<bool>   isConnected,
            int          maxAttempts,
            TimeSpan     timeout)
        {
            var attempt = 1;
            while (attempt <= maxAttempts)
            {
                logger.Debug($@"Launching Desktop Interface for session [{session}] (attempt {attempt}/{maxAttempts}).");

                if (!processLauncher.TryLaunchProcessInInteractiveSession(session, executablePath))
                {
                    logger.Warn($@"Launch attempt {attempt}/{maxAttempts} failed to start process for session [{session}].");
                }
                else
                {
                    if (await IsDesktopInterfaceConnected(isConnected, timeout).ConfigureAwait(false))
                        return true;

                    logger.Debug($@"Desktop Interface not yet connected after launch attempt {attempt}/{maxAttempts}.");
                }

                attempt++;
            }

            return false;
        }

        /// <summary>
        /// Polls every 100 ms; on timeout the polling task ends at its next poll.
        /// </summary>
        private async Task<bool> IsDesktopInterfaceConnected(Func<bool> isConnected, TimeSpan timeout)
        {
            // Captured by the polling lambda; setting it is the only way that loop ends when the
            // connection never comes.
            var timedOut = false;
            // Once it ends, the task's result is true whether the connection appeared or the flag
            // stopped it. With a 5 second timeout it checks roughly 50 times.
            var hasConnected = Task.Run(async () =>
            {
                while (!timedOut && !isConnected()) await Task.Delay(100).ConfigureAwait(false);
                return true;
            });

            // Result is read only when Before returns true, so the outcome rests on what Before
            // returns for this task and timeout.
            var connected = await hasConnected.Before(timeout).ConfigureAwait(false) && hasConnected.Result;
            // Set after both the connected and the timed-out outcome.
            timedOut = true;
            return connected;
        }

        /// <summary>
        /// Returns false without changing the path when a checker is already running. The
        /// configured interval is in seconds and is converted to milliseconds only when positive:
        /// 30 becomes 30000, used both as the delay before the first check and as the period.
        /// </summary>
        public bool StartChecker(string path)
        {
            if (desktopInterfaceCheckerAndLauncher != null)
            {
                logger.Debug("Desktop interface checker is already running, will not start a new instance.");
                return false;
            }
            
            uiPath = path;
            var interval = configuration.UiLaunchCheckInterval;
            if (interval > 0)
            {
                logger.Info("Starting desktop interface checker and launcher with interval {0} seconds", interval);
                interval *= 1000;
            }
            // With an interval of 0 the timer fires once immediately and does not repeat.
            desktopInterfaceCheckerAndLauncher = new Timer(CheckAndLaunch, null, interval, interval);
            return true;
        }

        /// <summary>
        /// Timer callbacks cannot be awaited, so this method is async void and catches every
        /// exception itself. An exception escaping an async void method would be raised on the
        /// thread pool and end the process.
        /// </summary>
        private async void CheckAndLaunch(object state)
        {
            try
            {
                await LaunchDesktopInterfaces(uiPath);
            }
            catch (Exception e)
            {
                logger.Error(e, "An error occurred when launching the UI.");
            }
        }

        /// <summary>
        /// Afterwards StartChecker can start a new timer, because the field is null again.
        /// </summary>
        public void StopChecker()
        {
            desktopInterfaceCheckerAndLauncher?.Dispose();
            desktopInterfaceCheckerAndLauncher = null;
        }

        public void Dispose()
        {
            desktopInterfaceCheckerAndLauncher?.Dispose();
            if (desktopInterfaceCheckerAndLauncher != null) GC.SuppressFinalize(desktopInterfaceCheckerAndLauncher);
        }

        /// <summary>
        /// Matches processes by the fixed name DesktopInterface. With a session, only those in that
        /// session id are killed; without one, every instance on the machine is killed. A process
        /// that cannot be killed is logged and the loop moves on to the rest.
        /// </summary>
        private void KillDesktopInterface(IUserSession session = null)
        {
            foreach (var p in Process.GetProcessesByName("DesktopInterface"))
            {
                if (session != null && p.SessionId != session.SessionId) continue;
                
                logger.Info($"Killing Desktop Interface process (ID {p.Id}, session {session?.ToString() ?? "any"}).");
                try
                {
                    p.Kill();
                    p.Dispose();
                    logger.Info("Process has been killed.");
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, $@"Failed to kill or dispose of process {p.ProcessName} (ID {p.Id}).");
                }
            }
        }
    }
}
