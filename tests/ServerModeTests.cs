/*
 * Runs the receiving service in server mode as its own process and posts jobs to its HTTP
 * ReceiveJob endpoint, with JobInfo and PrintRequest carried in headers. The tests cover spooling
 * of plain and gzip bodies, a missing JobInfo header, printing at once when a PrintRequest is
 * posted, forwarding when spooling is off, and a client-mode service handing its LPR jobs on
 * through a server-mode one.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Common;
using JobReceiver;
using Xunit;

namespace Tests
{
    /// <summary>A server-mode service taking jobs over HTTP, as another spooler or the server posts them.</summary>
    public class ServerModeTests
    {
        /// <summary>
        /// A PJL prefix switching to PCL, then two pages each ended by a form feed, counted as
        /// PageCount 2 below.
        /// </summary>
        private const string pclJob = "\x1B%-12345X@PJL ENTER LANGUAGE=PCL\r\n\u001BEpage 1\fpage 2\f";
        private static readonly HttpClient client = new HttpClient();

        private static ReceivingService ServerMode(ManagementServerStandIn server, bool spooling = true)
        {
            // Start blocks until the service logs that it is running, so posts may follow at once.
            return new ReceivingService(server.Address, ("IsServer", "true"), ("Spooling", spooling.ToString())).Start();
        }

        private static Task<HttpResponseMessage> Post(ReceivingService service, JobInfo jobInfo, byte[] data, PrintRequest printRequest = null, bool gzip = false)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{service.Settings["HttpPort"]}/ReceiveJob") { Content = new ByteArrayContent(data) };
            // Leaving jobInfo null omits the header, which yields the 400 tested below.
            if (jobInfo != null) request.Headers.Add(JobHeaders.HeaderName<JobInfo>(), JobHeaders.ToHeaderValue(jobInfo));
            if (printRequest != null) request.Headers.Add(JobHeaders.HeaderName<PrintRequest>(), JobHeaders.ToHeaderValue(printRequest));
            // Only the header is set; the caller must pass bytes that are already compressed.
            if (gzip) request.Content.Headers.ContentEncoding.Add("gzip");
            return client.SendAsync(request);
        }

        private static JobInfo NewJob() => new JobInfo { Id = Guid.NewGuid(), ReceivedUserName = "alice", Title = "Report" };

        private static byte[] Gzip(string text)
        {
            using (var compressed = new MemoryStream())
            {
                // The GZipStream must be disposed before ToArray so its trailer is written;
                // ToArray still works on the closed MemoryStream, and text.Length is the byte
                // count because the text is ASCII.
                using (var gzip = new GZipStream(compressed, CompressionMode.Compress)) gzip.Write(Encoding.ASCII.GetBytes(text), 0, text.Length);
                return compressed.ToArray();
            }
        }

        [Fact]
        public async Task PostedJobs_AreSpooledAndTheirTicketsReachTheServer()
        {
            using (var server = new ManagementServerStandIn())
            using (var service = ServerMode(server))
            {
                var plain = NewJob();
                var response = await Post(service, plain, Encoding.ASCII.GetBytes(pclJob));
                Assert.Equal((HttpStatusCode.OK, "true"), (response.StatusCode, await response.Content.ReadAsStringAsync()));
                Assert.Contains("\"PageCount\": 2", server.Ticket(plain.Id));

                var compressed = NewJob();
                Assert.Equal(HttpStatusCode.OK, (await Post(service, compressed, Gzip(pclJob), gzip: true)).StatusCode);
                // A gzip body is stored decompressed in SharedJobStore, under the job's Id.
                Assert.Equal(pclJob, File.ReadAllText(Path.Combine(service.Folder, "SharedJobStore", compressed.Id + ".job")));

                Assert.Equal(HttpStatusCode.BadRequest, (await Post(service, null, Encoding.ASCII.GetBytes(pclJob))).StatusCode);
            }
        }

        [Fact]
        public async Task APostedJobWithAPrintRequest_IsPrintedAndDeleted()
        {
            // Made first so its port can go into the PrintRequest.
            var printer = new LprSenderTests.LprPeer();
            using (var server = new ManagementServerStandIn())
            using (var service = ServerMode(server))
            {
                var jobInfo = NewJob();
                var printRequest = new PrintRequest { JobId = jobInfo.Id, Printer = new Contracts.Printer { HostName = "127.0.0.1", Port = printer.Port, Queue = "office" } };

                Assert.Equal(HttpStatusCode.OK, (await Post(service, jobInfo, Encoding.ASCII.GetBytes(pclJob), printRequest)).StatusCode);

                await printer.Served;
                // The job arrives unchanged, plus the zero that ends an LPD data file.
                Assert.Equal(pclJob + "\0", Encoding.ASCII.GetString(printer.Data));
                // Once printed, no file for this job is left in JobStore.
                Assert.Empty(Directory.GetFiles(Path.Combine(service.Folder, "JobStore"), jobInfo.Id + ".*"));
            }
        }

        [Fact]
        public async Task WithoutSpooling_APostedJobIsForwardedToTheServer()
        {
            using (var server = new ManagementServerStandIn())
            using (var service = ServerMode(server, spooling: false))
            {
                var jobInfo = NewJob();
                var response = await Post(service, jobInfo, Gzip(pclJob), gzip: true);

                Assert.Equal((HttpStatusCode.OK, "true"), (response.StatusCode, await response.Content.ReadAsStringAsync()));
                // Without spooling, the job reaches the server decompressed, in its jobs folder.
                Assert.Equal(pclJob, File.ReadAllText(Path.Combine(server.Folder, "jobs", jobInfo.Id + ".job")));
            }
        }

        [Fact]
        public async Task AClientWhoseLocationDoesNotSpool_TransfersItsJobsToTheServerMode()
        {
            using (var server = new ManagementServerStandIn())
            using (var serverMode = ServerMode(server))
            using (var clientMode = new ReceivingService($"http://127.0.0.1:{serverMode.Settings["HttpPort"]}/", ("Spooling", "false")).Start())
            {
                await clientMode.Send(pclJob, "dave");

                // The ticket reaches the server object through the server-mode service with the
                // user name given over LPR, and the client's JobStore empties once the job is
                // handed on.
                ReceivingService.Until(() => Directory.GetFiles(Path.Combine(server.Folder, "tickets")).Length == 1);
                Assert.Contains("\"UserName\": \"dave\"", File.ReadAllText(Directory.GetFiles(Path.Combine(server.Folder, "tickets")).Single()));
                ReceivingService.Until(() => Directory.GetFiles(Path.Combine(clientMode.Folder, "JobStore")).Length == 0);
            }
        }
    }
}
