/*
 * Runs a handshake as an ordered list of stages, each pairing an expected message with a function
 * that builds the reply. Evaluate checks each incoming message against the current stage, runs its
 * reply function and advances. Subclasses fill the list, and it may grow while a stage runs. A
 * HandshakeMismatch is thrown for an unexpected or surplus message.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Evnefen
{
    class HandshakeMismatch : Exception
    {
        public HandshakeMismatch(string message)
            : base(message)
        {
        }
    }
    class HandshakeProtocol
    {
        protected readonly SecuritySettings settings;
        private int currentHandshakeStage;
        protected readonly byte[] name = Extensions.Bytes("session");
        protected readonly byte[] version = Extensions.Bytes("1");
        protected List<HandshakeStage> handshakeStages = new List<HandshakeStage>(4);
        protected static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public bool HandshakeDone { get; private set; }
        public string Name = "";
        public IEncryptionHandler EncryptionHandler { get; protected set; }
        public byte[][] InitialMessage = new byte[0][];
        public HandshakeProtocol(SecuritySettings settings)
        {
            this.settings = settings;
        }
        public byte[][] Evaluate(byte[] message, List<byte[]> frames)
        {
            // The lock guards the stage index and the list, which a reply function may extend
            // while it runs.
            lock (handshakeStages)
            {
                if (HandshakeDone)
                    throw new HandshakeMismatch("No more handshake messages were expected.");
                var stage = handshakeStages[currentHandshakeStage];
                // A mismatch throws before the index moves, so the same stage is still expected
                // afterwards.
                if (!message.IsEqual(stage.ExpectedMessage))
                    throw new HandshakeMismatch("Received [" + message.FrameString() +
                        "] message, [" + stage.ExpectedMessage.String() + "] was expected.");
                // If GetReply throws, currentHandshakeStage is not advanced.
                var reply = stage.GetReply(frames);
                currentHandshakeStage++;
                // The count is read after GetReply, so stages the reply just appended keep the
                // handshake open: in the client, Welcome appends the protocol stages and
                // HandshakeDone stays false.
                if (currentHandshakeStage >= handshakeStages.Count)
                    HandshakeDone = true;
                return reply;
            }
        }
        protected class HandshakeData
        {
            public X509Chain Chain;
            public RSACryptoServiceProvider PrivateKey;
            public RSACryptoServiceProvider PublicKey;
            public byte[] Nonce;
            public KeyExchange KeyExchange;
        }
    }

    /// <summary>
    /// One step of a handshake: the message tag that must arrive next and the function that turns
    /// its frames into reply frames.
    /// </summary>
    class HandshakeStage
    {
        public byte[] ExpectedMessage;
        public Func<List<byte[]>, byte[][]> GetReply;
        public HandshakeStage(byte[] expectedMessage, Func<List<byte[]>, byte[][]> getReply)
        {
            this.ExpectedMessage = expectedMessage;
            this.GetReply = getReply;
        }
    }

}
