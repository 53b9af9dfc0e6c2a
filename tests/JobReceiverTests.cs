/*
 * Tests the stages a received job passes through: language detection on its opening bytes,
 * extraction of print data from CPCA packets, driver recognition from the PJL header, and page
 * parsing of analysis output. It also tests the receiver's handling of a repeated job and the
 * JobStore that keeps jobs on disk. CpcaJob.Packet builds the binary packets that both the
 * detector and extraction tests feed in. Stores and receivers work in fresh folders under the
 * temporary path, which are removed afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Castle.Facilities.TypedFactory;
using Castle.Windsor;
using Common;
using Configuration;
using Contracts;
using JobReceiver;
using JobReceiver.LanguageDetection;
using JobStores;
using Xunit;

namespace Tests
{
    public class JobLanguageDetectorTests
    {
        private static readonly Encoding latin1 = Encoding.GetEncoding("iso-8859-1");

        /// <summary>
        /// Bytes come from ISO-8859-1, so each escape or high character in the test strings maps to
        /// exactly one byte.
        /// </summary>
        private static List<JobLanguage> Detect(byte[] data) => JobLanguageDetector.Detect(data, latin1, JobLanguage.LanguageUnknown);

        /// <summary>
        /// A PJL job yields PJL followed by the language its ENTER LANGUAGE line names, with or
        /// without spaces around the equals sign and also in lower case. An unrecognized name gives
        /// LanguageUnknown in second place.
        /// </summary>
        [Theory]
        [InlineData("\0\0%!PS-Adobe-3.0\n", new[] { JobLanguage.PostScript })]
        [InlineData("%PDF-1.7\n", new[] { JobLanguage.PDF })]
        [InlineData("\x1B%-12345X\u001BE\x1B&l0O", new[] { JobLanguage.PCL })]
        [InlineData("\u001BE\x1B&l0O", new[] { JobLanguage.PCL })]
        [InlineData("\x1B%-12345X@PJL\r\n@PJL ENTER LANGUAGE = POSTSCRIPT\r\n", new[] { JobLanguage.PJL, JobLanguage.PostScript })]
        [InlineData("\x1B%-12345X@PJL\r\n@PJL ENTER LANGUAGE=pcl6\r\n", new[] { JobLanguage.PJL, JobLanguage.PCLXL })]
        [InlineData("\x1B%-12345X@PJL\r\n@PJL ENTER LANGUAGE=LAVAFLOW\r\n", new[] { JobLanguage.PJL, JobLanguage.EJL })]
        [InlineData("\x1B%-12345X@PJL\r\n@PJL ENTER LANGUAGE=BRAILLE\r\n", new[] { JobLanguage.PJL, JobLanguage.LanguageUnknown })]
        [InlineData("\x1B%-12345X@PJL XCPT <xpif>\n</xpif>\r\n", new[] { JobLanguage.PJL, JobLanguage.XCPT })]
        [InlineData("PK\x03\x04[Content_Types].xml", new[] { JobLanguage.XPS })]
        [InlineData("hello printer", new[] { JobLanguage.LanguageUnknown })]
        [InlineData("\x1B*r1A", new[] { JobLanguage.PCL })]
        public void Detect_FindsTheLanguagesOfAJobStart(string start, JobLanguage[] expected)
        {
            Assert.Equal(expected.Select(language => (int)language), Detect(latin1.GetBytes(start)).Select(language => (int)language));
        }

        [Fact]
        public void Detect_FindsTheDocumentFormatThatACpcaJobWraps()
        {
            // A packet with operation 0x18 followed by one with operation 0x1A, both built by
            // CpcaJob.Packet.
            var data = CpcaJob.Packet(0x18, new byte[] { 0x00, 0x2e, 0x06, 0x00, 0x00 })
                .Concat(CpcaJob.Packet(0x1A, new byte[] { 0x00, 0x41 })).ToArray();

            var languages = Detect(data);

            // Both assertions can hold only if OKI_CPCA has the same underlying value as CPCA or
            // Plcl5.
            Assert.Equal(new List<JobLanguage> { JobLanguage.CPCA, JobLanguage.Plcl5 }, languages);
            Assert.Contains(JobLanguage.OKI_CPCA, languages);
        }
    }

    public class CpcaJob
    {
        /// <summary>A packet: its header, a 17-byte preamble with the operation and the parameters' length, then the parameters.</summary>
        public static byte[] Packet(int operation, byte[] parameters)
        {
            // Twenty bytes come before the parameters. For example, two parameters give a 22-byte
            // packet with the operation in bytes 4 and 5 and the length 2 in bytes 8 and 9, high
            // byte first.
            var packet = new byte[20 + parameters.Length];
            packet[0] = 0xCD; packet[1] = 0xCA; packet[2] = 0x10;
            packet[4] = (byte)(operation >> 8); packet[5] = (byte)operation;
            packet[8] = (byte)(parameters.Length >> 8); packet[9] = (byte)parameters.Length;
            parameters.CopyTo(packet, 20);
            return packet;
        }

        [Fact]
        public void ExtractPrintDataToFile_WritesTheSendPacketsDataInOrder()
        {
            // Only the two 0x1A packets contribute: the first byte of each one's parameters is
            // dropped and the 0x05 packet is skipped, so xHello and xworld give Hello world.
            var data = Packet(0x18, new byte[] { 0x00, 0x2e, 0x03, 0x00, 0x00 })
                .Concat(Packet(0x1A, latin1("xHello ")))
                .Concat(Packet(0x05, new byte[] { 1, 2, 3 }))
                .Concat(Packet(0x1A, latin1("xworld"))).ToArray();
            var file = Path.GetTempFileName();
            try
            {
                using (var reader = new BinaryReader(new MemoryStream(data)))
                {
                    new CpcaLanguageParser().ExtractPrintDataToFile(reader, file);
                }

                Assert.Equal("Hello world", File.ReadAllText(file));
            }
            finally
            {
                File.Delete(file);
            }
        }

        private static byte[] latin1(string text) => Encoding.GetEncoding("iso-8859-1").GetBytes(text);
    }

    public class DriverParserTests
    {
        private static Driver Parse(string header, params JobLanguage[] languages)
        {
            // The header bytes and the detected language list are both passed in; the list decides
            // whether the PJL header is read at all.
            return new DriverParser(new BufferExtractor()).Parse(Encoding.ASCII.GetBytes(header), languages.ToList());
        }

        [Fact]
        public void Parse_TellsTheDriverFromThePjlComments()
        {
            const string uel = "\x1B%-12345X";
            // A COMMENT line with the driver's own text gives Hcp, and a COMMENT starting with
            // YST- gives SafeQ.
            Assert.Equal(Driver.Hcp, Parse(uel + "@PJL\r\n@PJL COMMENT EveryonePrint Universal Print Driver\r\n@PJL ENTER LANGUAGE=PCL\r\n", JobLanguage.PJL, JobLanguage.PCL));
            Assert.Equal(Driver.SafeQ, Parse(uel + "@PJL COMMENT YST-DUPLEX=ON\r\n@PJL ENTER LANGUAGE=PCL\r\n", JobLanguage.PJL, JobLanguage.PCL));
            // Only the PJL header before ENTER LANGUAGE counts, and only in a PJL job.
            Assert.Equal(Driver.Default, Parse(uel + "@PJL ENTER LANGUAGE=PCL\r\n@PJL COMMENT YST-PAPER=A4\r\n", JobLanguage.PJL, JobLanguage.PCL));
            Assert.Equal(Driver.Default, Parse(uel + "@PJL COMMENT YST-DUPLEX=ON\r\n", JobLanguage.PCL));
        }
    }

    public class ParserProcessRunnerTests
    {
        [Fact]
        public void ParsePage_ReadsParserLinesIntoPagesGroupedByPaperSize()
        {
            // At Dpi150 pixel sizes become millimetres as pixels / 150 × 25.4, rounded: 1240 by
            // 1754 gives 210x297, and 1754 by 2480 gives 297x420.
            var settings = new ServiceSettings(new Dictionary<string, string> { ["JobAnalysisResolution"] = "Dpi150" });
            var runner = new ParserProcessRunner(settings, null);
            var a4 = new Parser.PageProperties { PageNumber = 1, Copies = 2, Duplex = Parser.PageDuplex.NextPageSide, IsColorSet = true, IsColor = true, PaperWidth = 1240, PaperHeight = 1754, C = 0.5, K = 0.25, Area = 1 };
            var a3 = new Parser.PageProperties { PageNumber = 2, Copies = 1, PaperWidth = 1754, PaperHeight = 2480 };

            runner.ParsePage(a4.ToString());
            runner.ParsePage(a3.ToString());
            // The same object, renumbered, is parsed a third time as page 3.
            a4.PageNumber = 3;
            runner.ParsePage(a4.ToString());

            Assert.Equal(3, runner.pageCount);
            // A size group starts for each run of consecutive pages, so page 3 opens a new group
            // instead of joining page 1's.
            Assert.Equal(new[] { "210x297", "297x420", "210x297" }, runner.pages.Select(group => group.Key));
            var page = runner.pages[0].Value.Single();
            // NextPageSide with IsColorSet and IsColor gives a duplex colour page, with both
            // coverage values carried over.
            Assert.Equal((2, true, true, PageColor.Color, 0.5, 0.25), (page.Copies, page.IsDuplex, page.ColorSet, page.Color, page.Coverage.C, page.Coverage.K));
            // A page with no colour flag set comes back as not set and black and white.
            Assert.Equal((false, PageColor.BlackAndWhite), (runner.pages[1].Value[0].ColorSet, runner.pages[1].Value[0].Color));
        }
    }

    public class JobReceiverTests
    {
        [Fact]
        public async Task ASecondOfferOfAJob_WaitsForTheFirstAndEndsWithIt()
        {
            var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var settings = new ServiceSettings(new Dictionary<string, string>
            {
                ["Path"] = Path.Combine(root, "store"), ["SharedPath"] = Path.Combine(root, "shared"),
                ["Port"] = ManagementServerStandIn.FreePort().ToString(), ["ServerAddress"] = $"http://127.0.0.1:{ManagementServerStandIn.FreePort()}/"
            });
            using (var container = new WindsorContainer())
            {
                container.AddFacility<TypedFactoryFacility>();
                // Both installers register into the container; the settings give a free port and a
                // server address where nothing listens.
                container.Install(new JobReceiverInstaller(), new JobReceiverService.ServiceInstaller(settings));
                var receiver = container.Resolve<IJobReceiver>();
                Assert.True(receiver.Start("", new Dictionary<string, string>()));

                var jobInfo = new JobInfo { Id = Guid.NewGuid() };
                var first = new JobProcessing(jobInfo);
                var firstReceive = receiver.Receive(first);
                // A second JobProcessing for the same JobInfo, offered while the first is still
                // open.
                var secondReceive = receiver.Receive(new JobProcessing(jobInfo));
                // The second offer is still pending after 200 ms.
                Assert.False(await secondReceive.Before(TimeSpan.FromMilliseconds(200)));

                // Failing the first offer ends it with false and lets the second finish within
                // five seconds.
                first.ReceivingFailed();
                Assert.False(await firstReceive);
                Assert.True(await secondReceive.Before(TimeSpan.FromSeconds(5)));

                // Processing stops before receiving, and the temporary root is deleted only after
                // the container is disposed.
                receiver.StopProcessingJobs();
                await receiver.StopReceivingJobs();
            }
            Directory.Delete(root, true);
        }
    }

    public class JobStoreTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly JobStore store;

        public JobStoreTests()
        {
            // Only the two folders are configured; Initialize must succeed before any job is
            // created.
            store = new JobStore(new ServiceSettings(new Dictionary<string, string>
            {
                ["Path"] = Path.Combine(root, "store"), ["SharedPath"] = Path.Combine(root, "shared")
            }));
            Assert.True(store.Initialize());
        }

        public void Dispose() => Directory.Delete(root, true);

        /// <summary>
        /// Writes the ASCII text as the job's data and returns the new id; each character is one
        /// byte, so the length is the byte count.
        /// </summary>
        private Guid StoreJob(string data)
        {
            var jobId = Guid.NewGuid();
            using (var stream = store.Create(jobId))
            {
                stream.Write(Encoding.ASCII.GetBytes(data), 0, data.Length);
            }
            return jobId;
        }

        [Fact]
        public async Task Store_KeepsAJobsDataAndTypedDocumentsUntilDeleted()
        {
            var jobId = StoreJob("%!PS\nshowpage\n");
            var properties = new PrintJobProperties(new List<JobLanguage> { JobLanguage.PostScript }, 3, 2, true, false,
                new List<PaperFormat> { new PaperFormat(new PaperSize(210, 297), 2, new List<PageGroup> { new PageGroup(PageColor.BlackAndWhite, 3, new ColorCoverage(k: 0.5)) }) });
            await store.Save(jobId, new JobInfo { Id = jobId, ReceivedUserName = "alice", Properties = properties });

            Assert.True(store.Contains(jobId) && store.Contains<JobInfo>(jobId) && !store.Contains<ControllerInfo>(jobId));
            // The data is 14 bytes: four for %!PS, eight for showpage and two newlines.
            Assert.Equal(14, store.GetDataFileSize(jobId));
            Assert.Equal(new[] { jobId }, store.ListJobs());
            // Loading reads the saved JobInfo back with its nested properties, down to a page
            // group's coverage.
            var loaded = await store.Load<JobInfo>(jobId);
            Assert.Equal("alice", loaded.ReceivedUserName);
            Assert.Equal(3, loaded.Properties.PageCount);
            Assert.Equal(0.5, loaded.Properties.PaperFormats[0].PageGroups[0].Coverage.K);

            // Deleting removes the data and every saved document, leaving the store folder empty.
            Assert.True(await store.DeleteJob(jobId));
            Assert.False(store.Contains(jobId) || store.Contains<JobInfo>(jobId));
            Assert.Empty(Directory.GetFiles(Path.Combine(root, "store")));
        }

        [Fact]
        public async Task Share_MovesTheJobsDocumentsIntoTheSharedStore()
        {
            var jobId = StoreJob("data");
            var other = StoreJob("other");
            await store.Save(jobId, new ControllerInfo("spooler-1"));

            // Sharing moves this job's data and ControllerInfo into the shared folder as <id>.job
            // and <id>.ControllerInfo and leaves other jobs in place.
            await store.Share(jobId);

            Assert.False(store.Contains(jobId) || store.Contains<ControllerInfo>(jobId));
            Assert.True(store.Contains(other));
            Assert.Equal("data", File.ReadAllText(Path.Combine(root, "shared", jobId + ".job")));
            Assert.Contains("spooler-1", File.ReadAllText(Path.Combine(root, "shared", jobId + ".ControllerInfo")));
        }
    }
}
