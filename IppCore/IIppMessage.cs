/*
 * Contract for one IPP request or response: header fields, the four attribute groups, access to a
 * group by its tag, and serialization to a stream or to bytes.
 */
using System.IO;
using IppCore.Core;

namespace IppCore
{
    public interface IIppMessage
    {
        byte VersionMinor { get; set; }
        byte VersionMajor { get; set; }

        /// <summary>
        /// A request carries OperationId and a response carries StatusCode; both fill the same
        /// header field.
        /// </summary>
        OperationId? OperationId { get; set; }
        StatusCode? StatusCode { get; set; }
        int RequestId { get; set; }

        Stream Data { get; set; }

        IppGroup OperationAttributes { get; set; }
        IppGroup PrinterAttributes { get; set; }
        IppGroup JobAttributes { get; set; }
        IppGroup UnsupportedAttributes { get; set; }


        void AddAttribute(IppTag ippGroup, IppAttribute attribute);
        void AddCollection(IppTag ippGroup, IppCollection collection);

        IppGroup GetIppGroup(IppTag ippGroup);

        void Serialize(Stream outputStream);
        byte[] Serialize(bool shouldIncludeData = true);
    }
}
