/*
 * Analyzes a 2D print job and fills in its JobInfo properties. Jobs that already have properties
 * are skipped; a configured resolution of 0 or an unparsable result gives default properties.
 * Otherwise, after a successful parser run, the driver is parsed from the initial buffer and
 * UpdateJobInfo folds the parser's page groups into paper formats, copies, duplex and color flags.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Configuration;
using Contracts;

namespace JobReceiver
{
    class PclXpsAnalyzer: IJobAnalyzer
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IReceiveConfiguration receiveConfiguration;
        private readonly IDriverParser driverParser;
        private readonly IParserProcessRunner parserProcessRunner;

        public PclXpsAnalyzer(IReceiveConfiguration receiveConfiguration, IDriverParser driverParser, IParserProcessRunner parserProcessRunner)
        {
            this.receiveConfiguration = receiveConfiguration;
            this.driverParser = driverParser;
            this.parserProcessRunner = parserProcessRunner;
        }

        #region IJobAnalyzer implementation
        public async Task Analyze(JobProcessing jobProcessing, byte[] buffer, string tempPrintDataForParserFilepath, Task stopAnalysis)
        {
            // Non-null Properties mark a job that has already been analyzed, so a repeated call
            // does nothing.
            if (jobProcessing.JobInfo.Properties != null)
            {
                logger.Debug($"Job has already been analyzed [{jobProcessing.JobInfo.Id}].");
                return;
            }

            // A resolution of 0 turns off rendering, and the job gets default properties.
            if (receiveConfiguration.JobAnalysisResolution == 0)
            {
                logger.Warn($"Cannot analyse job [{jobProcessing.JobInfo.Id}]. Rendering is disabled in configuration.");
                CreateDefaultJobProperties(jobProcessing.JobInfo);
                return;
            }

            logger.Debug($"Starting job analysis, jobId=[{jobProcessing.JobInfo.Id}].");

            var languages = jobProcessing.JobInfo.JobLanguages;
            // Missing finishing options count as no forced black-and-white.
            var forceBw = jobProcessing.JobInfo.FinishingOptions?.ForceBw == true;

            var processResult = await parserProcessRunner
                .RunAsync(jobProcessing, tempPrintDataForParserFilepath, stopAnalysis, languages, forceBw)
                .ConfigureAwait(false);

            // An unsuccessful run that is not marked unparsable leaves Properties unset.
            if (!processResult.Success)
            {
                if (processResult.Unparsable)
                {
                    CreateDefaultJobProperties(jobProcessing.JobInfo);
                    jobProcessing.JobInfo.IsParsable = false;
                }
                return;
            }

            // The driver is parsed only after a successful run, from the buffer collected at the
            // start of the stream.
            Driver driver = driverParser.Parse(buffer, jobProcessing.JobInfo.JobLanguages);
            UpdateJobInfo(jobProcessing.JobInfo, driver, processResult);
            logger.Debug($"Job analysis complete, jobId=[{jobProcessing.JobInfo.Id}], jobStatus=[analyzed].");
        }
        #endregion

        /// <summary>
        /// Walks the parser's page lists one group at a time; each list must have at least one
        /// page, since its first page supplies the group's color and paper size.
        /// </summary>
        private void UpdateJobInfo(JobInfo jobInfo, Driver driver, ParserProcessResult result)
        {
            bool isDuplex = false;
            int copies = 1;
            bool isColor = false;
            bool colorSet = false;
            List<PaperFormat> paperFormats = new List<PaperFormat>();

            foreach (KeyValuePair<string, List<Page>> paperFormat in result.Pages)
            {
                ColorCoverage colorCoverage = new ColorCoverage();
                // Reassigned for each group, so after the loop it holds the last group's value,
                // which hasGrayscale uses.
                colorSet = paperFormat.Value[0].ColorSet;
                double numberOfSheets = 0;

                foreach (Page page in paperFormat.Value)
                {
                    isDuplex |= page.IsDuplex;
                    isColor |= page.Color == PageColor.Color;
                    // A duplex page counts as half a sheet, e.g. 3 duplex pages and 1 simplex page
                    // give 2.5 sheets.
                    numberOfSheets += page.IsDuplex ? 0.5 : 1;
                    colorCoverage += page.Coverage;
                    // Copies is the maximum over all pages of all groups, starting from 1.
                    copies = Math.Max(copies, page.Copies);
                }

                // Average coverage per page: the sum of all page coverages divided by the page
                // count.
                colorCoverage = colorCoverage / paperFormat.Value.Count;
                PageColor pageColor = paperFormat.Value[0].Color;

                if (!colorSet)
                {
                    // No color detected: make sure we don't overwrite ForceBw setting
                    colorCoverage = null;
                    // Without color information the group is marked Color unless black-and-white
                    // is forced.
                    pageColor = jobInfo.FinishingOptions?.ForceBw == true ? PageColor.BlackAndWhite : PageColor.Color;
                }

                PaperSize paperSize = new PaperSize(paperFormat.Value[0].PaperWidth, paperFormat.Value[0].PaperHeight);

                // Consecutive groups with the same size are merged into one PaperFormat. This
                // group's own sheets are then added to its sheet count.
                if (IsSameSizeAsLastPaperFormat(paperFormats, paperSize))
                {
                    AddGroupToLastPaperFormat(paperFormats, pageColor, paperFormat.Value, colorCoverage, numberOfSheets);
                }
                else
                {
                    // A new format starts with the group's sheets rounded up, e.g. 2.5 becomes 3,
                    // and a single page group.
                    paperFormats.Add(new PaperFormat(
                        paperSize,
                        (int)Math.Ceiling(numberOfSheets),
                        new List<PageGroup>
                        {
                            new PageGroup(
                                pageColor,
                                paperFormat.Value.Count,
                                colorCoverage
                            )
                        }
                    ));
                }
            }

            // True when the last group had no color information or when any page was color.
            bool hasGrayscale = !colorSet || isColor;

            if (result.ForceBwInPjl)
            {
                // A black-and-white flag found in PJL replaces the whole FinishingOptions with a
                // new forced black-and-white object.
                jobInfo.FinishingOptions = new FinishingOptions(forceBw: true);
            }

            // The page count comes from the parser result, not from counting pages in the groups.
            jobInfo.Properties = new PrintJobProperties(jobInfo.JobLanguages, result.PageCount, copies, isDuplex, hasGrayscale, paperFormats);
            jobInfo.Driver = driver;
        }

        private static bool IsSameSizeAsLastPaperFormat(List<PaperFormat> paperFormats, PaperSize paperSize)
        {
            // Compares only with the format added last, so equal sizes that are not consecutive
            // stay separate formats.
            return paperFormats.Any()
                && paperFormats.Last().Size.Height == paperSize.Height
                && paperFormats.Last().Size.Width == paperSize.Width;
        }

        private static void AddGroupToLastPaperFormat(List<PaperFormat> paperFormats, PageColor color, List<Page> pagesPerFormat, ColorCoverage sumCoverage, double numberOfSheets)
        {
            // Each group's sheets are rounded up on their own, so two merged groups of 2.5 sheets
            // give 3 + 3 = 6.
            PaperFormat lastPaperFormat = paperFormats.Last();
            lastPaperFormat.PageGroups.Add(new PageGroup(color, pagesPerFormat.Count, sumCoverage));
            // For example, 5 duplex pages add ceil(2.5) = 3 sheets, and 5 simplex pages add 5
            // sheets.
            lastPaperFormat.SheetCount += (int)Math.Ceiling(numberOfSheets);
        }

        private void CreateDefaultJobProperties(JobInfo jobInfo)
        {
            // Defaults depend only on the detected job languages.
            jobInfo.Properties = PrintJobProperties.WithDefaults(jobInfo.JobLanguages);
        }
    }
}
