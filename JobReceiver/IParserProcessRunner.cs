/*
 * Declares an asynchronous runner that takes a job, the path of a temporary print-data file, a
 * task that signals analysis should stop, the detected languages and a forced black-and-white
 * flag, and yields a ParserProcessResult.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Contracts;
using global::JobReceiver.LanguageDetection;
using JobReceiver;
using NLog;
using ILogger = NLog.ILogger;

namespace JobReceiver
{
    public interface IParserProcessRunner
    {
        Task<ParserProcessResult> RunAsync(JobProcessing jobProcessing, string tempPrintDataForParserFilepath, Task stopAnalysis, List<JobLanguage> jobLanguages, bool forceBw);
    }

    public enum ParserProcessResultStatus
    {
        Success,
        Error,
        Exception
    }
}
