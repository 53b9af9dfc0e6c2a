/*
 * Opens a stored job's data and sends it as the body of a ReceiveJob request, with the JobInfo in
 * a header built by JobHeaders. Only an OK answer counts as transferred; any exception is logged
 * and reported as false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using JobStores;
using NLog;
using RemoteProxies;

namespace JobReceiver
{
    /// <summary>
    /// Hands a stored job to the server spooler: its data to ReceiveJob, its info in the headers.
    /// </summary>
    public class JobTransferSender : IJobTransferSender
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IJobStore jobStore;
        private readonly ICommunicationClient communicationClient;

        public JobTransferSender(IJobStore jobStore, ICommunicationClient communicationClient)
        {
            this.jobStore = jobStore;
            this.communicationClient = communicationClient;
        }

        public async Task<bool> TransferJob(JobInfo jobInfo)
        {
            try
            {
                // The data stream stays open for the whole request and is disposed after the
                // answer.
                using (var data = jobStore.Open(jobInfo.Id))
                {
                    // The header is named "JobInfo", and its value is the JobInfo's JSON encoded
                    // as base64.
                    var headers = new Dictionary<string, string> { [JobHeaders.HeaderName<JobInfo>()] = JobHeaders.ToHeaderValue(jobInfo) };
                    var response = await communicationClient.TryRequest<Stream, byte[]>("ReceiveJob", data, headers, true).ConfigureAwait(false);
                    logger.Debug($"Transfer of job [{jobInfo.Id}] answered [{response.Status}].");
                    return response.Status == HttpStatusCode.OK;
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, $"Transfer of job [{jobInfo.Id}] failed.");
                return false;
            }
        }
    }
}
