namespace Performance
{
    public interface IPerformance
    {
        /// <summary>
        /// The message followed by the process's CPU and memory figures.
        /// </summary>
        string PerformanceInfo(string message);
    }

    public class ProcessPerformance : IPerformance
    {
        public string PerformanceInfo(string message) => $"{message} {Common.Performance.LogInfo()}";
    }
}
