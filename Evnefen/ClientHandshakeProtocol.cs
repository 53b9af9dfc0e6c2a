/*
 * Runs the client side of the session handshake as a chain of stages that the base class walks
 * through one message at a time. The client first sends Hello with its name and version. The
 * server's Welcome picks a protocol, and the client then appends that protocol's stages. The plain
 * protocol only waits for Success. The symmetric-key protocol swaps signed nonces and certificate
 * chains, then signed key-exchange public keys, and ends by installing a
 * SymmetricEncryptionHandler built from the shared secret. The HandshakeData objects captured by
 * the stage lambdas carry nonces and keys from one stage to the next.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography;

namespace Evnefen
{
    class ClientHandshakeProtocol : HandshakeProtocol
    {
        private readonly string serverHost;
        private readonly Dictionary<SecurityProtocol, IEnumerable<HandshakeStage>> protocols = new Dictionary<SecurityProtocol, IEnumerable<HandshakeStage>>();
        private readonly Dictionary<SecurityProtocol, byte[]> initialResponse = new Dictionary<SecurityProtocol, byte[]>();
        public ClientHandshakeProtocol(SecuritySettings settings, string serverAddress) : base(settings)
        {
            // serverHost stays null when validation is off or the server is on the local machine,
            // and it is passed as null to the certificate check.
            if (settings.ValidateServerCertificateHost)
            {
                var host = new Uri(serverAddress).Host;
                if (host != "127.0.0.1" && host != "localhost")
                    serverHost = host;
            }
            // Both helpers are iterators, so their bodies, including setting EncryptionHandler and
            // creating the client nonce, run only when WelcomeReply enumerates the chosen one.
            protocols[SecurityProtocol.plain] = PlainHandshake();
            protocols[SecurityProtocol.symmetricKey] = SecureHandshake();
            InitialMessage = new byte[][] { SessionMessages.Bytes(SessionMessage.Hello), name, version };
            handshakeStages.Add(new HandshakeStage(SessionMessages.Bytes(SessionMessage.Welcome), WelcomeReply));
        }
        private byte[][] WelcomeReply(List<byte[]> frames)
        {
            Name = frames[0].String();
            // The server's choice must parse as a SecurityProtocol and match the configured one
            // exactly; anything else ends the handshake with a SecurityException.
            if (!Enum.TryParse<SecurityProtocol>(Name, out var protocol) || protocol != settings.Protocol)
                throw new SecurityException($"Security protocol [{Name}] requested by server is " +
                    $"not supported, only [{settings.Protocol}] is supported.");
            // AddRange enumerates the iterator first, which for symmetricKey stores the nonce in
            // initialResponse, so the check below finds it.
            handshakeStages.AddRange(protocols[protocol]);
            if (initialResponse.ContainsKey(protocol))
                return new byte[][] { SessionMessages.Bytes(SessionMessage.Handshake), Extensions.Bytes(Name), initialResponse[protocol] };
            return new byte[][] { SessionMessages.Bytes(SessionMessage.Handshake), Extensions.Bytes(Name) };
        }
        private IEnumerable<HandshakeStage> PlainHandshake()
        {
            EncryptionHandler = new NoEncryptionHandler();
            yield return new HandshakeStage(SessionMessages.Bytes(SessionMessage.Success),
                _ => new byte[0][]);
        }
        private IEnumerable<HandshakeStage> SecureHandshake()
        {
            logger.Trace("Loading certificate chain for client certificate with thumbprint " + settings.CertificateThumbprint + ".");
            var clientHandshake = new HandshakeData
            {
                Chain = Security.GetVerifiedCertificateChain(settings.CertificateStoreName, settings.CertificateThumbprint)
            };
            // The first chain element is the client's own certificate, and its private key signs
            // the server's nonce and the key-exchange key.
            clientHandshake.PrivateKey = (RSACryptoServiceProvider)clientHandshake.Chain.ChainElements[0].Certificate.PrivateKey;

            clientHandshake.Nonce = new byte[16];
            using (var rng = new RNGCryptoServiceProvider())
                rng.GetBytes(clientHandshake.Nonce);
            initialResponse[SecurityProtocol.symmetricKey] = clientHandshake.Nonce;
            var serverHandshake = new HandshakeData();
            yield return new HandshakeStage(SessionMessages.Bytes(SessionMessage.Challenge),
                certificateFrames => CertificateValidation(certificateFrames, clientHandshake, serverHandshake));
            yield return new HandshakeStage(SessionMessages.Bytes(SessionMessage.Challenge),
                keyExchangeFrames => KeyExchange(keyExchangeFrames, clientHandshake, serverHandshake));
            yield return new HandshakeStage(SessionMessages.Bytes(SessionMessage.Success),
                _ => new byte[0][]);
        }
        private byte[][] CertificateValidation(List<byte[]> certificateFrames, HandshakeData clientHandshake, HandshakeData serverHandshake)
        {
            logger.Trace("Verifying server certificate chain and nonce signature.");
            // Frame layout is signature first, certificates in the middle, nonce last: with 4
            // frames, frames 1 and 2 are the certificates.
            var certificates = certificateFrames.GetRange(1, certificateFrames.Count - 2);
            serverHandshake.Nonce = certificateFrames.Last();
            var serverSignature = certificateFrames.First();
            // The server's signature must cover the client's nonce, which proves the server holds
            // the key of the certificate it presents.
            serverHandshake.PublicKey = Security.VerifyRemoteCertificateAndSignature(certificates, clientHandshake.Nonce,
                serverSignature, serverHost);
            logger.Debug("Server certificate chain and nonce signature verified, replying with client certificate chain and nonce signature.");
            var response = new byte[clientHandshake.Chain.ChainElements.Count + 2][];
            response[0] = SessionMessages.Bytes(SessionMessage.Response);
            // The client signs the server's nonce in turn, and sends its chain after the Response
            // tag and the signature.
            response[1] = clientHandshake.PrivateKey.SignData(serverHandshake.Nonce, "SHA256");
            for (int i = 0; i < clientHandshake.Chain.ChainElements.Count; i++)
                response[i + 2] = clientHandshake.Chain.ChainElements[i].Certificate.RawData;
            return response;
        }
        private byte[][] KeyExchange(List<byte[]> keyExchangeFrames, HandshakeData clientHandshake, HandshakeData serverHandshake)
        {
            var keyExchange = new KeyExchange();
            var otherPublicKey = keyExchangeFrames[1];
            // The server signed its key-exchange public key followed by the client nonce, which
            // ties the key to this handshake.
            if (!serverHandshake.PublicKey.VerifyData(otherPublicKey.Append(clientHandshake.Nonce), "SHA256", keyExchangeFrames[0]))
                throw new SecurityException($"Invalid session key signature.");
            // EncryptionHandler is replaced before the reply is returned.
            EncryptionHandler = new SymmetricEncryptionHandler(keyExchange.SharedSecretKey(otherPublicKey, (byte)settings.Encryption));
            // The client's own key-exchange public key is signed together with the server nonce,
            // mirroring the server's signature.
            var signature = clientHandshake.PrivateKey.SignData(keyExchange.PublicKey.Append(serverHandshake.Nonce), "SHA256");
            return new byte[][] { SessionMessages.Bytes(SessionMessage.Response), signature, keyExchange.PublicKey };
        }
    }
}
