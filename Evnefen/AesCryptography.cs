/*
 * Encrypts and decrypts byte arrays with AES-GCM from BouncyCastle under one fixed key, and each
 * result carries its own nonce. Encrypt draws a fresh random 16-byte nonce on every call and
 * writes the nonce, the ciphertext and a 128-bit tag into one array. Decrypt reads the nonce back
 * from the first 16 bytes and checks the tag. The random source is the only state the class
 * disposes.
 */
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace Evnefen
{
    class AesCryptography : IDisposable
    {
        private readonly byte[] key;
        private const int initializationVectorSize = 16;
        private const int macBitSize = 128;
        private RNGCryptoServiceProvider random;
        public AesCryptography(byte[] key)
        {
            this.key = key;
            random = new RNGCryptoServiceProvider();
        }
        public byte[] Encrypt(byte[] message)
        {
            var initializationVector = new byte[initializationVectorSize];
            random.GetBytes(initializationVector);
            var cipher = new GcmBlockCipher(new AesEngine());
            cipher.Init(true, new AeadParameters(new KeyParameter(key), macBitSize, initializationVector));
            // Output holds 16 nonce bytes, then the message, then the 16-byte tag: a 10-byte
            // message gives 16 + 10 + 16 = 42 bytes.
            var encryptedMessage = new byte[cipher.GetOutputSize(message.Length) + initializationVectorSize];
            Array.Copy(initializationVector, encryptedMessage, initializationVectorSize);
            int cipherLeftLength = cipher.ProcessBytes(message, 0, message.Length, encryptedMessage, initializationVectorSize);
            // DoFinal writes any remaining ciphertext plus the tag straight after what
            // ProcessBytes wrote.
            cipher.DoFinal(encryptedMessage, initializationVectorSize + cipherLeftLength);
            return encryptedMessage;
        }
        public byte[] Decrypt(byte[] encryptedMessage)
        {
            var initializationVector = new byte[initializationVectorSize];
            Array.Copy(encryptedMessage, initializationVector, initializationVectorSize);
            var cipher = new GcmBlockCipher(new AesEngine());
            cipher.Init(false, new AeadParameters(new KeyParameter(key), macBitSize, initializationVector));
            // GetOutputSize subtracts the tag, so a 42-byte blob gives 42 − 16 − 16 = 10 plaintext
            // bytes.
            var message = new byte[cipher.GetOutputSize(encryptedMessage.Length - initializationVectorSize)];
            var cypherTextLength = cipher.ProcessBytes(encryptedMessage, initializationVectorSize, encryptedMessage.Length - initializationVectorSize, message, 0);
            // DoFinal checks the tag here, so BouncyCastle GCM throws on an altered blob or a
            // wrong key instead of returning plaintext.
            cipher.DoFinal(message, cypherTextLength);
            return message;
        }
        public void Dispose()
        {
            random?.Dispose();
            random = null;
        }
    }
}
