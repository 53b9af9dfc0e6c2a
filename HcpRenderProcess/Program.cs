/*
 * Runs one render from command-line arguments: it sets up activity-id logging, requires at least
 * one argument, fixes the thread culture, hooks unhandled exceptions, parses options, renders
 * inside a disposed wrapper and returns 0 on success or -1 otherwise.
 */
using System;
using System.Globalization;
using System.Threading;
using HcprenderWrapper;
using Logging;
using NLog;

namespace HcpRenderProcess
{
    class Program
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private const int ExitSuccess = 0;
        private const int ExitError = -1;

        static int Main(string[] args)
        {
            ActivityLogging.SetupActivityIdLayout();

            // With no arguments the process returns -1 before the culture or exception handler is
            // set.
            if (args.Length < 1)
            {
                logger.Error("HcpRenderProcess didn't start - incorrect number of arguments.");
                return ExitError;
            }

            logger.Info("HcpRenderProcess started with arguments [" + string.Join(", ", args) + "].");

            // Culture-sensitive formatting and parsing on this thread, including in Options.Parse,
            // follows English conventions from here on.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en");
            // Registered before parsing, so exceptions from Options.Parse or rendering reach the
            // handler.
            AppDomain.CurrentDomain.UnhandledException += UnhandledException;

            Options options = Options.Parse(args);

            int exitCode;
            // The using block disposes the renderer even if Render throws.
            using (Hcprender renderer = new Hcprender())
            {
                exitCode = renderer.Render(options) ? ExitSuccess : ExitError;
            }

            logger.Info(string.Format("HcpRenderProcess finished with exit code [{0}].", exitCode));

            return exitCode;
        }

        private static void UnhandledException(object sender, UnhandledExceptionEventArgs exceptionEvent)
        {
            GC.Collect();

            Exception exception = exceptionEvent.ExceptionObject as Exception;

            try
            {
                Console.Error.WriteLine(exception.Message);
                logger.Error(exception, "Unhandled exception.");
                // Ends the process with -1, the same code Main returns on failure.
                Environment.Exit(ExitError);
            }
            catch
            {
            }
        }
    }
}
