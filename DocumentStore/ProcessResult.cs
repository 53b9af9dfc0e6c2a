/*
 * Immutable outcome of ExternalProcess.Run: a success flag, the captured standard output and
 * error, and the exception if starting or waiting threw. Output and error default to empty
 * strings, so the failed results Run builds carry "" there, not null.
 */
namespace DocumentStore
{
    using System;

    internal class ProcessResult
    {
        public readonly bool Success;
        public readonly string StandardOutput;
        public readonly string StandardError;
        public readonly Exception Exception;

        public ProcessResult(bool success, string standardOutput = "", string standardError = "", Exception exception = null)
        {
            Success = success;
            StandardOutput = standardOutput;
            StandardError = standardError;
            Exception = exception;
        }
    }
}
