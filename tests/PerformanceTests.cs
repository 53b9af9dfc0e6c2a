using Common;
using Xunit;

namespace Tests
{
    public class PerformanceTests
    {
        [Fact]
        public void LogInfo_AnswersInItsDocumentedForm()
        {
            Assert.Matches(@"^CpuPercentage=\[(N/A|\d+\.\d\d)\], MemoryMB=\[(N/A|\d+\.\d\d)\], HeapMemoryMB=\[\d+\.\d\d\]$",
                Common.Performance.LogInfo());
        }
    }
}
