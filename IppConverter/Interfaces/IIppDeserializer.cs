/*
 * Contract for reading an IPP request or response from a stream.
 */
using System.IO;

namespace IppConverter.Interfaces
{
    internal interface IIppDeserializer
    {
        IppMessage Parse(Stream stream, bool isServerResponse = false);
    }
}
