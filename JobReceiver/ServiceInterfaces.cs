using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Contracts;

namespace JobReceiver
{
    public interface IJobReceiver
    {
        bool Start(string uiPath, Dictionary<string, string> userNameCache);
        Task RunJobRecovery();
        Task<bool> Receive(JobProcessing jobProcessing);
        Dictionary<string, string> StopProcessingJobs(string newUiPath = "");
        Task StopReceivingJobs();
    }

    /// <summary>
    /// Takes jobs from the network and hands each to processJob.
    /// </summary>
    public interface IJobListener
    {
        bool Start(Func<JobProcessing, Task<bool>> processJob);
        Task Stop();
    }

    public interface IJobFinisher
    {
        /// <summary>
        /// Ends when every transfer still running has ended.
        /// </summary>
        Task Transfers { get; }

        /// <summary>
        /// Ends when every job still being shared has been.
        /// </summary>
        Task Finishing { get; }

        Task FinishJob(JobInfo jobInfo, Task stopProcessing);
    }

    public interface IUserInteraction
    {
        bool Start(string uiPath, Dictionary<string, string> userNameCache);

        /// <summary>
        /// Ends once the user has said what the job needs.
        /// </summary>
        Task GetUserInput(JobProcessing jobProcessing);

        /// <summary>
        /// Tells the user; message is a resource key or the text itself.
        /// </summary>
        void Notify(string userName, string title, string message, NotificationType notificationType);

        /// <summary>
        /// Stops and hands back the user name cache.
        /// </summary>
        Dictionary<string, string> Stop(string newUiPath);
    }

    public interface IJobRecovery
    {
        /// <summary>
        /// Finds the jobs left in the job store.
        /// </summary>
        bool Initialize();

        /// <summary>
        /// Offers each job found again.
        /// </summary>
        Task Run(Func<JobProcessing, Task<bool>> receive);
    }

    public interface IHttpServer
    {
        bool Start();
        Task Stop();
    }

    public interface IServerCache
    {
        /// <summary>
        /// The devices last loaded.
        /// </summary>
        List<Printer> Devices { get; }

        /// <summary>
        /// Loads the devices now and again at each interval.
        /// </summary>
        void InitializesDevices(Func<Task<List<Printer>>> loadDevices, TimeSpan interval);
    }

    public interface IPrinter
    {
        /// <summary>
        /// Prints a stored job; waitForResult false lets the caller go on while it prints.
        /// </summary>
        Task<PrintResult> Print(PrintRequest printRequest, bool waitForResult);
    }

    public interface IOfflinePrinter
    {
        /// <summary>
        /// The request to print the job on a printer that is not among the unavailable ones, or
        /// null when none is left.
        /// </summary>
        Task<PrintRequest> GetPrintRequest(JobTicket ticket, List<Printer> unavailablePrinters, string userName);
    }

    public interface IJobTransferSender
    {
        /// <summary>
        /// Sends the stored job to the server spooler; true when it took it.
        /// </summary>
        Task<bool> TransferJob(JobInfo jobInfo);
    }

    public interface IJobAnalyzer
    {
        Task Analyze(JobProcessing jobProcessing, byte[] buffer, string tempPrintDataForParserFilepath, Task stopAnalysis);
    }

    /// <summary>
    /// Windsor's typed factory: JobAnalyzerSelector picks the analyzer for the languages.
    /// </summary>
    public interface IJobAnalyzerFactory
    {
        IJobAnalyzer Create(List<JobLanguage> jobLanguages);
        void Release(IJobAnalyzer jobAnalyzer);
    }

    public interface IJobAnalyzer3D
    {
        Task Analyze(JobInfo jobInfo, Task stopAnalysis);
    }

    public interface IJobBufferCollector
    {
        /// <summary>
        /// The job's leading bytes, up to the buffer size or the job's end.
        /// </summary>
        Task<byte[]> Collect(JobProcessing jobProcessing);
    }

    public interface IJobLanguageDetector
    {
        Task Detect(JobProcessing jobProcessing, byte[] jobBuffer);
    }

    public interface IGhostScriptParser
    {
        Dictionary<string, List<Page>> Parse(JobProcessing jobProcessing, string tempPrintDataForParserFilepath, BasicOptions finishingOptions);
    }

    public interface IFinishingOptionParser
    {
        BasicOptions Parse(byte[] buffer, List<JobLanguage> jobLanguages);
    }

    public interface IBufferExtractor
    {
        /// <summary>
        /// The text lines from the first start marker up to the first end marker after it.
        /// </summary>
        List<string> ExtractLines(string start, string end, byte[] buffer);
    }
}
