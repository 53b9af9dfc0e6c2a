/*
 * Carries typed messages and request/reply exchanges over sessions to named remote peers. Receive
 * decodes a header frame and dispatches on its type. Requests and messages go to handlers found
 * through the container, replies and errors complete pending requests, and failures end the
 * session. Outgoing requests get an Interlocked correlation id and wait in the requests map for a
 * matching Reply or Error. One timeout task covers both sending and waiting. Subclasses supply
 * sessions and failure handling, and complete disconnecting so that every waiting request stops
 * waiting.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Evnefen
{
    abstract class Peer
    {
        /// <summary>
        /// The text begins with "CouldNotReply", which ParseError on the requesting side uses to
        /// tell a lost reply from a failed one.
        /// </summary>
        private static readonly byte[] couldNotReply =
            Extensions.Bytes(RequestResult.CouldNotReply.ToString() + " - disconnected from peer before producing a reply");

        /// <summary>
        /// Completed by a subclass when it drops its sessions, which wakes any request or handler
        /// still waiting.
        /// </summary>
        protected TaskCompletionSource<bool> disconnecting = new TaskCompletionSource<bool>();
        protected readonly IEvnefenContainer container;
        /// <summary>
        /// Pending outgoing requests keyed by correlation id; an entry is removed when its reply or
        /// error arrives, when sending the request fails, or at its timeout or disconnect.
        /// </summary>
        private readonly ConcurrentDictionary<int, TaskCompletionSource<Reply>> requests
            = new ConcurrentDictionary<int, TaskCompletionSource<Reply>>();
        private readonly Dictionary<MessageType, Action<string, MessageHeader, List<byte[]>>> messageHandlers
            = new Dictionary<MessageType, Action<string, MessageHeader, List<byte[]>>>();
        private int correlationId;

        public ConnectionSettings Settings { get; }
        protected Peer(IEvnefenContainer container, ConnectionSettings settings)
        {
            this.container = container;
            this.Settings = settings;
            messageHandlers[MessageType.Message] = MessageHandler;
            messageHandlers[MessageType.Request] = RequestHandler;
            messageHandlers[MessageType.Reply] = ReplyHandler;
            messageHandlers[MessageType.Error] = ErrorHandler;
            messageHandlers[MessageType.Failure] = FailureHandler;

        }
        /// <summary>
        /// The first id is 1, and ids are unique across threads; message ids come from the same
        /// counter.
        /// </summary>
        private int NextMessageId => Interlocked.Increment(ref correlationId);
        internal abstract void SessionEnding(string remotePeer, ISession session);
        protected abstract void HandleFailure(string remotePeer, string message);
        protected abstract bool TryGetSession(string remotePeer, out ISession session);
        protected static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        public void Receive(string remotePeer, List<byte[]> frames)
        {
            // Pop takes the first frame as the header, and what is left is the payload for the
            // handler.
            var headerFrame = frames.Pop();
            MessageHeader header;
            try
            {
                header = container.Serializer.Deserialize<MessageHeader>(headerFrame);
            }
            catch (Exception ex)
            {
                // Id 0 is used because the sender's correlation id is unknown when the header
                // cannot be read, and failure: true also tears the session down.
                Error(remotePeer, "Failed to deserialize incoming message header [" +
                    headerFrame.String() + "], protocol failure, disconnecting.", 0, ex, true);
                return;
            }
            if (header == null || !header.IsValid)
            {
                Error(remotePeer, "Invalid incoming message header [" +
                    headerFrame.String() + "], protocol failure, disconnecting.", 0, null, true);
                return;
            }
            logger.Trace(string.Format("[{0}] Trying to process incoming message: type [{1}], correlationId [{2}], address [{3}].",
                remotePeer, header.Type, header.Id, header.Service), remotePeer);
            messageHandlers[header.Type](remotePeer, header, frames);
        }
        /// <summary>
        /// Info is used for plain errors, Warn when an exception is attached, and Error for
        /// protocol failures. The exception text is appended so the remote peer sees why, and every
        /// inner exception is listed when it is an AggregateException.
        /// </summary>
        private async void Error(string remotePeer, string message, int id, Exception exception = null, bool failure = false)
        {
            var level = failure
                ? NLog.LogLevel.Error
                : exception == null ? NLog.LogLevel.Info : NLog.LogLevel.Warn;
            if (exception == null)
                logger.Log(level, "[" + remotePeer + "] " + message);
            else
            {
                logger.Log(level, exception, "[" + remotePeer + "] " + message);
                if (exception is AggregateException aggregate)
                {
                    aggregate = aggregate.Flatten();
                    message = aggregate.InnerExceptions.Aggregate(message,
                        (m, e) => m + " " + e.GetType().Name + ": " + e.Message);
                }
                else
                    message = message + " " + exception.GetType().Name + ": " + exception.Message;
            }

            // The reply reuses the original id, so a remote request waiting on that id receives it
            // as its error.
            var header = new MessageHeader(failure ? MessageType.Failure : MessageType.Error, id, "");
            await TrySend(remotePeer, header, message.Bytes()).ConfigureAwait(continueOnCapturedContext: false);
            // The session is ended only after the Failure frame has been sent, so the peer is told
            // the reason first.
            if (failure)
                HandleFailure(remotePeer, "Incoming message violated messaging protocol, ending communication.");
        }
        public void MessageHandler(string remotePeer, MessageHeader header, List<byte[]> payload)
        {
            if (!container.HandlerProvider.TryGetHandler(header.Service, out MessageHandler handler))
            {
                Error(remotePeer, "Failed to process incoming message, " +
                    "no handler found for address [" + header.Service + "].", header.Id);
                return;
            }
            // The first payload frame is deserialized, and the remaining frames go to the handler
            // alongside it.
            var payloadFrame = payload.Pop();
            object request;
            try
            {
                request = container.Serializer.Deserialize(payloadFrame, handler.DataType);
            }
            catch (Exception ex)
            {
                Error(remotePeer, $"Failed to process incoming message, could not deserialize payload [{payloadFrame.String()}] " +
                    $"into [{handler.DataType}] datatype required by handler for address [{header.Service}].", header.Id, ex);
                return;
            }
            handler.Handle(request, payload);
        }
        private async void RequestHandler(string remotePeer, MessageHeader requestHeader, List<byte[]> payload)
        {
            if (!container.HandlerProvider.TryGetHandler(requestHeader.Service, out RequestHandler handler))
            {
                Error(remotePeer, "Failed to process incoming request, " +
                    "no handler found for address [" + requestHeader.Service + "].", requestHeader.Id);
                return;
            }
            var requestFrame = payload.Pop();
            object request = null;
            byte[] replyFrame;
            try
            {

                request = container.Serializer.Deserialize(requestFrame, handler.DataType);
                var gettingReply = handler.GetReply(request, payload);

                // If the await yields true, the code treats the peer as gone before the handler
                // finished, and sends the CouldNotReply error text.
                if (await disconnecting.Task.Before(gettingReply, true).ConfigureAwait(continueOnCapturedContext: false))
                {
                    logger.Info("[" + remotePeer + "] Disconnected from peer before producing a reply for request [" + requestHeader.Service + "], failing it.");
                    TrySend(remotePeer, new MessageHeader(MessageType.Error, requestHeader.Id, ""), couldNotReply);
                    return;
                }

                // Result is read only after the wait above.
                replyFrame = container.Serializer.Serialize(gettingReply.Result);
            }
            catch (Exception ex)
            {
                // request is still null only if deserialization threw, which tells a bad payload
                // apart from a failing handler.
                Error(remotePeer, request == null
                    ? $"Failed to process incoming request, could not deserialize payload [{requestFrame.String()}] " +
                    $"into [{ handler.DataType}] datatype required by handler for address [{requestHeader.Service}]."
                    : $"Failed to produce a reply for an incoming request addressed to [{requestHeader.Service}].",
                    requestHeader.Id, ex);
                return;
            }
            if (!await TrySend(remotePeer, new MessageHeader(MessageType.Reply, requestHeader.Id, ""), replyFrame).ConfigureAwait(continueOnCapturedContext: false))
                logger.Info("[" + remotePeer + "] Failed to send back a reply for an incoming request addressed to [" +
                    requestHeader.Service + "].");
        }
        private void ReplyHandler(string remotePeer, MessageHeader header, List<byte[]> payload)
        {
            // TryRemove makes completion happen once: a reply that arrives after the timeout or
            // disconnect cleanup finds no entry and is reported back as unknown.
            if (requests.TryRemove(header.Id, out var requestCompletionSource))
                requestCompletionSource.SetResult(new Reply(value: payload));
            else
                Error(remotePeer, $"A reply to an unknown request id [{header.Id}] received.", header.Id);
        }
        private void ErrorHandler(string remotePeer, MessageHeader header, List<byte[]> payload)
        {
            // Unlike an unknown reply, an unmatched error is only logged, so two peers do not keep
            // sending errors back and forth.
            if (requests.TryRemove(header.Id, out var requestCompletionSource))
                requestCompletionSource.SetResult(new Reply(null, error: payload[0].String()));
            else
                logger.Info("[" + remotePeer + "] Received error message from remote peer: [" + payload.FrameString() + "]");
        }
        protected virtual void FailureHandler(string remotePeer, MessageHeader header, List<byte[]> payload)
        {
            logger.Error("[" + remotePeer + "] Disconnecting, received failure message from remote peer: [" + payload.FrameString() + "]");
            HandleFailure(remotePeer, "Received a failure message from remote peer reporting a violation of messaging protocol, ending session.");
        }
        protected Task<bool> TrySend<TMessage>(string remotePeer, string service, TMessage data)
        {
            var header = new MessageHeader(MessageType.Message, NextMessageId, service);
            logger.Trace("[" + remotePeer + "] Sending a message to service [" + service + "].");
            return TrySend(remotePeer, header, container.Serializer.Serialize(data));
        }
        private async Task<bool> TrySend(string remotePeer, MessageHeader header, byte[] data)
        {
            ISession previous = null;
            // If sending fails, a retry happens only when TryGetSession now returns a different
            // session, such as a reconnect. The loop ends when the same session or none comes
            // back.
            while (TryGetSession(remotePeer, out var session) && session != previous)
            {
                if (await session.TrySend(container.Serializer.Serialize(header), data).ConfigureAwait(continueOnCapturedContext: false))
                    return true;
                previous = session;
            }
            logger.Info("[" + remotePeer + "] Could not send message to [" + header.Service + "], peer is not reachable.");
            return false;
        }
        protected async Task<Request<TReply>> TryRequest<TRequest, TReply>(string remotePeer, string service, TRequest data, TimeSpan timeoutPeriod)
        {
            // The timer starts before sending and is shared with the reply wait, so a 5-second
            // timeout with 2 seconds spent sending leaves 3 seconds for the reply.
            var timeout = Task.Delay(timeoutPeriod);
            var request = await TryRequest(remotePeer, service, timeout, container.Serializer.Serialize(data)).ConfigureAwait(continueOnCapturedContext: false);
            // null means the request never went out, or its sending was cut short by the timeout
            // or a disconnect.
            if (request == null)
                return Request<TReply>.CouldNotSend;
            if (!await GetReply(remotePeer, service, request, timeout).ConfigureAwait(continueOnCapturedContext: false))
                return Request<TReply>.CouldNotReply;
            var response = request.Result;
            if (!String.IsNullOrEmpty(response.Error))
                return ParseError<TReply>(remotePeer, service, response.Error);

            try
            {
                // Only the first reply frame is deserialized into TReply.
                var result = (TReply)container.Serializer.Deserialize(response.Value[0], typeof(TReply));
                return new Request<TReply>(RequestResult.Succeeded, result);
            }
            catch (Exception ex)
            {
                logger.Warn(ex, $"[{remotePeer}] Could not deserialize reply [{response.Value[0].String()}] into" +
                    $"[{typeof(TReply)}] datatype required by handler for [{service}].");
                return Request<TReply>.Failed;
            }
        }
        /// <summary>
        /// Returns the task that completes with the reply, or null if the request could not be
        /// sent.
        /// </summary>
        private async Task<Task<Reply>> TryRequest(string remotePeer, string service, Task timeout, params byte[][] data)
        {
            ISession previous = null;
            var id = NextMessageId;
            var header = container.Serializer.Serialize(new MessageHeader(MessageType.Request, id, service));
            var request = new TaskCompletionSource<Reply>();
            // The entry is added before sending so that a reply arriving at once can already find
            // it.
            requests[id] = request;
            // The entry goes once the reply, the timeout or the disconnect comes, whichever is first.
            Task.WhenAny(request.Task, timeout, disconnecting.Task).ContinueWith(_ => requests.TryRemove(id, out _));
            while (TryGetSession(remotePeer, out var session) && session != previous)
            {
                var sending = session.TrySend(header, data);
                // Sending itself is raced against the timeout and disconnect, and losing that race
                // gives up on the request.
                if (!await GetReply(remotePeer, service, sending, timeout).ConfigureAwait(continueOnCapturedContext: false))
                    return null;
                if (sending.Result)
                    return request.Task;
                previous = session;
            }
            logger.Info("[" + remotePeer + "] Could not send request to [" + service + "], peer is not reachable.");
            // Sending failed on every session, so the entry is removed at once rather than at
            // timeout.
            requests.TryRemove(id, out request);
            return null;
        }
        /// <summary>
        /// True only when request finishes before timeout and disconnecting, and a true result says
        /// nothing about whether the request succeeded.
        /// </summary>
        private async Task<bool> GetReply(string remotePeer, string service, Task request, Task timeout)
        {
            var task = await Task.WhenAny(request, timeout, disconnecting.Task).ConfigureAwait(continueOnCapturedContext: false);
            if (task == request)
                return true;
            logger.Info("[" + remotePeer + "] Could not execute request for [" + service + "] before " +
                (task == timeout ? "timeout" : "disconnecting from peer") + ".");
            if (task == disconnecting.Task)
                // Yield this thread here to allow disconnecting procedures started by 'disconnecting.SetResult()' finish 
                // before returning 'CouldNotReply' to the requester, this is just so that clients that request a disconnect
                // before issuing a request, or clients that request a reconnect and then retry a request in the same thread,
                // are guaranteed to know that the session has ended by the time 'CouldNotReply' is returned.
                await Task.Yield();
            return false;
        }
        private static Request<TReply> ParseError<TReply>(string remotePeer, string service, string error)
        {
            // The prefix matches couldNotReply, which RequestHandler sends when the peer
            // disconnected before its handler answered.
            if (error.StartsWith(RequestResult.CouldNotReply.ToString()))
            {
                logger.Info("[" + remotePeer + "] Disconnected from peer before getting a reply for request [" +
                    service + "], failing it.");
                return Request<TReply>.CouldNotReply;
            }
            logger.Warn("[" + remotePeer + "] Request processing failed on remote peer for [" +
                service + "], error: " + error);
            return new Request<TReply>(RequestResult.Failed, default(TReply), error);
        }

        /// <summary>
        /// An incoming reply: Value holds the payload frames on success, and Error holds the remote
        /// error text otherwise.
        /// </summary>
        class Reply
        {
            public readonly List<byte[]> Value;
            public readonly string Error;

            public Reply(List<byte[]> value, string error = null)
            {
                this.Value = value;
                this.Error = error;
            }
        }
    }
}
