/*
 * Runs HcpRenderProcess.exe under mono against a temporary folder that holds one seven-byte job
 * file. The tests check its exit code and the <id>.out file it writes there. Run returns the exit
 * code, and Arguments builds the ten-argument command line that the tests vary by job id and
 * vendor.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class HcpRenderProcessTests : IDisposable
    {
        private readonly string store = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly Guid jobId = Guid.NewGuid();
        private readonly byte[] job = { 0x25, 0x21, 0x50, 0x53, 0x00, 0xff, 0x0a };

        public HcpRenderProcessTests()
        {
            Directory.CreateDirectory(store);
            File.WriteAllBytes(Path.Combine(store, jobId + ".job"), job);
        }

        public void Dispose() => Directory.Delete(store, true);

        private string Output => Path.Combine(store, jobId + ".out");

        private int Run(params string[] args)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HcpRenderProcess.exe");
            var start = new ProcessStartInfo("mono", $"\"{exe}\" {string.Join(" ", args)}")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (var process = Process.Start(start))
            {
                // Standard output is drained asynchronously while standard error is read to the
                // end, so neither redirected pipe can fill and stall the process before
                // WaitForExit.
                process.StandardOutput.ReadToEndAsync();
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// The job id, the store folder twice, the vendor, then fixed rendering options.
        /// </summary>
        private string[] Arguments(string id, string vendor = "VENDOR_HP") =>
            new[] { id, store, store, vendor, "OUTPUT_TYPE_PDF", "true", "DUPLEX_TYPE_LONG", "2", "Left2", "UpperLeft" };

        [Fact]
        public void TenArguments_RenderTheStoredJob()
        {
            Assert.Equal(0, Run(Arguments(jobId.ToString())));
            // With these options the output is byte for byte the stored job.
            Assert.Equal(job, File.ReadAllBytes(Output));
        }

        [Fact]
        public void FifteenArguments_RenderWithWatermark()
        {
            var args = Arguments(jobId.ToString());
            Assert.Equal(0, Run(args[0], args[1], args[2], args[3], args[4], args[5], args[6], args[7], args[8], args[9],
                "Draft", "Red", "Large", "Center", "45"));
            Assert.True(File.Exists(Output));
        }

        [Fact]
        public void BadCommandLinesAndMissingJobs_ExitWithError()
        {
            // Too few arguments, an unknown vendor and a job id with no file each end with exit
            // code 255, and none of them leaves an .out file.
            Assert.Equal(255, Run(jobId.ToString(), store, store));
            Assert.Equal(255, Run(Arguments(jobId.ToString(), "VENDOR_NOBODY")));
            Assert.Equal(255, Run(Arguments(Guid.NewGuid().ToString())));
            Assert.Empty(Directory.GetFiles(store, "*.out"));
        }
    }
}
