/*
 * Contract for writing an IPP message to a stream or to a byte array.
 */
using System.IO;

namespace IppConverter.Interfaces
{
    internal interface IIppSerializer
    {
        void Serialize(IppMessage ipp, Stream outputStream);
        byte[] Serialize(IppMessage ipp, bool shouldIncludeData = true);
    }
}
