using NLog;
using NLog.Targets;

namespace Logging
{
    /// <summary>
    /// Log lines carry the current activity id (Trace.CorrelationManager.ActivityId) through NLog's
    /// ${activityid}.
    /// </summary>
    public static class ActivityLogging
    {
        public const string ActivityIdLayout = "${longdate}|${activityid}|${level:uppercase=true}|${logger}|${message}${onexception:|${exception}}";

        /// <summary>
        /// A configuration from NLog.config is kept as it is; without one, log lines go to the
        /// standard error in ActivityIdLayout.
        /// </summary>
        public static void SetupActivityIdLayout()
        {
            if (LogManager.Configuration != null)
            {
                return;
            }

            LogManager.Setup().LoadConfiguration(builder =>
                builder.ForLogger().WriteTo(new ConsoleTarget("console") { Layout = ActivityIdLayout, StdErr = true }));
        }
    }
}
