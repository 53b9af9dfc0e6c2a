/*
 * Holds one IPP message: the version bytes, and either an operation id (request) or a status code
 * (response). It also holds the request id, attribute groups keyed by group tag, and the stream
 * carrying the document data after the attributes. Parse and both Serialize methods create a new
 * IppDeserializer or IppSerializer for each call and hand the message to it. The group properties,
 * AddAttribute, AddCollection and GetIppGroup all work on the same IppGroups dictionary, so a
 * group set through one is visible through the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using IppCore;
using IppCore.Core;

namespace IppConverter
{
    /// <summary>
    ///     Object representing Ipp message
    /// </summary>
    public class IppMessage : IIppMessage
    {
        /// <summary>
        ///     Collection of ipp groups
        /// </summary>
        public Dictionary<IppTag, IppGroup> IppGroups { get; }

        /// <summary>
        ///     IPP version minor
        /// </summary>
        public byte VersionMinor { get; set; }

        /// <summary>
        ///     IPP version major
        /// </summary>
        public byte VersionMajor { get; set; }

        /// <summary>
        ///     OperationId in Request
        /// </summary>
        public OperationId? OperationId { get; set; }

        /// <summary>
        ///     StatusCode in answer
        /// </summary>
        public StatusCode? StatusCode { get; set; }

        /// <summary>
        ///     Id of this request
        /// </summary>
        public int RequestId { get; set; }

        /// <summary>
        ///     Rest of data of the Http Message
        /// </summary>
        public Stream Data { get; set; }

        /// <summary>
        ///     Attributes which tell the printer how to process the request
        /// </summary>
        public IppGroup OperationAttributes
        {
            get
            {
                // Returns null rather than throwing when the group is absent. The other group
                // properties and GetIppGroup follow the same rule.
                return IppGroups.ContainsKey(IppTag.OperationAttributesTag) ? IppGroups[IppTag.OperationAttributesTag] : null;
            }
            // The indexer adds or replaces the entry. Setting null keeps the key with a null
            // value, which ToString prints as a bare tag and the serializer skips.
            set { IppGroups[IppTag.OperationAttributesTag] = value; }
        }

        /// <summary>
        ///     Attributes describing printer capabilities
        /// </summary>
        public IppGroup PrinterAttributes
        {
            get
            {
                return IppGroups.ContainsKey(IppTag.PrinterAttributesTag) ? IppGroups[IppTag.PrinterAttributesTag] : null;
            }
            set { IppGroups[IppTag.PrinterAttributesTag] = value; }
        }

        /// <summary>
        ///     Attributes describing print job
        /// </summary>
        public IppGroup JobAttributes
        {
            get
            {
                return IppGroups.ContainsKey(IppTag.JobAttributesTag) ? IppGroups[IppTag.JobAttributesTag] : null;
            }
            set { IppGroups[IppTag.JobAttributesTag] = value; }
        }

        /// <summary>
        ///     Attributes unsupported by the current printer
        /// </summary>
        public IppGroup UnsupportedAttributes
        {
            get
            {
                return IppGroups.ContainsKey(IppTag.UnsupportedAttributesTag) ? IppGroups[IppTag.UnsupportedAttributesTag] : null;
            }
            set { IppGroups[IppTag.UnsupportedAttributesTag] = value; }
        }


        /// <summary>
        /// Only IppGroups is initialised. OperationId and StatusCode start null, so a message built
        /// by hand needs exactly one of them set before the serializer accepts it.
        /// </summary>
        public IppMessage()
        {
            IppGroups = new Dictionary<IppTag, IppGroup>();
        }

        /// <summary>
        /// Creates the group on first use, so attributes can be added to a group that has no entry
        /// yet.
        /// </summary>
        public void AddAttribute(IppTag ippGroup, IppAttribute attribute)
        {
            if (!IppGroups.ContainsKey(ippGroup))
            {
                IppGroups.Add(ippGroup, new IppGroup());
            }

            IppGroups[ippGroup].Attributes.Add(attribute);
        }

        public void AddCollection(IppTag ippGroup, IppCollection collection)
        {
            if (!IppGroups.ContainsKey(ippGroup))
            {
                IppGroups.Add(ippGroup, new IppGroup());
            }

            IppGroups[ippGroup].Collections.Add(collection);
        }

        public IppGroup GetIppGroup(IppTag ippGroup)
        {
            if (!IppGroups.ContainsKey(ippGroup))
                return null;

            return IppGroups[ippGroup];
        }

        /// <summary>
        /// isServerResponse decides whether header bytes 2–3 become StatusCode or OperationId. The
        /// returned message keeps the given stream as Data, positioned at the document.
        /// </summary>
        public static IppMessage Parse(Stream stream, bool isServerResponse = false)
        {
            return new IppDeserializer().Parse(stream, isServerResponse);
        }

        public void Serialize(Stream outputStream)
        {
            // Always includes Data. The copy starts at Data's current position and reads to its
            // end, so a second call writes no document bytes unless the stream is rewound.
            new IppSerializer().Serialize(this, outputStream);            
        }

        public byte[] Serialize(bool shouldIncludeData = true)
        {
            // With shouldIncludeData false, only the header and attributes are returned and Data
            // is left unread.
            return new IppSerializer().Serialize(this, shouldIncludeData);
        }

        public override string ToString()
        {
            var output = new StringBuilder();

            var newLine = Environment.NewLine;
            // Output starts with a newline, then one line per header field. A null OperationId or
            // StatusCode interpolates as an empty value.
            output.Append(newLine);

            output.Append($"{nameof(VersionMajor)}: {VersionMajor}{newLine}");
            output.Append($"{nameof(VersionMinor)}: {VersionMinor}{newLine}");
            output.Append($"{nameof(OperationId)}: {OperationId}{newLine}");
            output.Append($"{nameof(StatusCode)}: {StatusCode}{newLine}");
            output.Append($"{nameof(RequestId)}: {RequestId}{newLine}");

            // Groups appear in the dictionary's enumeration order: each tag on its own line, then
            // its attributes, then its collections, each rendered with the argument 1.
            foreach (IppTag tag in IppGroups.Keys)
            {
                var group = IppGroups[tag];

                output.Append($"{tag}:{newLine}");
                if (group == null)
                    continue;

                if (group.Attributes != null)
                {
                    foreach (var attribute in group.Attributes)
                    {
                        output.Append(attribute.ToString(1));
                    }
                }

                if (group.Collections != null)
                {
                    foreach (var collection in group.Collections)
                    {
                        output.Append(collection.ToString(1)).Append(newLine);
                    }
                }
            }

            return output.ToString();
        }
    }
}
