/*
 * Runs the receive side of print job handling: startup, one processing pass per incoming job, and
 * shutdown. Start builds a semaphore sized by MaxParallelJobProcessing, initializes store,
 * recovery and server proxy, starts either the HTTP server or the user interaction and print queue
 * updater, then starts the listener with Receive as its callback. Receive merges duplicate calls
 * for a job id, waits for a slot, then ProcessJob analyzes the job as 3D or 2D, waits for user
 * input and hands it to the finisher; a failure discards the job with a notification. The
 * stopProcessing task is the shared stop signal, and StopProcessingJobs must come before
 * StopReceivingJobs.
 */
using Common;
using Configuration;
using Contracts;
using JobReceiver.LanguageDetection;
using JobReceiver.PrintQueues;
using JobStores;
using Localization.Properties;
using Newtonsoft.Json;
using NLog;
using RemoteProxies;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace JobReceiver
{
    public class JobReceiver : IJobReceiver
    {
        private readonly IJobLanguageDetector languageDetector;
        private readonly IJobBufferCollector jobBufferCollector;
        private readonly IJobStore jobStore;
        private readonly IReceiveConfiguration receiveConfiguration;
        private readonly IJobAnalyzerFactory jobAnalyzerFactory;
        private readonly IJobAnalyzer3D jobAnalyzer3D;
        private readonly IServerProxy serverProxy;
        private readonly IJobListener jobListener;
        private readonly IJobRecovery jobRecovery;
        private readonly IJobFinisher jobFinisher;
        private readonly IUserInteraction userInteraction;
        private readonly IPrintQueuesUpdater printQueuesUpdater;
        private readonly IHttpServer httpServer;
        private readonly IServerCache cache;
        private readonly IConfiguration configuration;
        private readonly Performance.IPerformance performance;

        /// <summary>
        /// Completed by StopProcessingJobs; the waits in Receive, ProcessJob and the analyzers race
        /// against it so pending jobs can return early.
        /// </summary>
        private readonly TaskCompletionSource<bool> stopProcessing = new TaskCompletionSource<bool>();
        /// <summary>
        /// Maps a job id to its Processing task so a second Receive for the same job, from the
        /// listener or from recovery, awaits the first one instead of processing the job twice.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, Task> pendingJobProcessings = new ConcurrentDictionary<Guid, Task>();
        /// <summary>
        /// Created in Start; Receive takes one slot per job, and ConfigurationChanged grows or
        /// shrinks its free count when the limit changes.
        /// </summary>
        private SemaphoreSlim jobProcessingSemaphore;
        /// <summary>
        /// The limit last applied to the semaphore, used to compute the difference when the
        /// configured value changes.
        /// </summary>
        private int maxParallelJobProcessing;

        public JobReceiver(IJobStore jobStore, IJobLanguageDetector languageDetector,
              IJobBufferCollector jobBufferCollector, IJobAnalyzerFactory jobAnalyzerFactory, IJobAnalyzer3D jobAnalyzer3D,
              IServerProxy serverProxy,
              IReceiveConfiguration receiveConfiguration, IJobListener jobListener, IJobRecovery jobRecovery,
              IJobFinisher jobFinisher, IUserInteraction userInteraction, IPrintQueuesUpdater printQueuesUpdater, IHttpServer httpServer,
              IServerCache cache, IConfiguration configuration, Performance.IPerformance performance
            )
        {
            this.serverProxy = serverProxy;
            this.jobAnalyzer3D = jobAnalyzer3D;
            this.jobAnalyzerFactory = jobAnalyzerFactory;
            this.jobStore = jobStore;
            this.jobListener = jobListener;
            this.jobRecovery = jobRecovery;
            this.jobFinisher = jobFinisher;
            this.userInteraction = userInteraction;
            this.printQueuesUpdater = printQueuesUpdater;
            this.httpServer = httpServer;
            this.cache = cache;
            this.languageDetector = languageDetector;
            this.jobBufferCollector = jobBufferCollector;
            this.receiveConfiguration = receiveConfiguration;
            this.configuration = configuration;
            this.performance = performance;

            // Both handlers stay subscribed for the object's lifetime; ConfigurationChanged uses
            // the semaphore, which exists only after Start.
            receiveConfiguration.ConfigurationChanged += ConfigurationChanged;
            serverProxy.OfflineModeChanged += OfflineModeChanged;
        }

        /// <summary>
        ///     Restart recovery
        /// </summary>
        private void OfflineModeChanged()
        {
            // Recovery is rerun only when the proxy comes back online; switching to offline does
            // nothing.
            if (!serverProxy.OfflineMode)
            {
                jobRecovery.Run((Receive));
            }
        }

        private void ConfigurationChanged(string[] changedValues)
        {
            // Only a change of the MaxParallelJobProcessing key matters; other changed keys are
            // ignored.
            if (changedValues.Contains(receiveConfiguration.GetKey(nameof(IReceiveConfiguration.MaxParallelJobProcessing))))
            {
                if (receiveConfiguration.MaxParallelJobProcessing > maxParallelJobProcessing)
                {
                    // Raising the limit frees the difference, e.g. going from 2 to 5 releases 3
                    // slots; the semaphore's maximum of 500 set in Start bounds the total.
                    jobProcessingSemaphore.Release(receiveConfiguration.MaxParallelJobProcessing - maxParallelJobProcessing);
                }
                else if (receiveConfiguration.MaxParallelJobProcessing < maxParallelJobProcessing)
                {
                    // Lowering the limit takes one slot per removed unit, e.g. 5 to 2 issues 3
                    // waits; they are not awaited, so they claim slots as running jobs release
                    // them.
                    for (int i = receiveConfiguration.MaxParallelJobProcessing; i < maxParallelJobProcessing; i++)
                    {
                        #pragma warning disable 4014
                        jobProcessingSemaphore.WaitAsync();
                        #pragma warning restore 4014
                    }
                }

                maxParallelJobProcessing = receiveConfiguration.MaxParallelJobProcessing;
            }
        }

        public bool Start(string uiPath, Dictionary<string, string> userNameCache)
        {
            // The assignment also records the starting limit. The semaphore must exist before the
            // listener or recovery can call Receive.
            jobProcessingSemaphore = new SemaphoreSlim(maxParallelJobProcessing = receiveConfiguration.MaxParallelJobProcessing, 500);

            // Short-circuits: if the store fails to initialize, recovery and the proxy are not
            // started. Result blocks until the proxy has started.
            bool result = jobStore.Initialize()
                && jobRecovery.Initialize()
                && serverProxy.Start().Result;

            // The device cache is set up whatever the outcome of the steps above.
            cache.InitializesDevices(() => serverProxy.LoadDevices(), receiveConfiguration.DeviceUpdateInterval);
            if (receiveConfiguration.IsServer)
            {
                // In server mode only the HTTP server is started; with &= it still runs even when
                // an earlier step failed.
                result &= httpServer.Start();
            }
            else
            {
                result &= userInteraction.Start(uiPath, userNameCache);
                StartPrintQueuesUpdater();
            }

            // The listener is started only if every previous step succeeded, and it hands each job
            // to Receive.
            return result && jobListener.Start(Receive);
        }

        private void StartPrintQueuesUpdater()
        {
            // An unset or false DeviceUpdate leaves the updater off.
            if (receiveConfiguration.DeviceUpdate != true)
            {
                return;
            }

            try
            {
                logger.Info($"Initializing updating print queues with [{receiveConfiguration.DefaultPaperSize}] paper size.");
                printQueuesUpdater.Start();
            }
            catch (Exception ex)
            {
                // The failure is only logged; it does not change the result of Start.
                logger.Error(ex, $"Could not start updating print queues - Configuration value DefaultPaperSize is invalid.");
            }
        }

        /// <summary>
        ///     Allow restart of job recovery.
        /// </summary>
        /// <returns></returns>
        public Task RunJobRecovery()
        {
            return jobRecovery.Run(Receive);
        }

        public async Task<bool> Receive(JobProcessing jobProcessing)
        {
            // If the id is already registered, the caller awaits the first caller's Processing
            // task. If that entry vanished between the two calls, the job counts as done and true
            // is returned.
            if (!pendingJobProcessings.TryAdd(jobProcessing.JobId, jobProcessing.Processing))
            {
                //Job is already in processing of RunRecovery. Wait for finish and return result
                return await (pendingJobProcessings.TryGetValue(jobProcessing.JobId, out var firstProcessing) ? (Task<bool>)firstProcessing : Task.FromResult(true)).ConfigureAwait(false);
            }

            // The slot is taken before any waiting on the job and is released on both exit paths
            // below.
            await jobProcessingSemaphore.WaitAsync().ConfigureAwait(false);
            // Resumes on whichever comes first: initialization, full reception, or the stop
            // signal.
            await Task.WhenAny(jobProcessing.Initializing, jobProcessing.Receiving, stopProcessing.Task).ConfigureAwait(false);

            // Return early since Job processing is not yet completed or has been aborted (Stop)
            // Job Recovery will process job at next program startup.
            if (jobProcessing.Failed || stopProcessing.Task.IsCompleted)
            {
                // The slot and the dictionary entry are freed here because the normal release path
                // below is skipped.
                jobProcessingSemaphore.Release();
                pendingJobProcessings.TryRemove(jobProcessing.JobId, out _);
                // A second caller for this job waits on Processing, so it ends here as well.
                jobProcessing.ProcessingFinished();
                return stopProcessing.Task.IsCompleted; // return bool indicating whether func was aborted (true) or failed but completed (false)
            }

            // Awaited again because the wait above may have ended on reception or stop; JobInfo is
            // used only after initialization.
            await jobProcessing.Initializing.ConfigureAwait(false);
            bool result;

            // A stored ControllerInfo for the job id marks the job as already processed, so it is
            // not analyzed or finished again.
            if (!jobStore.Contains<ControllerInfo>(jobProcessing.JobId))
            {
                result = await ProcessJob(jobProcessing).ConfigureAwait(false);
            }
            else
            {
                logger.Debug($"Job [{jobProcessing.JobId}] was already processed. It will not be processed again.");
                result = true;
            }

            // Signals waiting duplicate callers first, then frees the slot, then removes the entry
            // so a later Receive for the same id starts a fresh pass.
            jobProcessing.ProcessingFinished();
            jobProcessingSemaphore.Release();
            pendingJobProcessings.TryRemove(jobProcessing.JobId, out _);

            return result;
        }
        
        /// <summary>
        /// Returns true when the job was finished or left alone because of a stop, and false when
        /// an exception made it discard the job.
        /// </summary>
        private async Task<bool> ProcessJob(JobProcessing jobProcessing)
        {
            JobInfo jobInfo = jobProcessing.JobInfo;
            logger.Info($"Processing of job [{jobInfo.Id}].");
            try
            {
                // A false result means the stop signal came before reception; the job is left in
                // the store and counted as handled.
                if (!await (jobInfo.Is3DJob ? Analyze3DJob(jobProcessing, jobInfo) : Analyze2DJob(jobProcessing)).ConfigureAwait(false))
                {
                    return true;
                }

                Task userInput = userInteraction.GetUserInput(jobProcessing);
                
                // If the stop signal is reported as coming before user input, the job is left as
                // is and true is returned.
                if (await stopProcessing.Task.Before(userInput).ConfigureAwait(false))
                {
                    return true;
                }

                await userInput.ConfigureAwait(false);
                // The finisher also receives the stop task so it can end early.
                await jobFinisher.FinishJob(jobInfo, stopProcessing.Task).ConfigureAwait(false);
                logger.Info(() => performance.PerformanceInfo($"Processing of job successfully finished, jobId=[{jobInfo.Id}], jobStatus=[spooled]."));
                return true;
            }
            catch (Exception ex)
            {
                // A ReceivingException is recognized when thrown directly or when wrapped one
                // level deep as the inner exception; its message and title go into the user
                // notification.
                if ((ex as ReceivingException ?? ex.InnerException as ReceivingException) is ReceivingException receivingException)
                {
                    if (!string.IsNullOrEmpty(receivingException.LogMessage))
                    {
                        logger.Warn($"{receivingException.LogMessage} [{jobInfo.Id}].");
                    }
                    DiscardJob(jobInfo, receivingException.Message, receivingException.NotificationTitle);
                }
                else
                {
                    // Any other exception is logged, with a memory dump if DumpMemoryOnCrash is
                    // set, and the user gets the general rejection message.
                    logger.ErrorWithDump(ex, $"Error during processing of job [{jobInfo.Id}].", receiveConfiguration.DumpMemoryOnCrash);
                    DiscardJob(jobInfo, "TrayNotification_IncomingJobRejected_GeneralError_Message");
                }
                return false;
            }
        }

        /// <summary>
        /// 3D analysis needs the complete file size, so it first waits for reception to finish or
        /// for the stop signal.
        /// </summary>
        private async Task<bool> Analyze3DJob(JobProcessing jobProcessing, JobInfo jobInfo)
        {
            if (await stopProcessing.Task.Before(jobProcessing.Receiving).ConfigureAwait(false))
            {
                return false;
            }

            // Receiving has completed at this point, so Result does not block.
            long? fileSize = jobProcessing.Receiving.Result;
            if (jobProcessing.Failed)
            {
                // Thrown as a ReceivingException so ProcessJob discards the job and shows the
                // given message.
                throw new ReceivingException("TrayNotification_IncomingJobRejected_GeneralError_Message", "Processing of the 3D job was aborted because job is not fully saved.");
            }

            jobInfo.Size = (long)fileSize;
            logger.Trace($"3D job file size is updated [{fileSize}].");
            await jobAnalyzer3D.Analyze(jobInfo, stopProcessing.Task).ConfigureAwait(false);

            return true;
        }

        /// <summary>
        /// Collects the buffer for analysis, detects the languages, and gets an analyzer from the
        /// factory for them. For 2D jobs, analysis can start before reception has finished.
        /// </summary>
        private async Task<bool> Analyze2DJob(JobProcessing jobProcessing)
        {
            byte[] dataForAnalysis = await jobBufferCollector.Collect(jobProcessing).ConfigureAwait(false);
            await languageDetector.Detect(jobProcessing, dataForAnalysis).ConfigureAwait(false);

            var jobAnalyzer = jobAnalyzerFactory.Create(jobProcessing.JobInfo.JobLanguages);

            // We need to handle CPCA differently due to the fact that the header is not available at the beginning of the print job stream.
            // Specifically: we need entire print job data stream to be available in the job store so that, once the job has been completely
            // received, the CPCA header can be parsed and the relevant part of data that is available in the job store can be extracted
            // into a temporary file which can then be passed to the parser.
            bool isCpcaJob = jobProcessing.JobInfo.JobLanguages.Contains(JobLanguage.CPCA);
            // Stays null for non-CPCA jobs, and the analyzer then gets null as the file path.
            string tempPrintDataForParserFilepath = null;
            try
            {
                if (isCpcaJob)
                {
                    logger.Info("CPCA job detected: waiting for the job data to be received completely before its analyses can be started");
                    await WaitForJobReceptionCompleted(jobProcessing);

                    // The temporary file is named after the job id with a .cpca extension.
                    tempPrintDataForParserFilepath = Path.GetTempPath() + jobProcessing.JobInfo.Id.ToString() + ".cpca";
                    using (Stream receivedJobDataStream = jobStore.Open(jobProcessing.JobInfo.Id))
                    using (BinaryReader receivedJobDataReader = new BinaryReader(receivedJobDataStream))
                    {
                        CpcaLanguageParser cpcaLanguageParser = new CpcaLanguageParser();
                        cpcaLanguageParser.ExtractPrintDataToFile(receivedJobDataReader, tempPrintDataForParserFilepath);
                    }
                    logger.Info($"Print job data extracted from CPCA into temporary file [{tempPrintDataForParserFilepath}]");
                }

                await jobAnalyzer.Analyze(jobProcessing, dataForAnalysis, tempPrintDataForParserFilepath, stopProcessing.Task).ConfigureAwait(false);
            }
            finally
            {
                // The temporary file is deleted and the analyzer is returned to the factory even
                // when analysis throws.
                if (isCpcaJob && tempPrintDataForParserFilepath != null && File.Exists(tempPrintDataForParserFilepath))
                {
                    File.Delete(tempPrintDataForParserFilepath);
                }
                jobAnalyzerFactory.Release(jobAnalyzer);
            }

            // Runs after analysis, since the job languages decide whether PJL parsing applies.
            ParseUserFromPjl(jobProcessing, dataForAnalysis);

            // Analysis may have used only the first part of the stream, so reception must still
            // complete. A failed reception throws here, and for CPCA jobs this second wait returns
            // at once.
            await WaitForJobReceptionCompleted(jobProcessing);

            return true;
        }

        /// <summary>
        /// Decodes the whole analysis buffer with the LPR encoding, matches the configured pattern
        /// case-insensitively and takes capture group 1 as the user name. Applies only in server
        /// mode, with the option on, for PJL jobs.
        /// </summary>
        private void ParseUserFromPjl(JobProcessing jobProcessing, byte[] dataForAnalysis)
        {
            try
            {
                if (!receiveConfiguration.IsServer
                    || !receiveConfiguration.ParseUserNameFromPjl
                    || !jobProcessing.JobInfo.JobLanguages.Contains(JobLanguage.PJL))
                {
                    return;
                }

               var encoding = receiveConfiguration.LprEncoding;
                logger.Debug($"Parsing username from PJL headers using LPR encoding [{encoding.WebName}].");
                var headerString = encoding.GetString(dataForAnalysis, 0, dataForAnalysis.Length);
                var userNameMatch = Regex.Match(headerString, receiveConfiguration.UserNamePjlPattern, RegexOptions.IgnoreCase);
                // A group count of 1 or less means the pattern has no capture group, so there is
                // nothing to read.
                if (!userNameMatch.Success || userNameMatch.Groups.Count <= 1)
                {
                    logger.Info("Cannot parse PJL headers. Pattern [" + receiveConfiguration.UserNamePjlPattern + "] was not matched.");
                    return;
                }

                // Whitespace is trimmed first, then surrounding quotes are removed, e.g. ` "user1"
                // ` becomes user1.
                string userName = userNameMatch.Groups[1].Value.Trim();
                if (userName.StartsWith("\"") && userName.EndsWith("\""))
                {
                    userName = userName.Trim('\"');
                }

                // A value that is empty after trimming, such as "", falls back to the username
                // from the LPR header.
                if (string.IsNullOrEmpty(userName))
                {
                    jobProcessing.JobInfo.SafeQUserName = jobProcessing.JobInfo.ReceivedUserName;
                    logger.Info("Username not parsed from PJL, using LPR header username.");
                    return;
                }

                jobProcessing.JobInfo.SafeQUserName = userName;
                logger.Info($"Username [{userName}] was parsed from PJL for job [{jobProcessing.JobInfo.Id}]");
            }
            catch (Exception ex)
            {
                // Errors are only logged; the job keeps the user name it already had.
                logger.Error(ex, $"Problem occures when parsing user name from PJL headers in job [{jobProcessing.JobInfo.Id}].");
            }
        }

        /// <summary>
        /// Without a title, the localized rejection title with the brand name is used. The sending
        /// user is notified before the job's data is deleted from the store.
        /// </summary>
        private void DiscardJob(JobInfo jobInfo, string message, string title = null)
        {
            title = title ?? Resources.TrayNotification_IncomingJobRejected_Title.ReplaceProductName(configuration.Brand);
            userInteraction.Notify(jobInfo.ReceivedUserName, title, message, NotificationType.Error);
            jobStore.DeleteJob(jobInfo.Id);
        }
        
        public Dictionary<string, string> StopProcessingJobs(string newUiPath = "")
        {
            // Completing the shared task wakes every wait that races against it.
            stopProcessing.SetResult(true);
            if (!receiveConfiguration.IsServer)
            {
                // The updater is stopped only in client mode with DeviceUpdate on, matching when
                // Start started it.
                if (receiveConfiguration.DeviceUpdate == true)
                {
                    printQueuesUpdater.Stop();
                }
            }
            serverProxy.Stop();

            // Server mode returns null; client mode returns what userInteraction.Stop gives back.
            return receiveConfiguration.IsServer ? null : userInteraction.Stop(newUiPath);
        }
        
        /// <summary>
        ///     Needs to be called after stopping all processing tasks.
        ///     Waits for pending transfers and deletes semaphore if
        ///     required so that all resources are free.
        /// </summary>
        public Task StopReceivingJobs()
        {
            // Blocks synchronously until all transfers are done, before the semaphore is disposed.
            jobFinisher.Transfers.Wait();
            logger.Debug("All transfers finished.");

            // Null-conditional because the semaphore exists only after Start has run.
            jobProcessingSemaphore?.Dispose();

            // Completes when the listener, the finisher and, in server mode, the HTTP server have
            // all stopped.
            return Task.WhenAll(
                jobListener.Stop(),
                jobFinisher.Finishing,
                receiveConfiguration.IsServer ? httpServer.Stop() : Task.FromResult(true)
            );
        }

        private async Task WaitForJobReceptionCompleted(JobProcessing jobProcessing)
        {
            // Awaits full reception; a failed reception becomes a ReceivingException, so
            // ProcessJob discards the job.
            await jobProcessing.Receiving.ConfigureAwait(false);
            if (jobProcessing.Failed)
            {
                throw new ReceivingException("TrayNotification_IncomingJobRejected_GeneralError_Message",
                    $"Job analysis stopped due to failure in job reception. Job [{jobProcessing.JobInfo.Id}] is incomplete and will be discarded.");
            }
        }

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    }
}
