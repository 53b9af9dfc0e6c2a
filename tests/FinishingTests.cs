/*
 * Runs JobFinisher against a ManagementServerStandIn process and, with no server, against an LPR
 * peer, then checks where each job ends up. Each test stores a five-byte job in a fresh JobStore
 * under a temporary root. Finisher builds the finisher from a settings dictionary that the tests
 * change before each build. The checks look at the server's tickets or jobs folder, the shared
 * folder, the local store or the printer. ManagementServerStandIn owns its process and temporary
 * folder and removes both on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Configuration;
using Contracts;
using JobReceiver;
using JobReceiver.Printing;
using JobStores;
using Newtonsoft.Json;
using RemoteProxies;
using Xunit;

namespace Tests
{
    /// <summary>The management-server stand-in, started as a process on a free port of 127.0.0.1.</summary>
    public sealed class ManagementServerStandIn : IDisposable
    {
        private readonly Process process;
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        public readonly string Address = $"http://127.0.0.1:{FreePort()}/";

        public ManagementServerStandIn(params Contracts.Printer[] devices)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, "devices.json"), JsonConvert.SerializeObject(devices));
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ManagementServer.exe");
            // The executable runs under mono with the address and folder as its two arguments;
            // standard output is redirected so the constructor can read from it.
            process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {Address} \"{Folder}\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the process writes its first line of output, so no test reaches the
            // address before that.
            process.StandardOutput.ReadLine();
        }

        public static int FreePort()
        {
            // Binding to port 0 lets the operating system pick an unused loopback port. The
            // listener stops at once and only the number is returned, so nothing listens there
            // afterwards.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Reads the ticket the process saved for a job as tickets/&lt;id&gt;.json;
        /// File.ReadAllText throws if none was written.
        /// </summary>
        public string Ticket(Guid jobId) => File.ReadAllText(Path.Combine(Folder, "tickets", jobId + ".json"));

        public void Dispose()
        {
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }

    public class FinishingTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly Dictionary<string, string> values;
        private readonly JobStore store;

        public FinishingTests()
        {
            // ServerAddress starts as a free port with nothing listening, so a finisher built with
            // a null address in Finisher finds no server.
            values = new Dictionary<string, string>
            {
                ["Path"] = Path.Combine(root, "store"), ["SharedPath"] = Path.Combine(root, "shared"), ["ServerAddress"] = $"http://127.0.0.1:{ManagementServerStandIn.FreePort()}/"
            };
            store = new JobStore(new ServiceSettings(values));
            Assert.True(store.Initialize());
        }

        public void Dispose() => Directory.Delete(root, true);

        /// <summary>The job finisher as the service joins it, for a server at the given address.</summary>
        private async Task<JobFinisher> Finisher(string serverAddress, bool spooling = true, params Contracts.Printer[] devices)
        {
            // A null address keeps the unreachable default from the constructor; Spooling is
            // written as True or False.
            values["ServerAddress"] = serverAddress ?? values["ServerAddress"];
            values["Spooling"] = spooling.ToString();
            var settings = new ServiceSettings(values);
            var client = new CommunicationClient(settings);
            var proxy = new ServerProxy(client, settings);
            // The proxy is started and stopped straight away; the refused-ticket test relies on
            // the finisher keeping the online state found here after the server is gone.
            await proxy.Start();
            proxy.Stop();
            var cache = new ServerCache();
            // The cache's device list is the printers passed in, in that order, which lets the
            // offline test put an unreachable printer first.
            cache.InitializesDevices(() => Task.FromResult(new List<Contracts.Printer>(devices)), TimeSpan.FromHours(1));
            await Task.Delay(100);
            return new JobFinisher(proxy, store, new JobTransferSender(store, client), new OfflinePrinter(cache),
                new JobReceiver.Printing.Printer(store, settings), settings, client, settings, new JsonDocumentSerializer());
        }

        private JobInfo StoreJob(string userName = "alice", bool is3D = false)
        {
            // Size 5 matches the five ASCII bytes written below; the same user name is set as both
            // the received and the SafeQ name.
            var jobInfo = new JobInfo { Id = Guid.NewGuid(), ReceivedUserName = userName, SafeQUserName = userName, Title = "Report", Size = 5, Is3DJob = is3D };
            using (var stream = store.Create(jobInfo.Id))
            {
                stream.Write(Encoding.ASCII.GetBytes("job\f\n"), 0, 5);
            }
            return jobInfo;
        }

        /// <summary>
        /// A task that never completes, passed as FinishJob's second argument in every test.
        /// </summary>
        private static Task Never => new TaskCompletionSource<bool>().Task;

        [Fact]
        public async Task OnlineWithSpooling_TheAcceptedTicketReachesTheServerAndTheJobIsShared()
        {
            using (var server = new ManagementServerStandIn())
            {
                var jobInfo = StoreJob();
                await (await Finisher(server.Address)).FinishJob(jobInfo, Never);

                // With spooling on, the server keeps a ticket carrying the user name, and the job
                // data and ControllerInfo move from the local store to the shared folder.
                Assert.Contains("\"UserName\": \"alice\"", server.Ticket(jobInfo.Id));
                Assert.False(store.Contains(jobInfo.Id));
                Assert.True(File.Exists(Path.Combine(root, "shared", jobInfo.Id + ".job")));
                Assert.True(File.Exists(Path.Combine(root, "shared", jobInfo.Id + ".ControllerInfo")));
            }
        }

        [Fact]
        public async Task OnlineWithSpooling_ARefusedTicketRejectsTheJobAndAnUnreachableServerKeepsIt()
        {
            JobFinisher finisher;
            using (var server = new ManagementServerStandIn())
            {
                finisher = await Finisher(server.Address);
                // A job with no user name gets a ReceivingException whose message is the
                // rejected-by-controller notification key.
                var exception = await Assert.ThrowsAsync<ReceivingException>(() => finisher.FinishJob(StoreJob(userName: null), Never));
                Assert.Equal("TrayNotification_IncomingJobRejected_RejectedByController_Message", exception.Message);
            }

            // The server has gone since the finisher found it online.
            var kept = StoreJob();
            await finisher.FinishJob(kept, Never);
            // The job stays in the local store with its JobInfo but no ControllerInfo.
            Assert.True(store.Contains(kept.Id) && store.Contains<JobInfo>(kept.Id) && !store.Contains<ControllerInfo>(kept.Id));
        }

        [Fact]
        public async Task OnlineWithoutSpooling_TheJobIsTransferredToTheServerAndDeletedHere()
        {
            using (var server = new ManagementServerStandIn())
            {
                var jobInfo = StoreJob();
                await (await Finisher(server.Address, spooling: false)).FinishJob(jobInfo, Never);

                // Without spooling, the data arrives unchanged and its JobInfo is written beside
                // it in the server's jobs folder.
                Assert.Equal("job\f\n", File.ReadAllText(Path.Combine(server.Folder, "jobs", jobInfo.Id + ".job")));
                Assert.Contains("alice", File.ReadAllText(Path.Combine(server.Folder, "jobs", jobInfo.Id + ".JobInfo")));
                Assert.False(store.Contains(jobInfo.Id));
            }
        }

        [Fact]
        public async Task Offline_TheJobIsPrintedOnTheFirstPrinterThatCanBeReached()
        {
            var printer = new LprSenderTests.LprPeer();
            // Nothing listens on this fresh free port, so the first printer fails and the finisher
            // goes on to the second.
            var unreachable = new Contracts.Printer { HostName = "localhost", Port = ManagementServerStandIn.FreePort(), Queue = "gone" };
            var reachable = new Contracts.Printer { HostName = "127.0.0.1", Port = printer.Port, Queue = "office" };
            var finisher = await Finisher(null, true, unreachable, reachable);
            var jobInfo = StoreJob();

            await finisher.FinishJob(jobInfo, Never);
            await printer.Served;

            // The first LPR command is byte 2 followed by the queue name, and the data received is
            // the job followed by one zero byte.
            Assert.Equal("\u0002office", printer.Commands[0]);
            Assert.Equal("job\f\n\0", Encoding.ASCII.GetString(printer.Data));
            // The stored JobInfo is marked printed afterwards.
            Assert.True((await store.Load<JobInfo>(jobInfo.Id)).IsPrinted);
        }

        [Fact]
        public async Task Offline_A3DJobIsRefused()
        {
            var finisher = await Finisher(null);

            // Offline, a job flagged as 3D is refused with the 3D-in-offline notification key.
            var exception = await Assert.ThrowsAsync<ReceivingException>(() => finisher.FinishJob(StoreJob(is3D: true), Never));
            Assert.Equal("TrayNotification_IncommingJobRejected_3DInOffline_Message", exception.Message);
        }
    }
}
