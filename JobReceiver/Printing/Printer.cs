/*
 * Loads the job's stored JobInfo, or a bare one holding only its id, has the external renderer
 * write the job into a fresh temporary folder, then streams the file it wrote to the printer over
 * LPD. Render must report success before the output file is opened, and the finally block removes
 * the folder on every path. Reachability errors become PrinterNotAvailable and any other exception
 * becomes Failure, so no exception reaches the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Configuration;
using Contracts;
using HcprenderWrapper;
using JobStores;
using NLog;

namespace JobReceiver.Printing
{
    /// <summary>
    /// Prints a stored job: HcpRenderProcess.exe renders it for the printer, then it goes to the
    /// printer's LPD queue. A printer that cannot be reached answers PrinterNotAvailable. Its own
    /// namespace keeps its name apart from Contracts.Printer.
    /// </summary>
    public class Printer : IPrinter
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IJobStore jobStore;
        private readonly IJobStoreConfiguration jobStoreConfiguration;

        public Printer(IJobStore jobStore, IJobStoreConfiguration jobStoreConfiguration)
        {
            this.jobStore = jobStore;
            this.jobStoreConfiguration = jobStoreConfiguration;
        }

        public async Task<PrintResult> Print(PrintRequest printRequest, bool remoteRequest)
        {
            logger.Info($"Printing {printRequest}{(remoteRequest ? " for another spooler" : "")}.");
            // Without a stored JobInfo, Render sees no finishing options or properties and falls
            // back to simplex and one copy.
            var jobInfo = jobStore.Contains<JobInfo>(printRequest.JobId)
                ? await jobStore.Load<JobInfo>(printRequest.JobId).ConfigureAwait(false)
                : new JobInfo { Id = printRequest.JobId };
            // A new GUID per call keeps concurrent prints of the same job from sharing a folder.
            var outputPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            try
            {
                Directory.CreateDirectory(outputPath);
                // A non-zero renderer exit code ends the job as Failure before any output is
                // opened.
                if (!await Render(jobInfo, printRequest.Printer, outputPath).ConfigureAwait(false))
                {
                    return new PrintResult { ResultCode = ResultCode.Failure };
                }

                // The renderer is expected to leave <jobId>.out here; if it is missing, the open
                // throws and the job ends as Failure.
                using (var output = File.OpenRead(Path.Combine(outputPath, printRequest.JobId + ".out")))
                {
                    // The user name falls back from the request to the name stored at receipt,
                    // then to empty; the title falls back to the job id.
                    await new LprSender.LprSender(printRequest.Printer.HostName, printRequest.Printer.Port)
                        .Send(printRequest.UserName ?? jobInfo.ReceivedUserName ?? "", printRequest.Printer.Queue ?? "", printRequest.JobId + ".out",
                            jobInfo.Title ?? printRequest.JobId.ToString(), output).ConfigureAwait(false);
                }
                return new PrintResult { ResultCode = ResultCode.Success };
            }
            catch (Exception ex) when (ex is SocketException || ex is OperationCanceledException)
            {
                logger.Warn(ex, $"Printer [{printRequest.Printer.HostName}:{printRequest.Printer.Port}] cannot be reached.");
                return new PrintResult { ResultCode = ResultCode.PrinterNotAvailable };
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Printing {printRequest} failed.");
                return new PrintResult { ResultCode = ResultCode.Failure };
            }
            finally
            {
                Directory.Delete(outputPath, true);
            }
        }

        private async Task<bool> Render(JobInfo jobInfo, Contracts.Printer printer, string outputPath)
        {
            var options = jobInfo.FinishingOptions;
            // An explicit finishing side wins; otherwise IsDuplex true means long-edge duplex, and
            // false or missing properties mean simplex.
            var side = options?.Side ?? (jobInfo.Properties?.IsDuplex == true ? SideFinishingOption.DuplexLongEdge : SideFinishingOption.Simplex);
            // An underscore goes between each lowercase and uppercase letter, so a vendor FooBar
            // becomes VENDOR_FOO_BAR; a name the wrapper's enum lacks is sent as VENDOR_OTHER.
            var vendor = "VENDOR_" + Regex.Replace(printer.Vendor.ToString(), "(?<=[a-z])(?=[A-Z])", "_").ToUpperInvariant();
            // The arguments are positional and space-separated; booleans print as True or False,
            // and copies come from the finishing options, then the properties, then 1.
            var arguments = string.Join(" ", jobInfo.Id, Quote(Path.GetFullPath(jobStoreConfiguration.Path)), Quote(outputPath),
                Enum.IsDefined(typeof(HcprenderWrapper.PrinterVendor), vendor) ? vendor : HcprenderWrapper.PrinterVendor.VENDOR_OTHER.ToString(),
                OutputType.OUTPUT_TYPE_PCL6, options?.ForceBw == true,
                side == SideFinishingOption.DuplexShortEdge ? DuplexType.DUPLEX_TYPE_SHORT : side.IsDuplex() ? DuplexType.DUPLEX_TYPE_LONG : DuplexType.DUPLEX_TYPE_NONE,
                options?.CopiesCount ?? jobInfo.Properties?.Copies ?? 1, HcprenderWrapper.SafeQCloudPunching.Ignore, HcprenderWrapper.SafeQCloudStapling.Ignore);

            var render = new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "", "HcpRenderProcess.exe"), arguments)
            {
                CreateNoWindow = true,
                UseShellExecute = false
            };
            using (var process = Process.Start(render))
            {
                // WaitForExit blocks, so it runs on a pool thread; exit code 0 is the only
                // success.
                await Task.Run(() => process.WaitForExit()).ConfigureAwait(false);
                logger.Debug($"HcpRenderProcess ended with [{process.ExitCode}] for job [{jobInfo.Id}].");
                return process.ExitCode == 0;
            }
        }

        /// <summary>
        /// Quotes keep a path that contains spaces as one argument.
        /// </summary>
        private static string Quote(string path) => $"\"{path}\"";
    }
}
