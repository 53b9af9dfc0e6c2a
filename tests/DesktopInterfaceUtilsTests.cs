/*
 * Tests the tracker of connected desktop programs and the launcher that starts the desktop program
 * in interactive user sessions, using a fake process launcher and short launch timeouts. The fake
 * launcher records each launch, and it adds the session's user to the real tracker once that
 * session has been launched connectOnLaunch times. This is how a test makes the desktop program
 * connect at once, connect late or never connect. The launcher checks the tracker to decide whom
 * to launch for, whether to retry, and when a wait for a connection is over.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Configuration;
using DesktopInterfaceUtils;
using Xunit;

namespace Tests
{
    public class DesktopInterfaceTrackerTests
    {
        private readonly DesktopInterfaceTracker tracker = new DesktopInterfaceTracker();

        [Fact]
        public void TracksIdsWithoutCaseAndByUserName()
        {
            tracker.Add(@"DOMAIN\Alice");

            Assert.True(tracker.Contains(@"domain\alice"));
            Assert.True(tracker.IsDesktopInterfaceConnected("ALICE"));
            // Only the part after the backslash is matched, so the domain alone finds nothing.
            Assert.False(tracker.IsDesktopInterfaceConnected("DOMAIN"));
            // The id comes back with the casing it was added with, not the casing of the query.
            Assert.Equal(@"DOMAIN\Alice", tracker.GetDesktopInterfaceNt4AccountName("alice"));
            Assert.Equal(new[] { @"DOMAIN\Alice" }, tracker.GetAll());
        }

        [Fact]
        public void OneIdPerUser_NoneOrSeveralAreErrors()
        {
            // Both no match and two matches for a user name throw InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => tracker.GetDesktopInterfaceNt4AccountName("bob"));
            tracker.Add(@"A\bob");
            tracker.Add(@"B\bob");
            Assert.Throws<InvalidOperationException>(() => tracker.GetDesktopInterfaceNt4AccountName("bob"));

            // Removal ignores case too, which leaves one bob and makes the lookup succeed.
            tracker.Remove(@"a\BOB");
            Assert.Equal(@"B\bob", tracker.GetDesktopInterfaceNt4AccountName("bob"));
            tracker.Remove(@"B\bob");
            Assert.False(tracker.Contains(@"B\bob"));
            Assert.False(tracker.IsDesktopInterfaceConnected("bob"));
            Assert.Throws<InvalidOperationException>(() => tracker.GetDesktopInterfaceNt4AccountName("bob"));
        }
    }

    public class WindowsDesktopInterfaceLauncherTests
    {
        private class Session : IUserSession
        {
            public IntPtr ExplorerProcessToken { get; set; }
            public string Username { get; set; }
            public int SessionId { get; set; }
            public bool Disposed;
            public void Dispose() => Disposed = true;
        }

        /// <summary>
        /// Three attempts with 0.3 s waits keep the retry tests short, and the large check interval
        /// keeps the checker's timed runs out of a test.
        /// </summary>
        private static IConfiguration Settings() => new ServiceSettings(new Dictionary<string, string>
        {
            ["UiLaunchAttempts"] = "3", ["UiLaunchAttemptTimeout"] = "00:00:00.3", ["UiLaunchCheckInterval"] = "3600"
        });

        /// <summary>Starts the desktop program by adding its user to the tracker from the launch numbered connectOnLaunch on.</summary>
        private class ProcessLauncher : IWindowsProcessLauncher
        {
            private readonly IDesktopInterfaceTracker tracker;
            private readonly int connectOnLaunch;
            public readonly List<Session> Sessions = new List<Session>();
            public readonly ConcurrentQueue<(int session, string path)> Launches = new ConcurrentQueue<(int, string)>();
            public bool ProcessExists;

            public ProcessLauncher(IDesktopInterfaceTracker tracker, int connectOnLaunch = 1, params string[] users)
            {
                this.tracker = tracker;
                this.connectOnLaunch = connectOnLaunch;
                // Session ids follow the order of the users, starting at 1.
                Sessions.AddRange(users.Select((user, i) => new Session { Username = user, SessionId = i + 1 }));
            }

            public List<IUserSession> GetInteractiveSessions() => Sessions.Cast<IUserSession>().ToList();

            /// <summary>
            /// The same answer is given for every session and process name.
            /// </summary>
            public bool ProcessExistsInSession(IUserSession session, string processName) => ProcessExists;

            public bool TryLaunchProcessInInteractiveSession(IUserSession session, string executablePath)
            {
                Launches.Enqueue((session.SessionId, executablePath));
                // Counting per session makes the user connect on that session's Nth launch; for
                // example, with connectOnLaunch 2 the first launch fails and the second adds the
                // user.
                if (Launches.Count(l => l.session == session.SessionId) >= connectOnLaunch)
                    tracker.Add(session.Username);
                return true;
            }
        }

        private readonly DesktopInterfaceTracker tracker = new DesktopInterfaceTracker();

        private WindowsDesktopInterfaceLauncher Launcher(ProcessLauncher processes) =>
            new WindowsDesktopInterfaceLauncher(processes, tracker, Settings());

        [Fact]
        public async Task LaunchesOncePerUntrackedUser_AndDisposesEverySession()
        {
            tracker.Add(@"D\bob");
            // Bob is already tracked, alice has sessions 1 and 2, and carol has session 4.
            var processes = new ProcessLauncher(tracker, 1, @"D\alice", @"D\alice", @"D\bob", @"D\carol");

            await Launcher(processes).LaunchDesktopInterfaces("/opt/ui/DesktopInterface.exe");

            // Sessions 1 and 4 are the only ones launched: alice once even though she has two
            // sessions, carol once and bob not at all.
            Assert.Equal(new[] { 1, 4 }, processes.Launches.Select(l => l.session).OrderBy(s => s));
            Assert.True(tracker.Contains(@"D\carol"));
            // Every session is disposed, including those that got no launch.
            Assert.All(processes.Sessions, s => Assert.True(s.Disposed));
        }

        [Theory]
        [InlineData(2, 2)]
        [InlineData(99, 3)]
        public async Task RetriesUntilConnectedOrOutOfAttempts(int connectOnLaunch, int launches)
        {
            var processes = new ProcessLauncher(tracker, connectOnLaunch, @"D\alice");
            await Launcher(processes).LaunchDesktopInterfaces("ui.exe");
            Assert.Equal(launches, processes.Launches.Count);
        }

        [Fact]
        public async Task ProcessThatNeverConnects_IsRelaunchedAfterTheWaits()
        {
            // With the process reported as already running, the launcher waits out all three 0.3 s
            // timeouts, at least 900 ms, before its single launch connects alice.
            var processes = new ProcessLauncher(tracker, 1, @"D\alice") { ProcessExists = true };
            var watch = Stopwatch.StartNew();
            await Launcher(processes).LaunchDesktopInterfaces("ui.exe");
            Assert.True(watch.Elapsed >= TimeSpan.FromMilliseconds(3 * 300));
            Assert.Single(processes.Launches);
            Assert.True(tracker.Contains(@"D\alice"));
        }

        [Fact]
        public async Task RestartRequest_RelaunchesTheClientOfTheSingleSession()
        {
            tracker.Add(@"D\alice");
            var processes = new ProcessLauncher(tracker, 1, @"D\alice");
            // Alice is already tracked, yet the restart request still launches the program in her
            // only session.
            await Launcher(processes).LaunchDesktopInterfaces("ui.exe", killItFirst: true);
            Assert.Single(processes.Launches);
        }

        /// <summary>Counts the connection checks that reach it.</summary>
        private class CountingTracker : DesktopInterfaceTracker, IDesktopInterfaceTracker
        {
            public int Checks;
            /// <summary>
            /// A member hidden with new would not be called through the interface; declaring
            /// IDesktopInterfaceTracker again on the class maps the interface's Contains to this
            /// method.
            /// </summary>
            public new bool Contains(string nt4AccountName)
            {
                // Checks may come from other threads, so the count is increased atomically.
                System.Threading.Interlocked.Increment(ref Checks);
                return base.Contains(nt4AccountName);
            }
        }

        [Fact]
        public async Task ConnectionWaits_EndWithTheirTimeout()
        {
            var counting = new CountingTracker();
            var processes = new ProcessLauncher(counting, 99, @"D\alice");
            await new WindowsDesktopInterfaceLauncher(processes, counting, Settings()).LaunchDesktopInterfaces("ui.exe");
            // The count is read once the launch has returned and 200 ms have passed; an unchanged
            // count 500 ms later shows that no wait keeps polling the tracker after its timeout.
            await Task.Delay(200);
            var checks = counting.Checks;
            await Task.Delay(500);
            Assert.Equal(checks, counting.Checks);
        }

        [Fact]
        public async Task WindowsProcessLauncher_FindsNoSessionHere()
        {
            var processes = new WindowsProcessLauncher();
            // This machine has no interactive sessions, so the launch below has nothing to do and
            // has to return without failing.
            Assert.Empty(processes.GetInteractiveSessions());
            await new WindowsDesktopInterfaceLauncher(processes, tracker, Settings()).LaunchDesktopInterfaces("ui.exe");
        }

        [Fact]
        public async Task NoPath_NoLaunch_AndASecondCheckerKeepsTheFirstPath()
        {
            var processes = new ProcessLauncher(tracker, 1, @"D\alice");
            var launcher = Launcher(processes);

            // Without a path argument or a running checker there is no path to launch.
            await launcher.LaunchDesktopInterfaces();
            Assert.Empty(processes.Launches);

            Assert.True(launcher.StartChecker("first.exe"));
            // A second StartChecker is refused, and the later launch without a path uses the first
            // checker's path.
            Assert.False(launcher.StartChecker("second.exe"));
            await launcher.LaunchDesktopInterfaces();
            launcher.StopChecker();
            Assert.Equal("first.exe", Assert.Single(processes.Launches).path);
        }
    }
}
