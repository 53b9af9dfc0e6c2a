/*
 * Accepts TCP connections on a line printer daemon port and an optional legacy client port, and
 * hands each connection to a handler from the matching factory. Start binds the listeners and
 * launches one accept loop per bound port. Each accepted connection is processed without being
 * awaited: its processing goes to the callback given to Start, and its receiving task is tracked
 * in a shared set. Stop completes the shared stop signal, stops the listeners and returns a task
 * over the receiving tasks still tracked.
 */
using Common;
using Configuration;
using JobReceiver;
using JobStores;
using Logging;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace JobListener
{
    public class JobListener : IJobListener
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private TcpListener lprListener;
        private TcpListener legacyClientListener;

        /// <summary>
        /// Used as a concurrent set of receiving tasks still running, and the byte value is never
        /// read; ProcessConnection adds and removes entries from many threads.
        /// </summary>
        private readonly ConcurrentDictionary<Task<long?>, byte> saving = new ConcurrentDictionary<Task<long?>, byte>();

        private readonly IReceiveConfiguration receiveConfiguration;
        private readonly ILprHandlerFactory lprHandlerFactory;
        private readonly ILegacyClientHandlerFactory legacyClientHandlerFactory;
        private readonly IJobStore jobStore;
        private readonly ICommonConfiguration commonConfiguration;
        /// <summary>
        /// Replaced on every Start; each Run loop keeps the instance that was current when it
        /// began, so completing it ends only the loops of that Start.
        /// </summary>
        private TaskCompletionSource<bool> stopSignal;
        /// <summary>
        /// Kept from the last Start so ConfigurationChanged can restart with the same callback.
        /// </summary>
        private Func<JobReceiver.JobProcessing, Task<bool>> processJob;

        private const string lpr = "Line Printer Daemon";
        private const string legacyClient = "Legacy Client";

        /// <summary>
        /// Seconds an accepted socket keeps trying to send queued data when it is closed.
        /// </summary>
        private const int socketLingerTimeoutSeconds = 2;
        /// <summary>
        /// Upper bound on draining in GracefullyCloseSocket; with the half-second poll this allows
        /// about ten polls of an idle peer.
        /// </summary>
        private const int gracefulShutdownTimeoutSeconds = 5;
        private const int gracefulShutdownPollIntervalMicroseconds = 500_000; // .5 second
        private const int drainBufferSize = 256;

        public JobListener(IReceiveConfiguration receiveConfiguration, ILprHandlerFactory lprHandlerFactory, ILegacyClientHandlerFactory legacyClientHandlerFactory, IJobStore jobStore, ICommonConfiguration commonConfiguration)
        {
            this.receiveConfiguration = receiveConfiguration;
            this.lprHandlerFactory = lprHandlerFactory;
            this.legacyClientHandlerFactory = legacyClientHandlerFactory;
            receiveConfiguration.ConfigurationChanged += ConfigurationChanged;
            this.jobStore = jobStore;
            this.commonConfiguration = commonConfiguration;
        }

        /// <summary>
        /// Only a change to the key reported for Port triggers a restart. The task returned by Stop
        /// is not awaited, so receives already in progress keep running while Start binds again.
        /// </summary>
        private void ConfigurationChanged(string[] changedValues)
        {
            string key = receiveConfiguration.GetKey("Port");
            if (changedValues.Contains(key))
            {
                Stop();
                Start(processJob);
            }
        }

        public bool Start(Func<JobReceiver.JobProcessing, Task<bool>> processJob)
        {
            // A fresh signal per Start, so a signal completed by an earlier Stop does not end the
            // new loops at once.
            stopSignal = new TaskCompletionSource<bool>();
            this.processJob = processJob;
            // InitializeListener rethrows binding and parsing failures, so such an exception
            // leaves Start before any accept loop is launched.
            lprListener = InitializeListener(receiveConfiguration.Port, lpr, receiveConfiguration.ListeningForJobsOnAddress);
            bool lprBoundSuccessfully = lprListener != null;

            // legacy client server
            if (receiveConfiguration.LegacyClientEnabled)
            {
                legacyClientListener = InitializeListener(receiveConfiguration.LegacyClientPort, legacyClient, receiveConfiguration.ListeningForJobsOnAddress);
            }
            // Stop clears it, so it is set only when this Start bound the legacy client.
            bool legacyClientBoundSuccessfully = legacyClientListener != null;

            if (lprBoundSuccessfully)
            {
                // Run is async void, so this task ends at Run's first pending await while the loop
                // itself continues.
                Task.Factory.StartNew(() =>
                {
                    Run
                    (
                        lprListener,
                        lprHandlerFactory.Create,
                        lprHandlerFactory.Release,
                        lpr
                    );
                }, TaskCreationOptions.LongRunning);
            }

            if (legacyClientBoundSuccessfully)
            {
                Task.Factory.StartNew(() =>
                {
                    Run
                    (
                        legacyClientListener,
                        legacyClientHandlerFactory.Create,
                        legacyClientHandlerFactory.Release,
                        legacyClient
                    );
                }, TaskCreationOptions.LongRunning);
            }

            return lprBoundSuccessfully || legacyClientBoundSuccessfully;
        }

        private TcpListener InitializeListener(int port, string protocol, string interfaceAddress)
        {
            try
            {
                IPAddress listeningIP;
                if (receiveConfiguration.IsServer)
                {
                    listeningIP = interfaceAddress == "0.0.0.0" ? IPAddress.Any : IPAddress.Parse(interfaceAddress);
                }
                else
                {
                    // Listen on loopback in client / standalone install only.
                    listeningIP = IPAddress.Loopback;
                }

                logger.Info($"[{AppDomain.CurrentDomain.FriendlyName}] Starting {protocol} server on address [{listeningIP}:{port}].");
                TcpListener listener = new TcpListener(listeningIP, port);
                listener.Start();
                return listener;
            }
            catch (FormatException ex)
            {
                logger.Error(ex, $"Cannot parse {interfaceAddress} to IP address.");
                throw;
            }
            catch (ArgumentNullException ex)
            {
                logger.Error(ex, "IP address for listening is not set. Value is null");
                throw;
            }
            catch (SocketException ex)
            {
                logger.Error(ex, $"Cannot listen for {protocol} jobs, socket cannot be accessed probably because port [{port}] is blocked by another service.");
                throw;
            }
        }

        /// <summary>
        /// Each pass first waits until the store has disk space, then waits for a connection, and
        /// leaves the loop when the awaited Before result reports the stop signal; other exceptions
        /// are logged and the next pass begins.
        /// </summary>
        private async void Run(TcpListener listener, Func<IHandler> createHandler, Action<IHandler> releaseHandler, string protocol)
        {
            logger.Info($"Listening for {protocol} jobs.");
            // The signal of the Start that began this loop; a later Start replaces the field.
            var stopSignal = this.stopSignal;

            while (true)
            {
                Socket acceptedSocket = null;
                try
                {
                    Task diskSpaceTask = WaitIfNoFreeDiskSpaceAvailable(listener, stopSignal.Task);

                    if (await stopSignal.Task.Before(diskSpaceTask).ConfigureAwait(false))
                    {
                        // stop signal was triggered
                        break;
                    }

                    Task<Socket> acceptingSocket = listener.AcceptSocketAsync();

                    if (await stopSignal.Task.Before(acceptingSocket).ConfigureAwait(false))
                    {
                        // stop signal was triggered, do not process job, stop operation immediately.
                        break;
                    }
                    else
                    {
                        acceptedSocket = await acceptingSocket.ConfigureAwait(false);

                        // process job without waiting for it to finish.
                        ProcessConnection(acceptedSocket, createHandler, releaseHandler, protocol);
                    }
                }
                catch (Exception e)
                {
                    // Disposes a socket obtained in this pass if a later step of the pass threw.
                    acceptedSocket?.Dispose();
                    logger.ErrorWithDump(e, $"Failed to accept socket.", receiveConfiguration.DumpMemoryOnCrash);
                }
                finally
                {
                    acceptedSocket = null;
                }
            }
            logger.Info($"[{AppDomain.CurrentDomain.FriendlyName}] Stopped listening for {protocol} jobs.");
        }

        /// <summary>
        /// In case of enabled checking of free disk space in store
        /// listener is stopped and restart again after delay of 30s, unless it was stopped meanwhile.
        /// </summary>
        private async Task WaitIfNoFreeDiskSpaceAvailable(TcpListener listener, Task stopped)
        {
            // Checked only on servers, using the common configuration rather than the receive
            // configuration. While space is short the listener is stopped, so no new connections
            // are accepted during the wait.
            if (commonConfiguration.IsServer && jobStore.HasAvailableDiskSpace() == false)
            {
                StopListening(listener);

                // Rechecks every 30 seconds without watching the stop signal; for example, space
                // freed at 70 seconds is seen at the third check, about 90 seconds in.
                while (jobStore.HasAvailableDiskSpace() == false)
                {
                    await Task.Delay(TimeSpan.FromSeconds(30)).ConfigureAwait(false);
                }

                // After a Stop during the wait the listener stays stopped.
                if (!stopped.IsCompleted)
                {
                    StartListening(listener);
                }
            }
        }

        /// <summary>
        /// Logs and rethrows socket failures, so they fault the disk space task that called it;
        /// StartListening below does the same.
        /// </summary>
        private static void StopListening(TcpListener listener)
        {
            try
            {
                logger.Info($"Stop listnening on {listener.LocalEndpoint} for incomming jobs.");
                listener.Stop();
            }
            catch (SocketException ex)
            {
                logger.Error(ex, $"Failed to stop listening on {listener.LocalEndpoint}");
                throw;
            }
        }

        private static void StartListening(TcpListener listener)
        {
            try
            {
                logger.Info($"Start listnening on {listener.LocalEndpoint} for incomming jobs.");
                listener.Start();
            }
            catch (SocketException ex)
            {
                logger.Error(ex, $"Failed to start listening on {listener.LocalEndpoint}");
                throw;
            }
        }

        /// <summary>
        /// Tracks only the receiving part of the handler's processing for Stop. Because the method
        /// is async void, failures are logged here rather than returned, and the finally runs on
        /// every path once the handler exists.
        /// </summary>
        private async void ProcessConnection(Socket acceptedSocket, Func<IHandler> createHandler, Action<IHandler> releaseHandler, string protocol)
        {
            NetworkStream stream = null;
            // Created before the try, so the finally below always has the instance to release.
            IHandler handler = createHandler();
            try
            {
                var jobId = Guid.NewGuid();

                using (new ActivityScope(jobId))
                {
                    // set socket to close connection gracefully after executing Close() instead of aborting communication
                    // important to share Socket to committing action
                    acceptedSocket.LingerState = new LingerOption(true, socketLingerTimeoutSeconds);

                    // when NetworkStream is closed, connected Socket is also closed
                    stream = new NetworkStream(acceptedSocket);
                    string sourceAddress = GetSenderAddressFromSocket(acceptedSocket);

                    var processing = handler.Start(stream, jobId, sourceAddress);

                    // The returned task is not awaited; the callback's work runs apart from this
                    // connection's cleanup.
                    processJob(processing);

                    // Tracked only after the callback has the processing, so Stop can wait for
                    // receives in progress.
                    AddTaskToPending(processing.Receiving, jobId, protocol);

                    try
                    {
                        await processing.Receiving.ConfigureAwait(false);
                    }
                    finally
                    {
                        // Also when receiving throws, so Stop does not wait on a faulted task.
                        RemoveTaskFromPending(processing.Receiving, jobId, protocol);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.ErrorWithDump(ex, $"Failed to accept job through {protocol}.", receiveConfiguration.DumpMemoryOnCrash);
            }
            finally
            {
                // Draining runs while the socket is still open; disposing the stream then closes
                // the socket, and the handler is released last.
                GracefullyCloseSocket(acceptedSocket);
                stream?.Dispose();
                acceptedSocket?.Dispose();
                releaseHandler(handler);
            }
        }

        /// <summary>
        /// Shuts down the sending side and drains any remaining data with a timeout
        /// so unprocessed bytes do not cause an abortive RST.
        /// </summary>
        private static void GracefullyCloseSocket(Socket socket)
        {
            try
            {
                // Nothing to drain when there is no socket or it is no longer connected.
                if (socket == null || !socket.Connected)
                {
                    return;
                }

                // Sends FIN so the peer sees the end of the data while this side can still read.
                socket.Shutdown(SocketShutdown.Send);

                var drainBuffer = new byte[drainBufferSize];
                var deadline = DateTime.UtcNow.AddSeconds(gracefulShutdownTimeoutSeconds);

                // Reads and discards until the peer closes (Receive returns 0) or five seconds
                // pass; a peer that keeps sending keeps the loop reading until the deadline.
                while (DateTime.UtcNow < deadline)
                {
                    if (socket.Poll(gracefulShutdownPollIntervalMicroseconds, SelectMode.SelectRead))
                    {
                        if (socket.Receive(drainBuffer) == 0)
                        {
                            break;
                        }
                    }
                }
            }
            catch (SocketException ex)
            {
                logger.Warn(ex, "Socket error during graceful shutdown of inbound connection.");
            }
            catch (ObjectDisposedException) { logger.Warn("Socket already disposed, nothing to do."); }
        }

        private static string GetSenderAddressFromSocket(Socket acceptedSocket)
        {
            logger.Debug("Getting job sender IP address from incoming socket.");

            // Non-IP endpoints yield null, which reaches the handler as the source address.
            if (!(acceptedSocket.RemoteEndPoint is IPEndPoint remoteEndPoint))
            {
                logger.Warn("Could not obtain any IP address from incomming socket, remote endpoint is not IP based.");
                return null;
            }

            IPAddress inSocketAddress = remoteEndPoint.Address;

            if (IPAddress.IsLoopback(inSocketAddress))
            {
                logger.Debug("Job sender's IP address could not be established because of used loopback connection, using local machine's NetBIOS name instead.");
                string netBiosName = Environment.MachineName;
                logger.Info($"Job sender address is [{netBiosName}].");
                return netBiosName;
            }

            string sourceAddress = inSocketAddress.ToString();
            logger.Info($"Job sender address is [{sourceAddress}].");
            return sourceAddress;
        }

        private void AddTaskToPending(Task<long?> runningTask, Guid jobId, string protocol)
        {
            saving.TryAdd(runningTask, 0);
            logger.Debug($"New {protocol} connection received, jobId=[{jobId}].");
        }

        private void RemoveTaskFromPending(Task<long?> runningTask, Guid jobId, string protocol)
        {
            saving.TryRemove(runningTask, out _);
            logger.Debug($"{protocol} connection processing finished, jobId=[{jobId}].");
        }

        /// <summary>
        /// Returns a task over the receiving tasks tracked at this moment; connections that arrive
        /// later are not included in it. Failures while stopping are logged and swallowed, so the
        /// task is still returned. The LPR listener field is kept, and the next Start replaces it.
        /// </summary>
        public Task Stop()
        {
            try
            {
                // TrySetResult lets a second Stop pass without error, and the null check covers
                // Stop before any Start.
                stopSignal?.TrySetResult(true);
                lprListener?.Stop();

                // Stopped whether or not the legacy client is still enabled, and cleared so that
                // a later Start binds it only when it is.
                legacyClientListener?.Stop();
                legacyClientListener = null;
            }
            catch (Exception ex)
            {
                logger.ErrorWithDump(ex, "Failed to stop listening on port", receiveConfiguration.DumpMemoryOnCrash);
            }

            return Task.WhenAll(saving.Keys);
        }
    }
}
