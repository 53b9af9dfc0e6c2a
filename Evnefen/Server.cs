/*
 * Accepts incoming sessions and keeps at most one live session per client name, replacing an older
 * session when the same name connects again. Start and Stop keep a usage count, so the socket
 * opens on the first Start and closes when the count returns to zero or the container disposes.
 * connectionLock guards the sessions map and the usage count. Sessions report their start and end
 * through callbacks passed in Create, and only the session currently mapped to a name can trigger
 * the disconnect callback for it.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Evnefen
{
    class Server : Peer, IServer
    {
        /// <summary>
        /// A copy of the keys taken under connectionLock, so enumerating it cannot race with
        /// sessions connecting or ending.
        /// </summary>
        public ICollection<string> Clients { get { lock (connectionLock) return new List<string>(sessions.Keys); } }
        /// <summary>
        /// The plain setting gives 365 × 20 = 7300 days, effectively no expiry. Otherwise the given
        /// value is used, or 4 hours by default.
        /// </summary>
        protected TimeSpan sessionLifeTime;
        protected Dictionary<string, ISession> sessions = new Dictionary<string, ISession>();
        protected readonly object connectionLock = new object();

        private readonly string address;
        private readonly Action<string> clientConnected;
        private readonly Action<string> clientDisconnected;
        private IThreadSafeSocket socket;
        private readonly string logInfo;
        /// <summary>
        /// Counts Start calls not yet matched by Stop. It is reset to 0 when listening stops for
        /// any reason.
        /// </summary>
        protected int usage;

        public Server(IEvnefenContainer container, string address, ConnectionSettings settings,
                      Action<string> clientConnected = null, Action<string> clientDisconnected = null,
                      TimeSpan? sessionLifeTime = null)
            : base(container, settings)
        {
            this.address = address;
            this.clientConnected = clientConnected;
            this.clientDisconnected = clientDisconnected;
            this.sessionLifeTime = settings.Security?.Encryption == Encryption.Plain
                ? TimeSpan.FromDays(365 * 20) : (sessionLifeTime ?? TimeSpan.FromHours(4));
            logInfo = "Server [" + Settings.LocalPeerName.String() + "] at [" + address + "]";
        }
        public bool Start()
        {
            lock (connectionLock)
            {
                // Only the first Start opens the socket, and later calls just raise the count, so
                // two Starts need two Stops.
                usage++;
                if (usage > 1)
                {
                    logger.Trace(string.Format("{0} usage up to [{1}].", logInfo, usage));
                    return true;
                }
                else if (!Listen())
                {
                    // A failed Listen undoes the increment, so the next Start tries again.
                    usage--;
                    return false;
                }
                else
                    return true;
            }
        }
        public bool Listen()
        {
            try
            {
                logger.Trace(logInfo + " is starting to listen for incoming connections.");
                socket = container.SocketFactory.CreateServerSocket(address, Settings.LocalPeerName, Create);
                logger.Info(logInfo + " started listening for incoming connections.");
            }
            catch (Exception ex)
            {
                logger.Error(ex, logInfo + " failed to create a server socket.");
                return false;
            }
            // Disposing the container stops listening even if Stop is never called.
            container.Disposing += StopListening;
            return true;
        }
        /// <summary>
        /// The socket calls this for each new remote socket. Each session gets the callbacks that
        /// keep the sessions map current and route received frames into Receive.
        /// </summary>
        private IReceiver Create(byte[] remoteSocketId)
        {
            logger.Trace(logInfo + " is responding to an incoming session initiation request.");
            return new ServerSession(remoteSocketId, Settings, SessionStarting,
                Receive, SessionEnding, socket, sessionLifeTime);
        }
        public void SessionStarting(string remotePeerName, ISession newSession)
        {
            ISession existingSession;
            lock (connectionLock)
            {
                sessions.TryGetValue(remotePeerName, out existingSession);
                // A session that reports its start twice changes nothing.
                if (existingSession == newSession)
                    return;
                sessions[remotePeerName] = newSession;
            }

            if (existingSession != null)
            {
                logger.Debug("Disconnecting old session for [" + remotePeerName + "] and replacing it with new one.");
                // The old session is killed outside the lock, so any callback it triggers cannot
                // wait on connectionLock held here.
                existingSession.Kill("A new session for address [" + remotePeerName + "] replaced this existing session.", alert: true);
            }
            else if (clientConnected != null)
                Task.Run(() => clientConnected?.Invoke(remotePeerName));
        }
        internal override void SessionEnding(string remotePeerName, ISession endingSession)
        {
            ISession existingSession;
            lock (connectionLock)
            {
                // Only the mapped session is removed, so when a replaced session ends later it
                // does not remove its successor.
                if (sessions.TryGetValue(remotePeerName, out existingSession)
                && existingSession == endingSession)
                    sessions.Remove(remotePeerName);
            }
            // The disconnect callback fires only when the ending session was the current one for
            // that name.
            if (existingSession == endingSession)
                clientDisconnected?.Invoke(remotePeerName);
        }
        public void Stop()
        {
            lock (connectionLock)
            {
                // The check usage > 0 keeps an extra Stop from driving the count negative.
                if (usage > 0 && --usage == 0)
                    StopListening();
                if (usage > 0)
                    logger.Trace(string.Format("{0} usage down to [{1}].", logInfo, usage));
            }
        }
        private void StopListening()
        {
            lock (connectionLock)
            {
                container.Disposing -= StopListening;
                usage = 0;
                // Completing disconnecting wakes requests waiting in Peer, and a fresh source is
                // created at the end for a later Start.
                disconnecting.SetResult(true);
                foreach (var session in sessions.Values)
                    session.Kill("Server is stopping.", alert: false);
                sessions.Clear();
                if (socket != null)
                    container.SocketFactory.Release(socket);
                socket = null;
                disconnecting = new TaskCompletionSource<bool>();
            }
            logger.Info(logInfo + " stopped listening for incoming connections, disconnecting any existing ones.");
        }
        /// <summary>
        /// A client counts as connected while a session is mapped to its name.
        /// </summary>
        public bool IsConnected(string clientId) => TryGetSession(clientId, out var _);
        protected override bool TryGetSession(string remotePeer, out ISession session)
        {
            lock (connectionLock)
                return sessions.TryGetValue(remotePeer, out session);
        }

        public Task<bool> TrySend<TMessage>(string clientId, string service, TMessage data)
            => base.TrySend(clientId, service, data);
        public Task<Request<TReply>> TryRequest<TRequest, TReply>(string clientId, string service, TRequest data, TimeSpan timeout)
            => base.TryRequest<TRequest, TReply>(clientId, service, data, timeout);

        protected override void HandleFailure(string remotePeer, string message)
        {
            lock (connectionLock)
            {
                // With no session for the name, nothing happens. Otherwise the session is killed
                // and removed under the lock.
                if (!sessions.TryGetValue(remotePeer, out var session))
                    return;
                session.Kill(message, alert: true);
                sessions.Remove(remotePeer);
            }
        }
    }
}
