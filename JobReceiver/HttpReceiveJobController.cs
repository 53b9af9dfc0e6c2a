/*
 * Receives a print job over HTTP POST, reading its metadata from request headers and its data from
 * the request body. It then takes one of three paths: print the job at once when a PrintRequest
 * header is present, store it and hand it to the job receiver when the current location spools, or
 * otherwise forward the body unchanged to another endpoint. Printing and spooling share SaveJob,
 * which writes job info and data to the job store and removes the job again on failure. Any
 * exception in the chosen path becomes a 400 response.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using Common;
using Configuration;
using Contracts;
using JobStores;
using NLog;
using Performance;
using RemoteProxies;

namespace JobReceiver
{
    public class HttpReceiveJobController : ApiController
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IConfiguration configuration;
        private readonly IJobStore jobStore;
        private readonly IJobReceiver jobReceiver;
        private readonly ICommunicationClient communicationClient;
        private readonly IPrinter printer;
        private readonly ILocationConfiguration locationConfiguration;
        private readonly IReceiveConfiguration receiveConfiguration;
        private readonly IPerformance performance;

        public HttpReceiveJobController(IConfiguration configuration, IJobStore jobStore, IJobReceiver jobReceiver,
            ICommunicationClient communicationClient, IPrinter printer, ILocationConfiguration locationConfiguration,
            IReceiveConfiguration receiveConfiguration, IPerformance performance)
        {
            this.configuration = configuration;
            this.jobStore = jobStore;
            this.jobReceiver = jobReceiver;
            this.communicationClient = communicationClient;
            this.printer = printer;
            this.locationConfiguration = locationConfiguration;
            this.receiveConfiguration = receiveConfiguration;
            this.performance = performance;
        }

        [HttpPost]
        [Route("ReceiveJob")]
        public async Task<HttpResponseMessage> ReceiveJob()
        {
            
            // Disk space is checked only in server mode and before any of the body is read, so a
            // full store rejects the job with 503.
            if (receiveConfiguration.IsServer && !jobStore.HasAvailableDiskSpace())
            {
                return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) { ReasonPhrase = "Not enough free disk space"};
            }
            try
            {
                var jobInfo = Request.GetFromHeaders<JobInfo>();
                // The test is a case-insensitive substring search of the whole configured string,
                // so with a configured value of "system,admin" a received name of admin matches
                // and ExtractUserFromTitle is called.
                if (receiveConfiguration.IsServer && !string.IsNullOrEmpty(jobInfo.ReceivedUserName) && receiveConfiguration.UserNamesToBeReplaced.ToLowerInvariant().Contains(jobInfo.ReceivedUserName.ToLowerInvariant()))
                {
                    jobInfo.ExtractUserFromTitle(receiveConfiguration);
                }
                // Falls back to the received name, so SafeQUserName is filled whenever the headers
                // carried a user name.
                if (string.IsNullOrEmpty(jobInfo.SafeQUserName))
                {
                    jobInfo.SafeQUserName = jobInfo.ReceivedUserName;
                }
                logger.Debug(() => performance.PerformanceInfo(
                    $"Receiving job. {nameof(jobInfo.Id)}=[{jobInfo.Id}], {nameof(jobInfo.Title)}=[{jobInfo.Title}], {nameof(jobInfo.Size)}=[{jobInfo.Size}], {nameof(jobInfo.QueueName)}=[{jobInfo.QueueName}], {nameof(jobInfo.SafeQUserName)}=[{jobInfo.SafeQUserName}], jobStatus=[receiving]."));

                // A start time already supplied in the headers is kept; only the default value is
                // replaced with the current UTC time.
                if (jobInfo.ReceivingStarted == default(DateTime)) jobInfo.ReceivingStarted = DateTime.UtcNow;

                // The body stream is wrapped unread; each branch below is responsible for reading
                // it.
                var job = new Job(jobInfo, await Request.Content.ReadAsStreamAsync().ConfigureAwait(false));
                var printRequest = Request.GetFromHeaders<PrintRequest>();
                if (printRequest != null)
                {
                    return await PrintJob(printRequest, job).ConfigureAwait(false);
                }
                if (locationConfiguration.Current.Spooling)
                {
                    return await SpoolJob(job).ConfigureAwait(false);
                }
                return await ForwardJob(job).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                logger.Error(e);
                return new HttpResponseMessage(HttpStatusCode.BadRequest);
            }
        }

        private async Task<HttpResponseMessage> PrintJob(PrintRequest printRequest, Job job)
        {
            logger.Debug($"Incoming job [{job.JobInfo.Id}] has an attached PrintRequest, PathToPrintingSpooler is [{printRequest.PathToPrintingSpooler}].");
            // Captured before SaveJob stores the job, so that afterwards a job that existed before
            // this request is kept and only a newly stored one is deleted.
            var jobAlreadyStored = jobStore.Contains(job.JobInfo.Id);
            if (!await SaveJob(job).ConfigureAwait(false))
            {
                return new HttpResponseMessage(HttpStatusCode.BadRequest);
            }

            var result = await printer.Print(printRequest, true).ConfigureAwait(false);
            logger.Debug($"Printing job [{job.JobInfo.Id}] is done, with result [{result}].");

            if (!jobAlreadyStored)
            {
                await jobStore.DeleteJob(job.JobInfo.Id).ConfigureAwait(false);
                
            }
            else
            {
                logger.Debug($"Job [{job.JobInfo.Id}] will not be deleted after print, as it was in JobStore before receiving it.");
            }
            
            return new HttpResponseMessage(HttpStatusCode.OK);
        }

        private async Task<bool> SaveJob(Job job)
        {
            var jobInfo = job.JobInfo;

            // An existing job whose data file size equals the announced Size, for example Size
            // 1000 with a 1000-byte file, counts as complete: the incoming body is still read to
            // its end and discarded before reporting success. Any other size, such as a 600-byte
            // file, deletes the stored job and saves it again, and a failed delete returns false.
            if (jobStore.Contains(jobInfo.Id))
            {
                if(jobInfo.Size == jobStore.GetDataFileSize(jobInfo.Id))
                {
                    logger.Warn($"Incoming job [{jobInfo.Id}] is already in JobStore and its complete, throwing away incoming data.");
                    await Consume(job.Data).ConfigureAwait(false);
                    return true;
                }
                logger.Warn($"Incoming job [{jobInfo.Id}] is already in JobStore, but it is not complete. Deleting and saving again.");
                if (!await jobStore.DeleteJob(jobInfo.Id).ConfigureAwait(false)) return false;
            }
            
            Stream storageStream = null;
            Stream gZipStream = null;
            try
            {
                jobInfo.SpoolerId = configuration.SpoolerId;
                // The job info save is started without awaiting it, so it runs alongside the data
                // copy; both are awaited together below.
                var saveJobInfo = jobStore.Save(jobInfo.Id, jobInfo);
                
                storageStream = jobStore.Create(jobInfo.Id);
                if (Request.Content.Headers.ContentEncoding.Contains(Common.HttpConstants.GZip))
                {
                    gZipStream = new GZipStream(job.Data, CompressionMode.Decompress);
                    logger.Trace($"Job [{jobInfo.Id}] was compressed.");
                }
                else
                {
                    logger.Trace($"Job [{jobInfo.Id}] was not compressed.");
                }

                var sourceStream = gZipStream ?? job.Data;
                var savingJobData = sourceStream.Copy(storageStream, configuration.BufferSize, waitForDataTimeout: TimeSpan.FromMilliseconds(receiveConfiguration.WaitForDataTimeout));
                await Task.WhenAll(saveJobInfo, savingJobData).ConfigureAwait(false);
                // A Size of 0 is replaced with the value the copy task returns.
                if (jobInfo.Size == 0) jobInfo.Size = savingJobData.Result;

                logger.Debug(
                    () =>
                        performance.PerformanceInfo(
                            $"Saving data file to job store finished successfully, jobId=[{jobInfo.Id}], jobStatus=[saved]."));
                return true;
            }
            catch (Exception e)
            {
                logger.ErrorWithDump(e, $"Failed to save job [{jobInfo.Id}].", configuration.DumpMemoryOnCrash);
            }
            finally
            {
                gZipStream?.Dispose();
                storageStream?.Dispose();
            }

            // Reached only after an exception, removing whatever part of the job was stored.
            await jobStore.DeleteJob(jobInfo.Id).ConfigureAwait(false);
            return false;
        }

        private async Task Consume(Stream data)
        {
            var buffer = new byte[configuration.BufferSize];
            // Reads until ReadAsync returns 0 at the end of the stream, discarding every block, so
            // the whole request body is received even when its data is not needed.
            while (await data.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false) > 0)
            {
            }
        }

        private async Task<HttpResponseMessage> SpoolJob(Job job)
        {
            if (!await SaveJob(job).ConfigureAwait(false))
            {
                return new HttpResponseMessage(HttpStatusCode.BadRequest);
            }
            // Success returns 200 with a JSON body of true; a false result from the receiver
            // returns 412, and the saved job stays in the store.
            if (await jobReceiver.Receive(JobProcessing.FromJobInfo(job.JobInfo)).ConfigureAwait(false))
            {
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(true)) };
            }
            return new HttpResponseMessage(HttpStatusCode.PreconditionFailed);
        }

        private async Task<HttpResponseMessage> ForwardJob(Job job)
        {
            // Request.Headers holds only request headers, not content headers, so Content-Encoding
            // is added separately, and only the first value of each header is kept. The body is
            // forwarded still compressed, so the receiver needs that header.
            var headers = Request.Headers.ToDictionary(httpHeader => httpHeader.Key, httpHeader => httpHeader.Value.FirstOrDefault());
            if (Request.Content.Headers.ContentEncoding.Contains(Common.HttpConstants.GZip))
            {
                headers.Add(Common.HttpConstants.ContentEncoding, Common.HttpConstants.GZip);
            }

            // The target path repeats this request's path without its leading slash, so
            // /ReceiveJob becomes ReceiveJob.
            var path = Request.RequestUri.LocalPath.TrimStart('/');
            var response = await communicationClient.TryRequest<Stream, byte[]>(path, job.Data, headers, false).ConfigureAwait(false);
            logger.Debug($"Job [{job.JobInfo.Id}] was forwarded with status [{response.Status}].");
            // The remote status code becomes this response's status, with the returned bytes as
            // content, or no content when none came back.
            var message = new HttpResponseMessage(response.Status)
            { Content = response.Data != null ? new ByteArrayContent(response.Data) : null };
            return message;
        }
    }
}
