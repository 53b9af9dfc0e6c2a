/*
 * Fills a job's info with default properties: one paper format of zero size with no page groups.
 * It also marks the job not parsable and ignores the buffer, file path and stop task. Nothing is
 * awaited, so Analyze completes at once.
 */
using Contracts;
using Common;
using NLog.Fluent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JobReceiver
{
    class OtherAnalyzer : IJobAnalyzer
    {
        public async Task Analyze(JobProcessing jobProcessing, byte[] buffer, string tempPrintDataForParserFilepath, Task stopAnalysis)
        {
            SetDefaultJobInfo(jobProcessing.JobInfo);
        }

        private void SetDefaultJobInfo(JobInfo jobInfo)
        {
            var paperFormat = new PaperFormat(new PaperSize(0, 0), 0, new List<PageGroup>());
            jobInfo.Properties = new PrintJobProperties(jobInfo.JobLanguages, 0, 1, false, true, new List<PaperFormat>{paperFormat});

            jobInfo.IsParsable = false;
        }

    }
}
