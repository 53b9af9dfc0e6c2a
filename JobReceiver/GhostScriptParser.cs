/*
 * Renders a received print job to PNG images with an external GhostScript process, then turns each
 * image into a Page whose paper size comes from its pixel dimensions. Parse checks configuration
 * and the GhostScript install, starts the process, waits for it to exit and disposes it.
 * AnalyzeAllJobPages then reads the images back from the gsTemp folder under the job store. The
 * first image may be kept as the job preview and the rest are deleted. A failure anywhere yields
 * an empty result rather than an exception.
 */
using Configuration;
using Contracts;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace JobReceiver
{
    public partial class GhostScriptParser : IGhostScriptParser
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IReceiveConfiguration receiveConfiguration;
        private readonly IConfiguration previewConfiguration;
        private const double inchesToMillimetersFactor = 25.4;
        private const string gsTempFolder = "gsTemp";

        private readonly string jobStorePath;

        /// <summary>
        /// Looked up once for the type and shared by all instances; Installed gates Parse and
        /// PathToExecutable is the program started.
        /// </summary>
        private static readonly GhostscriptInfo gsVersionInfo = GhostScriptFinder.Find();

        public GhostScriptParser(
            IJobStoreConfiguration jobStoreConfiguration,
            IReceiveConfiguration receiveConfiguration,
            IConfiguration previewConfiguration)
        {
            this.receiveConfiguration = receiveConfiguration;
            this.previewConfiguration = previewConfiguration;
            // Resolved to an absolute path once, so a relative configured path is taken against
            // the process's current directory at construction time.
            jobStorePath = Path.GetFullPath(jobStoreConfiguration.Path);
        }

        public Dictionary<string, List<Page>> Parse(JobProcessing jobProcessing, string tempPrintDataForParserFilepath, BasicOptions finishingOptions)
        {
            // Both early exits return an empty dictionary instead of throwing, so the caller
            // carries on without page data.
            if (receiveConfiguration.JobAnalysisResolution == Resolution.NoRendering)
            {
                logger.Warn($"Cannot analyse job [{jobProcessing.JobInfo.Id}]. Rendering is disabled in configuration.");
                return new Dictionary<string, List<Page>>();
            }

            if(!gsVersionInfo.Installed)
            {
                logger.Warn($"GhostScript instalation was not found, cannot use it for parsing of job [{jobProcessing.JobInfo.Id}].");
                return new Dictionary<string, List<Page>>();
            }

            // With no finishing options both ends are null, which StartGhostScript turns into page
            // 1 through int.MaxValue, i.e. the whole document.
            var pageRange = jobProcessing.JobInfo.FinishingOptions?.PageRange ?? new PageRange(null, null);

            string originalInputFileName = Path.Combine(jobStorePath, $"{jobProcessing.JobInfo.Id}.job");

            try
            {
                var gsProcess = StartGhostScript(receiveConfiguration.JobAnalysisResolution.ToDpi(), originalInputFileName, tempPrintDataForParserFilepath, pageRange, finishingOptions);
                WaitForGhostScriptResult(gsProcess);
                CloseGhostScript(gsProcess);

                // Pages are read only after GhostScript exits with code 0; a non-zero code throws
                // and lands in the catch below.
                return AnalyzeAllJobPages(jobProcessing.JobInfo.Id);
            }
            catch (Exception ex)
            {
                // Start failures, exit codes, file reads and the preview move all end here, are
                // logged at Debug level and give an empty result.
                logger.Debug(ex, $"Job analysis by GhostScript failed, but processing of job [{jobProcessing.JobInfo.Id}] is still going on.");
                return new Dictionary<string, List<Page>>();
            }
        }

        private Process StartGhostScript(int dpi, string originalInputFileName, string tempPrintDataForParserFilepath, PageRange pageRange, BasicOptions finishingOptions)
        {
            string pathToCurrentDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
            // Output images go to jobStorePath/gsTemp/{job id}_N.png, the pattern
            // AnalyzeAllJobPages later searches for by job id.
            string tempOutputFileName = Path.Combine(jobStorePath, gsTempFolder, Path.GetFileNameWithoutExtension(originalInputFileName));
            // A temporary parser file, when given, is rendered instead of the stored job file, but
            // output names still follow the stored file's name.
            string inputFileName = tempPrintDataForParserFilepath ?? originalInputFileName;

            var startInfo = new ProcessStartInfo(gsVersionInfo.PathToExecutable)
            {
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,

                UseShellExecute = false,
                RedirectStandardInput = false,
                RedirectStandardOutput = true,

                WorkingDirectory = pathToCurrentDir,

                Arguments = string.Format(
                    "-dSAFER -dBATCH -dNOPAUSE -dNOPROMPT " +
                    "-r{0} " + //resolution
                    "-d.IgnoreNumCopies=true " +
                    "-dFirstPage={1} " + //first page
                    "-dLastPage={2} " + //last page
                    "-sDEVICE={3} " + //internal GS output color
                    "-dTextAlphaBits=4 -dGraphicsAlphaBits=4 " +
                    "-sOutputFile=\"{4}_%d.png\" " +
                    "-f \"{5}\"",
                    dpi,
                    pageRange.First ?? 1,
                    pageRange.Last ?? int.MaxValue,
                    finishingOptions.IsBW ? "pnggray" : "png16m",
                    tempOutputFileName,
                    inputFileName
                )
            };

            var gsProcess = new Process() { StartInfo = startInfo };

            Directory.CreateDirectory(Path.Combine(jobStorePath, gsTempFolder));

            logger.Debug($"Starting GhostScript [{gsVersionInfo.PathToExecutable}] DPI=[{dpi}].");
            if (gsProcess.Start() == false)
            {
                throw new ApplicationException($"Failed to start GhostScript [{gsVersionInfo.PathToExecutable}].");
            }
            // No handler is attached here, so output lines are read and dropped; draining them
            // keeps the redirected stdout pipe from filling and stalling GhostScript before it
            // exits.
            gsProcess.BeginOutputReadLine();

            return gsProcess;
        }

        private Dictionary<string, List<Page>> AnalyzeAllJobPages(Guid id)
        {
            Dictionary<string, List<Page>> pageGroups = new Dictionary<string, List<Page>>();

            string[] pngFiles = Directory.GetFiles(Path.Combine(jobStorePath, gsTempFolder), id + "*.png");
            // Sorted by the numeric suffix rather than by name, so id_10 comes after id_2, where
            // plain string order would put it first.
            Array.Sort(pngFiles, (left, right) => GetRenderedPageNumber(left).CompareTo(GetRenderedPageNumber(right)));

            for (int i = 0; i < pngFiles.Length; i++)
            {
                Size pngSize = GetPageSize(pngFiles[i]);

                // Only the first page is kept, and only when analysis and preview use the same
                // resolution; every other image is removed once its size is read.
                if (i == 0
                    && receiveConfiguration.JobAnalysisResolution != Resolution.NoRendering
                    && receiveConfiguration.JobAnalysisResolution == previewConfiguration.PreviewResolution)
                {
                    MoveFileAndRenameAsPreview(pngFiles[i]);
                }
                else
                {
                    File.Delete(pngFiles[i]);
                }

                // Only the paper size is measured; every page is a one-sheet, non-duplex,
                // non-empty color page with zero coverage, numbered from 1 in sorted file order.
                var page = new Page(
                    pageNumber: i + 1,
                    sheetNumber: 1,
                    paperWidth: ToMillimeters(pngSize.Width),
                    paperHeight: ToMillimeters(pngSize.Height),
                    isDuplex: false,
                    isEmpty: false,
                    color: PageColor.Color,
                    colorCoverage: new ColorCoverage(0, 0, 0, 0, 0, 0));

                AddPage(pageGroups, page);
            }

            return pageGroups;
        }

        private static int GetRenderedPageNumber(string pngFile)
        {
            string name = Path.GetFileNameWithoutExtension(pngFile);
            int pageNumber;
            // For "id_12" the text after the last underscore is "12", giving 12; a suffix that
            // fails to parse leaves 0, which sorts that file first.
            int.TryParse(name.Substring(name.LastIndexOf('_') + 1), out pageNumber);
            return pageNumber;
        }

        private int ToMillimeters(int pixelCount)
        {
            // Pixels divided by DPI give inches, and times 25.4 give millimeters, rounded: at 150
            // DPI, 1240 pixels give 8.27 inches, 209.97 mm, stored as 210.
            return (int)Math.Round(pixelCount / (double)receiveConfiguration.JobAnalysisResolution.ToDpi() * inchesToMillimetersFactor);
        }

        private void MoveFileAndRenameAsPreview(string filePath)
        {
            // Drops the page suffix, so "id_1" becomes "id.png" in the job store folder; File.Move
            // throws if that file exists, which Parse turns into an empty result.
            string fileName = Path.GetFileNameWithoutExtension(filePath).Split('_')[0] + ".png";
            string fileDestPath = Path.Combine(jobStorePath, fileName);

            File.Move(filePath, fileDestPath);
        }

        private Size GetPageSize(string pngName)
        {
            using (FileStream fs = File.OpenRead(pngName))
            {
                // A PNG file begins with an 8-byte signature and the IHDR chunk, whose width and
                // height are big-endian 4-byte values at offsets 16 and 20. Reversing the first 24
                // bytes puts height at index 0 and width at index 4, in little-endian byte order
                // for BitConverter.
                byte[] intBuffer = new byte[24];
                fs.Read(intBuffer, 0, 24);
                Array.Reverse(intBuffer);

                return new Size(
                    BitConverter.ToInt32(intBuffer, 4),
                    BitConverter.ToInt32(intBuffer, 0)
                );
            }
        }

        private void WaitForGhostScriptResult(Process gsProcess)
        {
            logger.Debug("Waiting for Ghost Script to exit.");
            // Waits with no time limit; ExitCode can only be read after the process has exited.
            gsProcess.WaitForExit();

            // Ghostscript exits with a code other than 0 when it fails.
            if (gsProcess.ExitCode != 0)
            {
                throw new ApplicationException($"Failed to analyze job. Parser did not finish correctly. Exit code: [{gsProcess.ExitCode}].");
            }
        }

        private void CloseGhostScript(Process gsProcess)
        {
            gsProcess?.Dispose();
            gsProcess = null;
        }
    }
}
