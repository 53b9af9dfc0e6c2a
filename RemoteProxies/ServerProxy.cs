/*
 * Tracks whether the management server can be reached and passes device and job-ticket requests to
 * it through the communication client. Each request sets offline mode from its status: only
 * ServiceUnavailable means offline, so any other status, even a server error, counts as reachable.
 * Start loads the devices once and then lets a timer repeat that load, so the offline state keeps
 * updating between jobs; Stop disposes the timer.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Configuration;
using Contracts;
using NLog;

namespace RemoteProxies
{
    /// <summary>
    /// The management server over the communication client. The server is offline while it cannot
    /// be reached (any answer reaches it); it is checked again on a timer.
    /// </summary>
    public class ServerProxy : IServerProxy
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly ICommunicationClient communicationClient;
        private readonly IConfiguration configuration;
        private Timer checkTimer;
        private bool offlineMode;

        public ServerProxy(ICommunicationClient communicationClient, IConfiguration configuration)
        {
            this.communicationClient = communicationClient;
            this.configuration = configuration;
        }

        public bool OfflineMode => offlineMode;

        public event Action OfflineModeChanged;

        public async Task<bool> Start()
        {
            // The first load's result is dropped and Start returns true whether or not the server
            // answered; its only effect is to set offline mode.
            await LoadDevices().ConfigureAwait(false);
            // The first timed check runs one ServerCheckInterval after Start, since the initial
            // load has just been done.
            checkTimer = new Timer(async state => await LoadDevices().ConfigureAwait(false), null,
                configuration.ServerCheckInterval, configuration.ServerCheckInterval);
            return true;
        }

        public void Stop()
        {
            checkTimer?.Dispose();
            checkTimer = null;
        }

        /// <summary>
        /// The server's printers, or null when it cannot be reached.
        /// </summary>
        public async Task<List<Printer>> LoadDevices()
        {
            var response = await communicationClient.TryRequest<object, List<Printer>>("Devices", null).ConfigureAwait(false);
            SetOfflineMode(response.Status == HttpStatusCode.ServiceUnavailable);
            // A status other than OK or ServiceUnavailable, such as 500, gives null here while
            // leaving the proxy online.
            return response.Status == HttpStatusCode.OK ? response.Data : null;
        }

        public async Task<AcceptJobResult> AcceptJob<T>(T ticket)
        {
            var response = await communicationClient.TryRequest<T, bool>("AcceptJob", ticket).ConfigureAwait(false);
            SetOfflineMode(response.Status == HttpStatusCode.ServiceUnavailable);
            // When the request fails, Data is the default false, so JobAccepted is false;
            // CommunicationFailed is true for every non-OK status, not only for the ones that set
            // offline mode.
            return new AcceptJobResult { JobAccepted = response.Data, CommunicationFailed = response.Status != HttpStatusCode.OK };
        }

        private void SetOfflineMode(bool offline)
        {
            // An unchanged state returns early, so OfflineModeChanged and the log line come only
            // when the state flips.
            if (offlineMode == offline)
            {
                return;
            }

            offlineMode = offline;
            logger.Info(offline ? "The server cannot be reached, working offline." : "The server can be reached again.");
            OfflineModeChanged?.Invoke();
        }
    }
}
