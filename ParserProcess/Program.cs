/*
 * Runs the native parser out of process. It checks the four arguments and sets the activity id for
 * logging. Then, in one native session, it sets the three parameters, feeds standard input through
 * in fixed chunks, flushes and prints each page's properties. A negative parser return code
 * becomes the exit code. A failed argument check, a zero handle without a negative code, or any
 * exception gives -1.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Logging;
using NLog;
using Parser;

namespace ParserProcess
{
    /// <summary>
    /// ParserProcess.exe &lt;activityId&gt; &lt;dpi&gt; &lt;isPostScriptOrPdf&gt; &lt;grayscale&gt;: feeds the job's bytes from
    /// standard input to the native parser and writes one PageProperties line per page to standard
    /// output. Exits 0, or a negative code on failure.
    /// </summary>
    class Program
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private const int ExitSuccess = 0;
        private const int ExitError = -1;
        /// <summary>
        /// Standard input is read 64 KiB at a time.
        /// </summary>
        private const int bufferSize = 65536;

        static int Main(string[] args)
        {
            ActivityLogging.SetupActivityIdLayout();
            // Exactly four arguments are needed, the first a GUID; anything else exits -1 before
            // the parser is touched.
            if (args.Length != 4 || !Guid.TryParse(args[0], out var activityId))
            {
                logger.Error("ParserProcess didn't start - expected <activityId> <dpi> <isPostScriptOrPdf> <grayscale>.");
                return ExitError;
            }

            // The page lines are read back with the invariant culture.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            using (new ActivityScope(activityId))
            {
                try
                {
                    return Parse(args[1], args[2], args[3]);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Parsing failed.");
                    return ExitError;
                }
            }
        }

        private static int Parse(string dpi, string isPostScriptOrPdf, string grayscale)
        {
            // A zero handle or a negative code both mean failure; a negative code is passed on as
            // the exit code, otherwise -1 is returned.
            var handle = ParserApi.ParserInit(ParserApi.FontPath, null, out var returnCode);
            if (handle == IntPtr.Zero || returnCode < 0)
            {
                logger.Error($"Parser could not be initialized [{returnCode}].");
                return returnCode < 0 ? (int)returnCode : ExitError;
            }

            try
            {
                // The three values go to the parser as the raw argument strings, unparsed.
                ParserApi.SetParam(handle, ParserParamType.Generic, "dpi", dpi);
                ParserApi.SetParam(handle, ParserParamType.Generic, "postScriptOrPdf", isPostScriptOrPdf);
                ParserApi.SetParam(handle, ParserParamType.Generic, "grayscale", grayscale);

                var input = Console.OpenStandardInput();
                var buffer = new byte[bufferSize];
                int read;
                // Read returning 0 marks the end of input; each chunk is passed with its real
                // length, so a short final read sends only its own bytes.
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    returnCode = ParserApi.ProcessData(handle, buffer, read);
                    if (returnCode < 0)
                    {
                        logger.Error($"Parser refused the job's data [{returnCode}].");
                        return (int)returnCode;
                    }
                }

                // Flushing follows the last chunk and comes before the pages are enumerated.
                returnCode = ParserApi.FlushData(handle);
                if (returnCode < 0)
                {
                    logger.Error($"Parser could not finish the job [{returnCode}].");
                    return (int)returnCode;
                }

                // Each call refills one PageProperties object, so every line is written before the
                // next call; the loop ends at a zero page pointer.
                var page = new PageProperties();
                for (var pagePointer = ParserApi.GetFirstPageProperties(handle, page);
                     pagePointer != IntPtr.Zero;
                     pagePointer = ParserApi.GetNextPageProperties(handle, pagePointer, page))
                {
                    Console.WriteLine(page.ToString());
                }
                return ExitSuccess;
            }
            finally
            {
                // Reached on every return and exception after a successful initialization.
                ParserApi.ParserClose(handle);
            }
        }
    }
}
