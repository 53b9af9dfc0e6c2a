/*
 * Builds a log string with this process's CPU load, private memory and managed heap size. The
 * static constructor creates the two Process counters once. If that throws, it sets a flag so
 * LogInfo prints N/A for CPU and memory but still reads the heap.
 */
using System;
using System.Diagnostics;
using NLog;

namespace Common
{
    public static class Performance
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private const float conversionConstantMb = 0.00000095367431640625f; // 1/1024/1024

        private static readonly PerformanceCounter cpuCounter;
        private static readonly PerformanceCounter ramCounter;
        private static readonly bool counterFails;

        /// <summary>
        /// Processor time can reach 100 per core, so dividing by the core count gives a share of
        /// the whole machine; e.g. 200 on 4 cores is 50.
        /// </summary>
        public static float CpuWorkLoadPercentage => cpuCounter.NextValue() / Environment.ProcessorCount;
        
        public static float MemoryConsumptionMb => ramCounter.NextValue() * conversionConstantMb;

        /// <summary>
        /// Passing true forces a full collection before measuring, so each read can pause the
        /// process.
        /// </summary>
        public static float HeapMemoryConsumptionMb => GC.GetTotalMemory(true) * conversionConstantMb;

        static Performance()
        {
            try
            {
                // Mono names a process's counter instance by its process id, Windows by its name.
                var instance = Type.GetType("Mono.Runtime") != null ? Process.GetCurrentProcess().Id.ToString() : Process.GetCurrentProcess().ProcessName;
                cpuCounter = new PerformanceCounter("Process", "% Processor Time", instance);
                ramCounter = new PerformanceCounter("Process", "Private Bytes", instance);
            }
            catch (Exception e)
            {
                logger.Warn($"Could not get CPU and RAM counters from the system - {e.Message}");
                counterFails = true;
            }
        }

        public static string LogInfo()
        {
            try
            {
                return counterFails
                    ? $"CpuPercentage=[N/A], MemoryMB=[N/A], HeapMemoryMB=[{HeapMemoryConsumptionMb:0.00}]"
                    : $"CpuPercentage=[{CpuWorkLoadPercentage:0.00}], MemoryMB=[{MemoryConsumptionMb:0.00}], HeapMemoryMB=[{HeapMemoryConsumptionMb:0.00}]";
            }
            catch (Exception)
            {
                // Any exception from reading a counter or the heap gives this fixed text instead
                // of reaching the caller.
                return "Performance counters not available";
            }
        }
    }
}
