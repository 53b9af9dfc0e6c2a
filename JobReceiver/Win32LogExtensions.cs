/*
 * Logging helpers that add the thread's last Win32 error code and its system message text, so they
 * must run right after the failing native call. The overload without a level logs at Debug.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using NLog;
using NLog.Targets;
using Logger = NLog.Logger;

namespace JobReceiver
{
    /// <summary>
    /// Based on https://stackoverflow.com/a/31255102/260750
    /// </summary>
    internal static class Win32LogExtensions
    {
        public static void LogLastWin32Error(this Logger logger, string details, LogLevel logLevel)
        {
            var lastError = Marshal.GetLastWin32Error();
            var logEventInfo = new LogEventInfo(logLevel, logger.Name, $"{details}, native error code [{lastError}], native error message [{new Win32Exception(lastError).Message}].");

            // Passing this type as the wrapper type makes NLog report the caller's call site
            // instead of these helpers.
            logger.Log(typeof(Win32LogExtensions), logEventInfo);
        }

        public static void LogLastWin32Error(this Logger logger, string details)
        {
            logger.LogLastWin32Error(details, LogLevel.Debug);
        }
    }
}
