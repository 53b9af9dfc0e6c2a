/*
 * Pass-through handler for the plain protocol: wrapping and unwrapping return the input, and both
 * try-calls report success.
 */
using System.Collections.Generic;

namespace Evnefen
{
    class NoEncryptionHandler : IEncryptionHandler
    {
        public byte[] Wrap(byte[] message) => message;

        public byte[] Unwrap(byte[] message) => message;

        public bool TryWrap(byte[][] frames, int startIndex) => true;
        public bool TryUnwrap(List<byte[]> frames) => true;
        public void Dispose() { }
    }
}
