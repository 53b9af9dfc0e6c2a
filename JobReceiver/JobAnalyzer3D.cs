using System.Threading.Tasks;

namespace JobReceiver
{
    /// <summary>
    /// A 3D job is not rendered: it keeps the properties it came with, or gets the defaults.
    /// </summary>
    public class JobAnalyzer3D : IJobAnalyzer3D
    {
        public Task Analyze(JobInfo jobInfo, Task stopAnalysis)
        {
            jobInfo.Properties = jobInfo.Properties ?? PrintJobProperties.WithDefaults(jobInfo.JobLanguages);
            return Task.CompletedTask;
        }
    }
}
