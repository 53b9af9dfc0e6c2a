/*
 * Runs an external program synchronously with no window and with its output captured;
 * MacRemoteFolderConnector uses it to call mount. Run starts the process, reads standard output
 * and standard error concurrently, and waits up to ten seconds. It reports the exit code, the
 * output or any thrown exception through a ProcessResult instead of throwing. The assembly
 * attribute on this line lets an assembly named Tests reach these internal types.
 */
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]

namespace DocumentStore
{
    using System;
    using System.Diagnostics;
    using NLog;

    internal static class ExternalProcess
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Milliseconds passed to WaitForExit.
        /// </summary>
        private const int processTimeout = 10000; //10 seconds

        public static ProcessResult Run(string processPath, string arguments = "", bool hideArguments = false)
        {
            // With hideArguments, the arguments stay out of every log message. MountFolder relies
            // on this because its arguments contain the password.
            var command = hideArguments ? processPath : processPath + " " + arguments;
            logger.Trace("Starting process [{0}].", command);

            // UseShellExecute must be false for standard output and error to be redirected.
            var startInfo = new ProcessStartInfo(processPath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                ErrorDialog = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                Arguments = arguments
            };

            Process process = null;
            try
            {
                process = Process.Start(startInfo);
                // Process.Start can return null when no new process was started.
                if (process == null)
                {
                    logger.Error("Failed to run process [{0}].", command);
                    return new ProcessResult(false);
                }
                // Both pipes are read while the process runs, so a full pipe cannot block it.
                var reading = process.StandardOutput.ReadToEndAsync();
                var readingError = process.StandardError.ReadToEndAsync();
                var exited = process.WaitForExit(processTimeout);
                if (!exited)
                {
                    logger.Error("Waiting for process timed out after [{0}]ms.", processTimeout);
                    // After a timeout the process is killed and a failed result with empty output
                    // is returned.
                    process.Kill();
                    return new ProcessResult(false);
                }
                var success = process.ExitCode == 0;
                // The read results are taken only after the process has exited. They are kept in
                // the result whether or not the run succeeded.
                var output = reading.Result;
                var error = readingError.Result;
                if (!success)
                {
                    logger.Error("Process [{0}] failed with exit code [{1}]. Output: [{2}] Error: [{3}]", command, process.ExitCode, output, error);
                }
                return new ProcessResult(success, output, error);
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to run process.");
                // Failures to start, such as a missing program, become a failed result carrying
                // the exception.
                return new ProcessResult(false, exception: e);
            }
            finally
            {
                // Runs on every path, including after a timeout kill.
                process?.Dispose();
            }
        }
    }
}
