/*
 * Fills in a job's printing properties from three sources: finishing options and driver parsed
 * from the header bytes, page sizes rendered by the GhostScript parser, and color results from a
 * separate parser process. Header parsing runs on the buffer before reception finishes. The rest
 * waits for the Receiving task and runs only if reception did not fail. UpdateJobInfo then merges
 * parsed values with options already set on the job and writes JobInfo.Properties, which makes
 * later calls return early.
 */
using Contracts;
using NLog;
using Performance;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace JobReceiver
{
    class PostScriptPdfAnalyzer : IJobAnalyzer
    {
        private readonly IFinishingOptionParser finishingOptionParser;
        private readonly IDriverParser driverParser;
        private readonly IGhostScriptParser ghostScriptParser;
        private readonly IPerformance performance;
        private readonly IParserProcessRunner parserProcessRunner;

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public PostScriptPdfAnalyzer(
            IFinishingOptionParser finishingOptionParser,
            IDriverParser driverParser,
            IGhostScriptParser ghostScriptParser,
            IPerformance performance,
            IParserProcessRunner parserProcessRunner)
        {
            this.finishingOptionParser = finishingOptionParser;
            this.driverParser = driverParser;
            this.performance = performance;
            this.parserProcessRunner = parserProcessRunner;
            this.ghostScriptParser = ghostScriptParser;
        }

        public async Task Analyze(JobProcessing jobProcessing, byte[] buffer, string tempPrintDataForParserFilepath, Task stopAnalysis)
        {
            // Properties is set only at the end of UpdateJobInfo, so a non-null value means an
            // earlier call finished, and analysis is skipped.
            if (jobProcessing.JobInfo.Properties != null)
            {
                logger.Debug(string.Format("Job has already been analyzed [{0}].", jobProcessing.JobInfo.Id));
                return;
            }

            if (logger.IsTraceEnabled)
            {
                logger.Trace(() => performance.PerformanceInfo($"Starting header analysis, jobId=[{jobProcessing.JobInfo.Id}]."));
            }
            else
            {
                logger.Debug(() => $"Starting header analysis, jobId=[{jobProcessing.JobInfo.Id}].");
            }

            BasicOptions finishingOptions = finishingOptionParser.Parse(buffer, jobProcessing.JobInfo.JobLanguages);
            Driver driver = driverParser.Parse(buffer, jobProcessing.JobInfo.JobLanguages);

            logger.Trace(() => performance.PerformanceInfo($"Waiting for job to be saved. Analysis will follow. jobId=[{jobProcessing.JobInfo.Id}]."));
            // Header parsing above needs only the in-memory buffer; GhostScript and the parser
            // process read files, so they must wait until reception finishes.
            await jobProcessing.Receiving.ConfigureAwait(false);

            if (jobProcessing.Failed)
            {
                // Thrown instead of analyzing an incomplete file, so the job is left without
                // properties.
                throw new ReceivingException(
                "TrayNotification_IncomingJobRejected_GeneralError_Message",
                $"Job analysis stopped due to failure in job reception. Job [{jobProcessing.JobInfo.Id}] is incomplete and will be discarded.",
                null);
            }

            logger.Trace(() => performance.PerformanceInfo($"Starting GhostscriptParser for color analysis and preview generation. jobId=[{jobProcessing.JobInfo.Id}]."));
            // Runs synchronously and returns an empty dictionary on any failure, so a failed
            // render leaves page count 0 and no paper formats.
            var pages = ghostScriptParser.Parse(jobProcessing, tempPrintDataForParserFilepath, finishingOptions);

            logger.Trace(() => performance.PerformanceInfo($"Starting ParserProcess for color analysis. jobId=[{jobProcessing.JobInfo.Id}]."));
            bool forceBwInPjl = jobProcessing.JobInfo.FinishingOptions?.ForceBw ?? false;
            // stopAnalysis is passed on so the parser process can be cut short; its pages feed
            // only the color decision in UpdateJobInfo.
            ParserProcessResult parserResult = await parserProcessRunner.RunAsync(jobProcessing, tempPrintDataForParserFilepath, stopAnalysis, jobProcessing.JobInfo.JobLanguages, forceBwInPjl).ConfigureAwait(false);
            UpdateJobInfo(pages, jobProcessing.JobInfo, finishingOptions, driver, parserResult);

            // The completion message is logged only when the parser process returned pages;
            // UpdateJobInfo has already run either way.
            if (parserResult.Pages.Count > 0)
            {
                logger.Debug(() => performance.PerformanceInfo($"Job analysis complete, jobId=[{jobProcessing.JobInfo.Id}], jobStatus=[analyzed]."));
            }
        }


        private void UpdateJobInfo(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Page>> pages, JobInfo jobInfo, BasicOptions parsedFinishingOptions, Driver driver, ParserProcessResult parserResult)
        {
            var isDuplex = parsedFinishingOptions.IsDuplex;
            int copiesCount = parsedFinishingOptions.Copies;
            // The page count comes from the GhostScript pages, not from the parser process result.
            int pageCount = CalculatePageCount(pages);
            bool hasColorPages = false;
            bool processIsBw = false;
            bool isBWMarker = parsedFinishingOptions.IsBW;

            if (parserResult.Success && parserResult.Pages.Count > 0)
            {
                // The parser process decides color only when it succeeded, returned pages, and its
                // first page has ColorSet; otherwise the header's IsBW flag is used. For example,
                // ColorSet with no page marked Color gives black-and-white.
                processIsBw = parserResult.Pages[0].Value.Count > 0 && parserResult.Pages[0].Value[0].ColorSet;
                foreach (var pageGroups in parserResult.Pages)
                {
                    foreach (var page in pageGroups.Value)
                    {
                        hasColorPages |= (page.Color == PageColor.Color);
                    }
                }
            }

            isBWMarker = processIsBw ? !hasColorPages : parsedFinishingOptions.IsBW;

            if (jobInfo.FinishingOptions != null)
            {
                // Options set on the job override parsed ones; a one-sided setting cancels a parsed
                // duplex, and an unset one keeps it.
                copiesCount = jobInfo.FinishingOptions.CopiesCount ?? copiesCount;
                isDuplex = jobInfo.FinishingOptions.Side.IsDuplex() ||
                                (isDuplex && jobInfo.FinishingOptions.Side != SideFinishingOption.Simplex);
                // ForceBw on the job can only turn color off, never on.
                isBWMarker = isBWMarker || jobInfo.FinishingOptions.ForceBw;
            }

            var paperFormats = new System.Collections.Generic.List<PaperFormat>();
            foreach (var pageGroup in pages.Values)
            {
                double sheetCount = 0;
                foreach (var page in pageGroup)
                {
                    isDuplex |= page.IsDuplex;
                    // Duplex pages count as half a sheet: three duplex pages and one single-sided
                    // page give 2.5, rounded up to 3 sheets.
                    sheetCount += page.IsDuplex ? 0.5 : 1;
                }

                // Assumes every group holds at least one page; the first page's size stands for
                // the whole group.
                var formatSize = new PaperSize(pageGroup[0].PaperWidth, pageGroup[0].PaperHeight);
                // Only the last format is compared, so groups sized A4, Letter, A4 in that order
                // give three formats, not two.
                if (IsSameSizeAsLastPaperFormat(paperFormats, formatSize))
                {
                    // Every group gets the same job-wide color, and isDuplex is the job-wide value
                    // accumulated so far.
                    AddGroupToLastPaperFormat(paperFormats, isBWMarker, pageGroup, isDuplex);
                }
                else
                {
                    paperFormats.Add(
                        new PaperFormat(
                            formatSize,
                            (int)Math.Ceiling(sheetCount),
                            new System.Collections.Generic.List<PageGroup>()
                            {
                                    new PageGroup(
                                        isBWMarker ? PageColor.BlackAndWhite : PageColor.Color,
                                        pageGroup.Count,
                                        new ColorCoverage(0, 0, 0, 0, 0, 0))
                            }
                        )
                    );
                }
            }

            jobInfo.Driver = driver;
            // For PCL jobs without options of their own, the parsed header options are stored on
            // the job, with folding fixed to none.
            if (driver == Driver.PCL && jobInfo.FinishingOptions == null)
            {
                jobInfo.FinishingOptions = new FinishingOptions(
                    parsedFinishingOptions.IsBW,
                    parsedFinishingOptions.Side,
                    null,
                    parsedFinishingOptions.Copies,
                    null,
                    parsedFinishingOptions.Stapling,
                    parsedFinishingOptions.Punching,
                    Folding.NoFolding,
                    parsedFinishingOptions.Binding,
                    null
                    );
            }

            // The color flag stored here is the opposite of the black-and-white marker.
            jobInfo.Properties = new PrintJobProperties(
                jobInfo.JobLanguages,
                pageCount,
                copiesCount,
                isDuplex,
                !isBWMarker,
                paperFormats);
        }

        private int CalculatePageCount(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Page>> pageGroups)
        {
            // An empty dictionary yields 0.
            int pageCount = 0;
            foreach (var pageGroup in pageGroups.Values)
            {
                pageCount += pageGroup.Count;

            }

            return pageCount;
        }

        private static bool IsSameSizeAsLastPaperFormat(System.Collections.Generic.List<PaperFormat> paperFormats, PaperSize paperSize)
        {
            return paperFormats.Any() &&
                paperFormats.Last().Size.Height == paperSize.Height &&
                paperFormats.Last().Size.Width == paperSize.Width;
        }

        private static void AddGroupToLastPaperFormat(System.Collections.Generic.List<PaperFormat> paperFormats, bool isBw, System.Collections.Generic.List<Page> pagesPerFormat, bool isDuplex)
        {
            var lastPaperFormat = paperFormats.Last();
            lastPaperFormat.PageGroups.Add(
                    new PageGroup(
                        isBw ? PageColor.BlackAndWhite : PageColor.Color,
                        pagesPerFormat.Count,
                        new ColorCoverage(0, 0, 0, 0, 0, 0)));

            // A merged format's sheet count is recomputed from the page total of all its groups,
            // ignoring per-group half sheets: 5 pages give 3 sheets when duplex and 5 when not.
            int sheetsCount = lastPaperFormat.PageGroups.Sum(p => p.Count);

            lastPaperFormat.SheetCount = isDuplex ? (int)Math.Ceiling(sheetsCount / 2.0) : sheetsCount;
        }
    }
}
