/*
 * Checks the summary line that Common.Performance.LogInfo returns.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class PerformanceTests
    {
        [Fact]
        public void LogInfo_AnswersInItsDocumentedForm()
        {
            var info = Common.Performance.LogInfo();
            Assert.Matches(@"^CpuPercentage=\[(N/A|\d+\.\d\d)\], MemoryMB=\[(N/A|\d+\.\d\d)\], HeapMemoryMB=\[\d+\.\d\d\]$", info);
            // The first MemoryMB= match with a number is taken, so when process memory is N/A it
            // lands on HeapMemoryMB; invariant culture parses the dot.
            Assert.True(double.Parse(Regex.Match(info, @"MemoryMB=\[([\d.]+)\]").Groups[1].Value, CultureInfo.InvariantCulture) > 0, info);
        }
    }
}
