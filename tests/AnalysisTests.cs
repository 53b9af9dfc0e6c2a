/*
 * Runs job data through the analyzers that JobReceiverInstaller wires into a Windsor container,
 * then checks the page count, copies, duplex, colour and paper formats they record on the JobInfo.
 * Each test class gets a fresh temporary job store and settings carrying its own analysis
 * resolution, which are registered beside the installer's components. Analyze stores the data as a
 * job and runs the analyzer that the factory picks for the job's languages. With Dpi150 the tests
 * expect counted or rendered results; with NoRendering the PCL job keeps default properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Configuration;
using Contracts;
using JobReceiver;
using JobStores;
using Performance;
using Xunit;

namespace Tests
{
    /// <summary>Analyses stored jobs through the analyzers as JobReceiverInstaller joins them.</summary>
    public abstract class AnalysisTestsBase : IDisposable
    {
        /// <summary>
        /// A new GUID-named temp folder per test instance keeps tests from sharing files; it holds
        /// both the store and shared paths.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly WindsorContainer container = new WindsorContainer();
        private readonly JobStore store;

        protected AnalysisTestsBase(string resolution)
        {
            var settings = new ServiceSettings(new Dictionary<string, string>
            {
                ["Path"] = Path.Combine(root, "store"), ["SharedPath"] = Path.Combine(root, "shared"), ["JobAnalysisResolution"] = resolution
            });
            // The store is initialized before the container exists, and that same instance is
            // registered so the analyzers write into it.
            store = new JobStore(settings);
            Assert.True(store.Initialize());
            container.AddFacility<TypedFactoryFacility>();
            container.Install(new JobReceiverInstaller());
            container.Register(
                Component.For<IConfiguration, IReceiveConfiguration, IJobStoreConfiguration>().Instance(settings),
                Component.For<IJobStore>().Instance(store),
                Component.For<IPerformance>().ImplementedBy<ProcessPerformance>());
        }

        public void Dispose()
        {
            container.Dispose();
            // The container is disposed first so that its components let go of the store before
            // the folder is deleted recursively.
            Directory.Delete(root, true);
        }

        /// <summary>The options set on the job before its analysis, none by default.</summary>
        protected FinishingOptions JobOptions;

        protected async Task<JobInfo> Analyze(string data, params JobLanguage[] languages)
        {
            // Size uses the character count; this matches the byte count because iso-8859-1
            // encodes each character below 256 as one byte.
            var jobInfo = new JobInfo { Id = Guid.NewGuid(), Size = data.Length, JobLanguages = languages.ToList(), FinishingOptions = JobOptions };
            var bytes = Encoding.GetEncoding("iso-8859-1").GetBytes(data);
            using (var stream = store.Create(jobInfo.Id))
            {
                stream.Write(bytes, 0, bytes.Length);
            }

            var factory = container.Resolve<IJobAnalyzerFactory>();
            var analyzer = factory.Create(jobInfo.JobLanguages);
            // The job is written to the store first and its bytes are passed in as well; the
            // fourth argument is a task that never completes.
            await analyzer.Analyze(JobProcessing.FromJobInfo(jobInfo), bytes, null, new TaskCompletionSource<bool>().Task);
            factory.Release(analyzer);
            return jobInfo;
        }

        protected static void AssertDefaults(JobInfo jobInfo)
        {
            // The defaults are 0 pages, 1 copy, one-sided and colour.
            Assert.Equal((0, 1, false, true), (jobInfo.Properties.PageCount, jobInfo.Properties.Copies, jobInfo.Properties.IsDuplex, jobInfo.Properties.IsColor));
        }
    }

    public class AnalysisTests : AnalysisTestsBase
    {
        public AnalysisTests() : base("Dpi150")
        {
        }

        [Fact]
        public async Task PclJob_IsCountedByTheParserWithItsPjlDuplexAndCopies()
        {
            // The PJL header gives duplex and 2 copies before switching to PCL, and each of the
            // three form feeds ends a page.
            var jobInfo = await Analyze("\x1B%-12345X@PJL SET DUPLEX=ON\r\n@PJL SET COPIES=2\r\n@PJL ENTER LANGUAGE=PCL\r\n\u001BE\x1B&l27Ap1\fp2\fp3\f",
                JobLanguage.PJL, JobLanguage.PCL);

            var properties = jobInfo.Properties;
            Assert.Equal((3, 2, true), (properties.PageCount, properties.Copies, properties.IsDuplex));
            var format = Assert.Single(properties.PaperFormats);
            // Three pages printed on both sides fill 2 sheets, so the expected sheet count is not
            // multiplied by the 2 copies.
            Assert.Equal((297, 420, 2), (format.Size.Width, format.Size.Height, format.SheetCount));
            Assert.True(jobInfo.IsParsable);
        }

        [Fact]
        public async Task PdfJob_IsRenderedByGhostscript()
        {
            var jobInfo = await Analyze(Pdf(2), JobLanguage.PDF);

            Assert.Equal(2, jobInfo.Properties.PageCount);
            var format = Assert.Single(jobInfo.Properties.PaperFormats);
            // The MediaBox of 595 by 842 points gives 210 by 297 mm, and 2 one-sided pages give 2
            // sheets.
            Assert.Equal((210, 297, 2), (format.Size.Width, format.Size.Height, format.SheetCount));
        }

        [Fact]
        public async Task PdfJob_WhoseOptionsSayOneSided_IsNotDuplexForItsPjlHeader()
        {
            // The job's finishing options say one-sided while its PJL header asks for duplex; the
            // test expects the options to win.
            JobOptions = new FinishingOptions(side: SideFinishingOption.Simplex);
            var jobInfo = await Analyze("\x1B%-12345X@PJL SET DUPLEX=ON\r\n@PJL ENTER LANGUAGE=PDF\r\n" + Pdf(2), JobLanguage.PJL, JobLanguage.PDF);

            Assert.False(jobInfo.Properties.IsDuplex);
            Assert.Equal(2, Assert.Single(jobInfo.Properties.PaperFormats).SheetCount);
        }

        [Fact]
        public async Task JobThatGhostscriptFailsOnHalfway_GetsNoPagesFromIt()
        {
            // Ghostscript can finish the first page before the undefined command stops it, yet the
            // expected count is 0: a failed render yields no partial count.
            var jobInfo = await Analyze("%!PS\nshowpage\nundefinedcommand\nshowpage\n", JobLanguage.PDF);

            Assert.Equal(0, jobInfo.Properties.PageCount);
        }

        [Fact]
        public async Task XpsJob_GetsDefaultPropertiesAndIsNotParsable()
        {
            var jobInfo = await Analyze("PK\x03\x04[Content_Types].xml", JobLanguage.XPS);

            Assert.Equal((0, false), (jobInfo.Properties.PageCount, jobInfo.IsParsable));
        }

        [Fact]
        public async Task JobThatTheParserRefuses_IsNotParsableAndGetsDefaults()
        {
            // Empty data gives the parser nothing to accept.
            var jobInfo = await Analyze("", JobLanguage.PCL);

            AssertDefaults(jobInfo);
            Assert.False(jobInfo.IsParsable);
        }

        /// <summary>A PDF of A4 pages; Ghostscript mends its cross-reference table, which this one lacks.</summary>
        private static string Pdf(int pages)
        {
            // Page objects are numbered from 3 because 1 is the catalog and 2 the page tree; for 2
            // pages this gives "3 0 R 4 0 R".
            var kids = string.Join(" ", Enumerable.Range(0, pages).Select(i => $"{3 + i} 0 R"));
            var pdf = new StringBuilder("%PDF-1.4\n1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj\n");
            pdf.Append($"2 0 obj << /Type /Pages /Kids [{kids}] /Count {pages} >> endobj\n");
            for (var i = 0; i < pages; i++)
            {
                pdf.Append($"{3 + i} 0 obj << /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] >> endobj\n");
            }
            return pdf.Append("trailer << /Root 1 0 R >>\n%%EOF\n").ToString();
        }
    }

    public class AnalysisSwitchedOffTests : AnalysisTestsBase
    {
        public AnalysisSwitchedOffTests() : base("NoRendering")
        {
        }

        [Fact]
        public async Task PclJob_GetsDefaultProperties()
        {
            // These two form-fed pages would be counted under Dpi150, but with NoRendering the job
            // keeps the defaults.
            AssertDefaults(await Analyze("\u001BEp1\fp2\f", JobLanguage.PCL));
        }
    }
}
