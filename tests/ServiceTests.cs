/*
 * ReceivingService runs the receiving service executable under mono from a temporary folder
 * holding copies of the test binaries and a generated config file. Construction only prepares the
 * folder and config, so a test can seed JobStore or change Settings before Start, which launches
 * the process and blocks until it logs that it is running. Standard error becomes Log, which tests
 * poll with Until, and Dispose stops every started process and deletes the folder. ServiceTests
 * drives it over LPR: analysis of PCL and PostScript jobs, offline printing, recovery of stored
 * jobs, a truncated data file, and moving listeners by editing the config.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Common;
using Xunit;

namespace Tests
{
    /// <summary>JobReceiverService.exe started as a process from a folder of its own, with its own config file.</summary>
    public sealed class ReceivingService : IDisposable
    {
        /// <summary>
        /// A fresh folder per instance keeps services from sharing job stores or configs.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly StringBuilder log = new StringBuilder();
        private readonly Process process;
        public readonly Dictionary<string, string> Settings;

        public ReceivingService(string serverAddress, params (string key, string value)[] settings)
        {
            Directory.CreateDirectory(Path.Combine(Folder, "JobStore"));
            // Only .dll, .exe and .so files are copied, putting the binaries next to the config
            // written below.
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory).Where(f => f.EndsWith(".dll") || f.EndsWith(".exe") || f.EndsWith(".so")))
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            // Both ports are fresh free ports; entries passed in settings override these or add
            // new ones.
            Settings = new Dictionary<string, string>
            {
                ["Port"] = ManagementServerStandIn.FreePort().ToString(), ["HttpPort"] = ManagementServerStandIn.FreePort().ToString(),
                ["ListeningForJobsOnAddress"] = "127.0.0.1", ["ServerAddress"] = serverAddress, ["ServerCheckInterval"] = "00:00:01"
            };
            foreach (var (key, value) in settings) Settings[key] = value;
            WriteConfig();
        }

        public int Port => int.Parse(Settings["Port"]);

        /// <summary>
        /// Locked because error lines are appended on another thread while tests read.
        /// </summary>
        public string Log { get { lock (log) return log.ToString(); } }

        public void WriteConfig()
        {
            // Rewriting this file after changing Settings is how a test reconfigures a running
            // service.
            File.WriteAllText(Path.Combine(Folder, "JobReceiverService.exe.config"), "<configuration><appSettings>"
                + string.Concat(Settings.Select(s => $"<add key=\"{s.Key}\" value=\"{s.Value}\" />")) + "</appSettings></configuration>");
        }

        public ReceivingService Start()
        {
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(Folder, "JobReceiverService.exe")}\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true, RedirectStandardOutput = true
            };
            var process = Process.Start(start);
            processes.Add(process);
            process.ErrorDataReceived += (sender, line) => { lock (log) log.AppendLine(line.Data); };
            process.BeginErrorReadLine();
            // Standard output is drained and discarded so the process cannot block on a full pipe.
            process.StandardOutput.ReadToEndAsync();
            Until(() => Log.Contains("The receiving service is running"));
            return this;
        }

        private readonly List<Process> processes = new List<Process>();

        /// <summary>Waits until the condition holds, at most 30 seconds.</summary>
        public static void Until(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            // A condition that already holds returns at once; otherwise it is polled every 100 ms,
            // failing the test after 30 seconds.
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "Timed out.");
                System.Threading.Thread.Sleep(100);
            }
        }

        public Task Send(string job, string user = "alice", int? port = null)
        {
            var data = Encoding.ASCII.GetBytes(job);
            // Goes to the service's Port unless another is given, with the sender's default
            // timeout.
            return new LprSender.LprSender("127.0.0.1", port ?? Port).Send(user, "office", "job", "Report", new MemoryStream(data), data.Length);
        }

        public void Dispose()
        {
            foreach (var process in processes)
            {
                process.StandardInput.Close();
                // A process that has not exited within 30 seconds of closing its standard input is
                // killed before the folder is deleted.
                if (!process.WaitForExit(30000)) process.Kill();
            }
            Directory.Delete(Folder, true);
        }
    }

    public class ServiceTests
    {
        /// <summary>
        /// Three pages, each ended by a form feed, hence PageCount 3; the PostScript job declares
        /// two pages.
        /// </summary>
        private const string pclJob = "\x1B%-12345X@PJL ENTER LANGUAGE=PCL\r\n\u001BEpage 1\fpage 2\fpage 3\f";
        private const string postScriptJob = "%!PS-Adobe-3.0\n%%Pages: 2\n%%Page: 1 1\nshowpage\n%%Page: 2 2\nshowpage\n%%EOF\n";

        private static string TicketOf(ManagementServerStandIn server, string title = "Report")
        {
            var tickets = Directory.GetFiles(Path.Combine(server.Folder, "tickets")).Select(File.ReadAllText);
            // The first ticket whose JSON has the given title, or null if none does.
            return tickets.FirstOrDefault(ticket => ticket.Contains($"\"Title\": \"{title}\""));
        }

        [Fact]
        public async Task JobsSentOverLpr_AreAnalysedAndTheirTicketsReachTheServer()
        {
            using (var server = new ManagementServerStandIn())
            using (var service = new ReceivingService(server.Address).Start())
            {
                await service.Send(pclJob);
                ReceivingService.Until(() => Directory.GetFiles(Path.Combine(server.Folder, "tickets")).Length == 1);
                Assert.Contains("\"PageCount\": 3", TicketOf(server));
                // Emptying the tickets folder makes the next wait for one ticket see only the
                // PostScript job's.
                Directory.Delete(Path.Combine(server.Folder, "tickets"), true);
                Directory.CreateDirectory(Path.Combine(server.Folder, "tickets"));

                await service.Send(postScriptJob, "bob");
                ReceivingService.Until(() => Directory.GetFiles(Path.Combine(server.Folder, "tickets")).Length == 1);
                var ticket = TicketOf(server);
                Assert.Contains("\"PageCount\": 2", ticket);
                Assert.Contains("\"UserName\": \"bob\"", ticket);
                ReceivingService.Until(() => Directory.GetFiles(Path.Combine(service.Folder, "SharedJobStore"), "*.job").Length == 2);
            }
        }

        [Fact]
        public async Task WithTheServerGone_AJobIsPrintedOffline()
        {
            var printer = new LprSenderTests.LprPeer();
            // Not in a using block, because the test disposes it itself to take the server away.
            var server = new ManagementServerStandIn(new Contracts.Printer { HostName = "127.0.0.1", Port = printer.Port, Queue = "office" });
            using (var service = new ReceivingService(server.Address, ("DeviceUpdateInterval", "00:00:01")).Start())
            {
                server.Dispose();
                // The job is sent only after the service reports working offline, so it must print
                // without the server.
                ReceivingService.Until(() => service.Log.Contains("working offline"));

                await service.Send(pclJob);
                Assert.True(await printer.Served.Before(TimeSpan.FromSeconds(30)));
                // The printer gets the job plus the zero that ends an LPD data file.
                Assert.Equal(Encoding.ASCII.GetBytes(pclJob + "\0"), printer.Data);
            }
        }

        [Fact]
        public void AJobLeftInTheStore_IsRecoveredAtTheStart()
        {
            using (var server = new ManagementServerStandIn())
            using (var service = new ReceivingService(server.Address))
            {
                var jobId = Guid.NewGuid();
                File.WriteAllText(Path.Combine(service.Folder, "JobStore", jobId + ".job"), postScriptJob);
                File.WriteAllText(Path.Combine(service.Folder, "JobStore", jobId + ".JobInfo"),
                    $"{{\"Id\":\"{jobId}\",\"Title\":\"Left\",\"ReceivedUserName\":\"carol\",\"SafeQUserName\":\"carol\"}}");

                service.Start();

                // The recovered job is analysed like a new one; its ticket is named after the job
                // Id.
                ReceivingService.Until(() => File.Exists(Path.Combine(server.Folder, "tickets", jobId + ".json")));
                Assert.Contains("\"PageCount\": 2", server.Ticket(jobId));
            }
        }

        [Fact]
        public async Task AConnectionThatEndsBeforeTheDataFileIsComplete_IsDiscarded()
        {
            using (var server = new ManagementServerStandIn())
            using (var service = new ReceivingService(server.Address).Start())
            {
                using (var client = new TcpClient("127.0.0.1", service.Port))
                {
                    var stream = client.GetStream();
                    // A hand-written LPD session: queue command, a 7-byte control file plus its
                    // zero terminator, then a data file announced as 100 bytes, of which only 11
                    // are sent before the connection closes.
                    foreach (var part in new[] { "\x02office\n", "\x02" + "7 cfA000host\n", "Palice\n\0", "\x03" + "100 dfA000host\n", "only a part" })
                    {
                        var bytes = Encoding.ASCII.GetBytes(part);
                        stream.Write(bytes, 0, bytes.Length);
                        // The last part gets no answer, as the data file is still short of its
                        // announced length.
                        if (part != "only a part") Assert.Equal(0, stream.ReadByte());
                    }
                }

                ReceivingService.Until(() => service.Log.Contains("job rejected"));
                // The partial job is removed from JobStore and no ticket reaches the server.
                ReceivingService.Until(() => Directory.GetFiles(Path.Combine(service.Folder, "JobStore")).Length == 0);
                Assert.Empty(Directory.GetFiles(Path.Combine(server.Folder, "tickets")));
            }
        }

        [Fact]
        public async Task ChangingThePortInTheConfigFile_MovesTheListener()
        {
            var legacyPort = ManagementServerStandIn.FreePort();
            using (var server = new ManagementServerStandIn())
            using (var service = new ReceivingService(server.Address, ("LegacyClientEnabled", "true"), ("LegacyClientPort", legacyPort.ToString())).Start())
            {
                Assert.Contains($"Legacy Client server on address [127.0.0.1:{legacyPort}]", service.Log);
                // Only the config file is rewritten; the running service must move its listener to
                // the new Port and drop the legacy one.
                service.Settings["Port"] = ManagementServerStandIn.FreePort().ToString();
                service.Settings["LegacyClientEnabled"] = "false";
                service.WriteConfig();
                // The log line naming the new port shows the move, and the job sent next uses that
                // port.
                ReceivingService.Until(() => service.Log.Contains($"server on address [127.0.0.1:{service.Port}]"));

                await service.Send(pclJob);
                ReceivingService.Until(() => Directory.GetFiles(Path.Combine(server.Folder, "tickets")).Length == 1);
                // The legacy client, now disabled, no longer takes connections.
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", legacyPort));
            }
        }
    }
}
