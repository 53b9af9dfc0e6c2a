using System;
using NLog;

namespace Common
{
    public static class LoggerExtensions
    {
        /// <summary>
        /// Logs the error and, when asked, the process's memory figures at that moment.
        /// </summary>
        public static void ErrorWithDump(this Logger logger, Exception exception, string message, bool dumpMemory)
        {
            logger.Error(exception, message);
            if (dumpMemory)
            {
                logger.Error($"Memory at the error: {Performance.LogInfo()}");
            }
        }

        /// <summary>
        /// Puts the product name in place of [ProductName].
        /// </summary>
        public static string ReplaceProductName(this string text, string productName)
        {
            return text.Replace("[ProductName]", productName);
        }
    }

    public static class HttpConstants
    {
        public const string GZip = "gzip";
        public const string ContentEncoding = "Content-Encoding";
    }
}
