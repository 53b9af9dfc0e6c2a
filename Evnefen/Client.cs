/*
 * Maintains a client's single session to one server and keeps it alive. TryConnect builds a
 * ClientSession, waits for it to become ready, and retries until it connects, is told to stop, or
 * the client is disconnecting. SessionEnding reacts to a broken session, and SessionLifeTimeEnding
 * reacts to the lifetime timer by opening a replacement session before the current one expires.
 * The Session, Connecting and sessionLifeTimeEnding fields are shared, so they are only changed
 * under connectionLock. While Connecting is non-null, a connect attempt is running and both
 * session callbacks do nothing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Evnefen {
    internal class Client : ClientBase {
        readonly bool keepAlive;
        internal ClientSession Session;
        Timer sessionLifeTimeEnding;
        readonly TimeSpan reconnectTimeBeforeSessionLifeTimeEnds;
        readonly TimeSpan heartbeatTimeout;
        int connectionAttempt;

        public override string ServerAddress { get; }
        public override string ServerName => Session?.RemotePeerName;

        internal Client(
            IEvnefenContainer container,
            string serverAddress,
            ConnectionSettings settings,
            ConnectionLost connectionLost = null,
            TimeSpan? heartbeatTimeout = null,
            bool keepAlive = true) : base(container, settings, connectionLost) {
            this.keepAlive = keepAlive;
            ServerAddress = serverAddress;
            var salt = new byte[4];
            Array.Copy(Settings.LocalPeerName, salt, Math.Min(Settings.LocalPeerName.Length, 4));
            // The seed is the first four bytes of the local peer name, so a given peer always gets
            // the same margin, while different peers spread their renewals apart. Next(240) yields
            // 0..239, so the margin is 60..299 seconds.
            reconnectTimeBeforeSessionLifeTimeEnds =
                TimeSpan.FromSeconds(60 + new Random(BitConverter.ToInt32(salt, 0)).Next(240));
            this.heartbeatTimeout = heartbeatTimeout ?? TimeSpan.FromMinutes(2);
        }

        protected override async Task<bool> TryConnect() {
            logger.Debug(
                $"{name} is trying to connect to [{ServerAddress}], attempt [{connectionAttempt + 1}]");

            // When backOffBetweenReconnects is set, a random delay before each attempt after the
            // first stops many clients from retrying in step.
            if (backOffBetweenReconnects) {
                await BackOff(connectionAttempt).ConfigureAwait(false);
            }

            ++connectionAttempt;
            ClientSession newSession = null;
            try {
                bool stopReconnecting = false;
                do {
                    try {
                        newSession = new ClientSession(ServerAddress, Settings,
                            Receive, SessionEnding, container.SocketFactory, heartbeatTimeout);
                    }
                    catch (Exception e) {
                        logger.Error(e,
                            "Cannot create client session because connection of client socket throws exception.");
                        logger.Info(
                            $"Connection attempt will be retried every [{heartbeatTimeout.TotalSeconds}] seconds");
                        // The continue below jumps to the loop condition, so when keepAlive is
                        // false a failed socket connection ends the attempt after this delay.
                        await Task.Delay(heartbeatTimeout).ConfigureAwait(false);
                        continue;
                    }

                    // The attempt succeeds only if IsReady finishes first and returns true; a
                    // disconnect or ConnectionAttemptTimeout ends the wait without a session.
                    Task task = await Task.WhenAny(newSession.IsReady, disconnecting.Task,
                            Task.Delay(Settings.ConnectionAttemptTimeout))
                        .ConfigureAwait(false);
                    if (task == newSession.IsReady && newSession.IsReady.Result) {
                        lock (connectionLock) {
                            // This is checked again under the lock, so a disconnect that races
                            // with the handshake does not install a session; that session is then
                            // killed below.
                            if (!disconnecting.Task.IsCompleted) {
                                Session = newSession;
                                Connected();
                                sessionLifeTimeEnding?.Dispose();
                                sessionLifeTimeEnding = null;

                                if (Settings.Security?.Encryption == Encryption.Plain) {
                                    //encrypted sessions must be rebuilt periodically as their session 
                                    //key expires or `nonce reused attack` can decrypt your messages
                                    logger.Debug("Session lifetime is ignored and the session will not expire");
                                }
                                else {
                                    // The timer fires one margin before expiry so a new session is
                                    // ready in time. For example, a one-hour lifetime with a 120 s
                                    // margin fires after 58 minutes. A lifetime no longer than the
                                    // margin fires at the lifetime itself.
                                    TimeSpan lifetime = Session.LifeTime > reconnectTimeBeforeSessionLifeTimeEnds
                                        ? Session.LifeTime.Subtract(reconnectTimeBeforeSessionLifeTimeEnds)
                                        : Session.LifeTime;
                                    sessionLifeTimeEnding = new Timer(o => {
                                        SessionLifeTimeEnding(newSession);
                                    }, null, lifetime, Timeout.InfiniteTimeSpan);
                                }

                                // Resets the back-off so the next reconnect after a drop starts
                                // without delay.
                                connectionAttempt = 0;
                                return true;
                            }
                        }
                    }

                    newSession.Kill("Connection attempt timed out.");

                    stopReconnecting = newSession.StopReconnecting;
                } while (keepAlive && !disconnecting.Task.IsCompleted && !stopReconnecting);

                logger.Info(
                    $"{name} {(disconnecting.Task.IsCompleted ? "stopped trying to" : "could not")} connect to [{ServerAddress}].");
            }
            catch (Exception e) {
                logger.Error(e, $"{name} failed to connect to [{ServerAddress}].");
                newSession?.Kill("Connection attempt failed.", true);
            }

            lock (connectionLock) {
                // Clearing Connecting lets later session callbacks start new attempts. This is
                // only reached on failure.
                Connecting = null;
            }

            return false;
        }

        /// <summary>
        /// Waits a random whole number of seconds in [0, min(attempt,30)*10). For example, attempt
        /// 3 waits 0..29 s, and from attempt 30 onward the wait is at most 299 s. The first attempt
        /// (0) does not wait.
        /// </summary>
        private static async Task BackOff(int attempt) {
            if (attempt == 0) return;
            var secs = attempt > 30 ? 30 : attempt;
            var next = new Random().Next(0, secs * 10);
            logger.Info($"Attempt {attempt + 1} Wating for {next} seconds");
            await Task.Delay(TimeSpan.FromSeconds(next)).ConfigureAwait(false);
        }

        internal override void SessionEnding(string remotePeer, ISession endingSession) {
            ConnectionLost temp;
            Task<bool> connecting;

            lock (connectionLock) {
                // A session that has already been replaced, or an end reported while a connect
                // attempt is running, is ignored.
                if (Session != endingSession || Connecting != null) {
                    return;
                }

                if (Session.StopReconnecting) {
                    logger.Warn($"{name} connection to [{ServerAddress}] was broken, no reconnect attempts will be made.");
                    DropConnection();
                }
                else if (!keepAlive) {
                    DropConnection();
                }
                else {
                    sessionLifeTimeEnding?.Dispose();
                    sessionLifeTimeEnding = null;
                    Session = null;

                    logger.Debug($"{name} is trying to reconnect to [{ServerAddress}].");
                    // The new attempt is stored in Connecting under the lock, so concurrent
                    // callbacks see it and back off.
                    Connecting = TryConnect();
                }

                connecting = Connecting;
                temp = connectionLost;
            }

            // The handler runs outside the lock and receives the reconnect task, if there is one,
            // so it can await the outcome.
            temp?.Invoke(connecting);
        }

        internal async void SessionLifeTimeEnding(ISession endingSession) {
            Task<bool> connecting;

            lock (connectionLock) {
                if (Connecting != null || Session != endingSession) {
                    return;
                }

                logger.Debug(
                    $"{name} session lifetime with [{ServerAddress}] will run out in {reconnectTimeBeforeSessionLifeTimeEnds.TotalSeconds} seconds. " +
                    "Establishing a new session to avoid connection outage when the old one is dropped by the server.");
                // Session is still the old one while the replacement connects. On success
                // TryConnect overwrites Session.
                connecting = Connecting = TryConnect();
            }

            // This succeeds only if a new session is ready within the margin. Otherwise the old
            // session is dropped and listeners are told about the loss.
            if (await connecting.Before(reconnectTimeBeforeSessionLifeTimeEnds).ConfigureAwait(false)) {
                endingSession.Kill("Lifetime of this session was running out, a new session was established to replace it.", false);
            }
            else {
                lock (connectionLock) {
                    // Session is only cleared if nothing has replaced it in the meantime.
                    if (Session == endingSession) {
                        Session = null;
                    }
                }

                endingSession.Kill("Lifetime of this session ran out.", false);
                connectionLost?.Invoke(connecting);
            }
        }

        public override Task<bool> TrySend<TMessage>(string service, TMessage data) {
            return TrySend(ServerAddress, service, data);
        }

        /// <summary>
        /// remotePeer is ignored: a client only ever has the one server session.
        /// </summary>
        protected override bool TryGetSession(string remotePeer, out ISession session) {
            session = Session;
            return session != null;
        }

        public override Task<Request<TReply>> TryRequest<TRequest, TReply>(string service, TRequest data,
            TimeSpan timeout) {
            return TryRequest<TRequest, TReply>(ServerAddress, service, data, timeout);
        }

        /// <summary>
        /// The lifetime timer is disposed first, so it cannot start a renewal for a session that is
        /// being killed.
        /// </summary>
        protected override void DropConnection() {
            lock (connectionLock) {
                sessionLifeTimeEnding?.Dispose();
                sessionLifeTimeEnding = null;

                Session?.Kill("Client is disconnecting.");
                Session = null;

                base.DropConnection();
            }
        }
    }
}
