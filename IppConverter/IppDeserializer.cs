/*
 * Reads a binary IPP message from a stream into an IppMessage and leaves the stream positioned at
 * the document data that follows the attributes. Parse reads the fixed 8-byte header first, then
 * loops over attribute groups. Each group tag opens or reuses an IppGroup, and ParseAttributeGroup
 * reads attributes until the next delimiter tag, which it returns so the outer loop continues from
 * it. Named attributes start new entries and nameless ones add values to the last named attribute.
 * A begCollection hands off to ParseAttributeCollection, which uses a stack to follow nested
 * collections down to the matching endCollection. Malformed input raises IppConverterException
 * with an IppMessageErrorType.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using IppConverter.Exceptions;
using IppConverter.Interfaces;
using IppCore;
using IppCore.Core;
using IppCore.Helpers;

namespace IppConverter
{
    /// <summary>
    ///     Converts binary IPP format into iIppRequest object
    /// </summary>
    internal class IppDeserializer : IIppDeserializer
    {
        /// <summary>
        /// Tags of the groups seen so far, used to detect a repeated group. IppMessage.Parse
        /// creates a fresh deserializer for each call, so the list starts empty for every message
        /// parsed that way.
        /// </summary>
        private List<IppTag> AttributeGroupsParsed { get; }

        public IppDeserializer()
        {
            AttributeGroupsParsed = new List<IppTag>();
        }

        /// <param name="isServerResponse">
        ///     true = serverResponse
        ///     false = clientRequest
        /// </param>
        public IppMessage Parse(Stream stream, bool isServerResponse = false)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            var ipp = new IppMessage();

            // The format fixes this order: the header fills the first 8 bytes, and attribute
            // groups follow up to the end-of-attributes tag.
            ParseHeader(stream, ipp, isServerResponse);
            ParseAllAttributeGroups(stream, ipp);

            // By now the stream has been read up to and including the end-of-attributes tag.
            // Whatever follows, the document data, is left unread, and the message keeps a
            // reference to this same stream.
            ipp.Data = stream;

            return ipp;
        }

        private static void ParseHeader(Stream stream, IppMessage message, bool isServerResponse)
        {
            var header = new byte[8];
            // A single Read may return fewer than 8 bytes even when more data is on its way, so
            // the header is read until all 8 bytes are there.
            ReadExactly(stream, header, 8);

            // Worked layout: header bytes 01 01 00 0B 00 00 00 05 give version 1.1, code 0x000B
            // from bytes 2–3, and request id 5 from bytes 4–7.
            message.VersionMajor = header[0];
            message.VersionMinor = header[1];
            // Bytes 2–3 hold a status code in a response and an operation id in a request, so only
            // one of the two properties is set and the other stays null.
            if (isServerResponse)
                message.StatusCode = ParseStatusCode(header);
            else
                message.OperationId = ParseOperationId(header);
            message.RequestId = ParseRequestId(header);
        }

        private void ParseAllAttributeGroups(Stream stream, IppMessage message)
        {
            // Unlike GetNextTag, this first tag is checked strictly: an unknown byte is an
            // UnknownTag error rather than being read as a separator.
            var tagAsInt = stream.ReadByte();
            CheckUnexpectedEndOfStream(tagAsInt);
            if (!Enum.IsDefined(typeof(IppTag), (byte) tagAsInt))
                throw new IppConverterException("IPP message corrupted: unknown tag - " + tagAsInt,
                    IppMessageErrorType.UnknownTag);

            var tag = (IppTag) (byte) tagAsInt;

            // Each pass handles one group, and the tag that stopped ParseAttributeGroup feeds the
            // next pass. A message whose first tag is end-of-attributes has no groups.
            while (tag != IppTag.EndOfAttributesTag)
            {
                if (IsAttributeGroup(tag))
                {
                    // A repeated operation or unsupported group is rejected. Job and printer
                    // groups repeat in a response that lists several jobs or printers; their
                    // attributes are added to the one group of their tag, in order.
                    if (AttributeGroupsParsed.Contains(tag) && tag != IppTag.JobAttributesTag && tag != IppTag.PrinterAttributesTag)
                        throw new IppConverterException(
                            "IPP request contains one attribute group twice: " + tag,
                            IppMessageErrorType.MoreSameAttributeGroups);

                    // The separator gets no entry in IppGroups, so attributes cannot follow it
                    // before the first group.
                    if (tag != IppTag.EvenNumberSeparator)
                    {
                        // The group entry must exist before its attributes are read, because
                        // AddAttributeToCorrectGroup and AddCollectionToCorrectGroup index
                        // IppGroups directly.
                        AttributeGroupsParsed.Add(tag);
                        CreateListForCorrectGroup(message, tag);
                    }
                    else
                        throw new IppConverterException(
                            "IPP message contains top level tag different from attribute group",
                            IppMessageErrorType.MissingAttributeGroupTag);

                    tag = ParseAttributeGroup(stream, tag, message);
                }
                else
                {
                    throw new IppConverterException(
                        "IPP message contains top level tag different from attribute group",
                        IppMessageErrorType.MissingAttributeGroupTag);
                }
            }
        }

        private static void CheckUnexpectedEndOfStream(int value)
        {
            if (value == -1)
                throw new IppConverterException("IPP message corrupted: unexpected end of stream",
                    IppMessageErrorType.UnexpectedEndOfMessage);
        }

        private static OperationId ParseOperationId(byte[] header)
        {
            // The 16-bit value is read from bytes 2 to 3; an unknown operation becomes UnsupportedOperation
            // instead of an error.
            var operationId = EndianParser.ParseShort16BigEndian(header, 2);
            if (!Enum.IsDefined(typeof(OperationId), operationId))
                return OperationId.UnsupportedOperation;

            return (OperationId) operationId;
        }

        private static StatusCode ParseStatusCode(byte[] header)
        {
            var statusCode = EndianParser.ParseShort16BigEndian(header, 2);
            // An unknown status code becomes ServerErrorInternalError, so a caller cannot tell it apart from
            // a real internal error.
            if (!Enum.IsDefined(typeof(StatusCode), statusCode))
                return StatusCode.ServerErrorInternalError;
            return (StatusCode) statusCode;
        }

        private static int ParseRequestId(byte[] b)
        {
            // Bytes 4–7 are read as a signed 32-bit value, so any id with the top bit set, such as
            // 80 00 00 00, is negative and rejected.
            var requestId = EndianParser.ParseInt32BigEndian(b, 4);
            if (requestId < 0)
                throw new IppConverterException("Request id cannot be less than 0",
                    IppMessageErrorType.BadRequestId);
            return requestId;
        }

        /// <summary>
        /// Tags that delimit groups. EndOfAttributesTag ends the whole attribute section.
        /// EvenNumberSeparator is listed here, but the top-level loop rejects it and
        /// ParseAttributeGroup reads it as a value tag.
        /// </summary>
        private static bool IsAttributeGroup(IppTag tag)
        {
            switch (tag)
            {
                case IppTag.OperationAttributesTag:
                case IppTag.JobAttributesTag:
                case IppTag.EndOfAttributesTag:
                case IppTag.PrinterAttributesTag:
                case IppTag.UnsupportedAttributesTag:
                case IppTag.EvenNumberSeparator:
                    return true;
                default:
                    return false;
            }
        }

        private static void CreateListForCorrectGroup(IppMessage message, IppTag tag)
        {
            if (!message.IppGroups.ContainsKey(tag))
                message.IppGroups.Add(tag, new IppGroup());
        }

        /// <returns>nextUnparsedTag</returns>
        private IppTag ParseAttributeGroup(Stream stream, IppTag tag, IppMessage message)
        {
            // Unknown tag bytes come back as EvenNumberSeparator, which the loop condition treats
            // as a value tag, so unknown value types are read like ordinary attributes.
            var nextTag = GetNextTag(stream);
            // The last attribute that had a name; nameless attributes after it add their values to
            // it. Reading a collection does not change it.
            IppAttribute singleAttribute = null;
            // Name of the most recent named collection. A begCollection with an empty name reuses
            // it, so a named collection followed by a nameless one gives two collections with the
            // same name.
            var memberName = "";

            // The stopping tag has already been read from the stream, so it is returned for the
            // caller to act on instead of being read again.
            while (!IsAttributeGroup(nextTag) || nextTag == IppTag.EvenNumberSeparator)
            {
                var newPart = ParseAttribute(stream, nextTag);

                if (newPart.Tag == IppTag.BegCollection)
                {
                    //beggining collection
                    if (!string.IsNullOrEmpty(newPart.Name))
                        memberName = newPart.Name;

                    var ippCollection = ParseAttributeCollection(stream, memberName);
                    AddCollectionToCorrectGroup(message, tag, ippCollection);
                }
                else if (string.IsNullOrEmpty(newPart.Name))
                {
                    //additional values
                    if (singleAttribute == null)
                        throw new IppConverterException(
                            "additional-value attribute before single-value attribute",
                            IppMessageErrorType.MalformedMessage);
                    // singleAttribute is the same object already stored in the group, so appending
                    // here updates the stored attribute.
                    singleAttribute.Values.AddRange(newPart.Values);
                }
                else
                {
                    //single value
                    singleAttribute = newPart;
                    AddAttributeToCorrectGroup(message, tag, newPart);
                }

                nextTag = GetNextTag(stream);
            }

            return nextTag;
        }

        private IppTag GetNextTag(Stream stream)
        {
            var nextTag = stream.ReadByte();
            CheckUnexpectedEndOfStream(nextTag);

            // The byte that was read is not kept, so an attribute parsed from an unknown tag
            // carries EvenNumberSeparator as its Tag.
            if (!Enum.IsDefined(typeof(IppTag), (byte) nextTag))
                return IppTag.EvenNumberSeparator;

            return (IppTag) (byte) nextTag;
        }

        /// <summary>
        /// Reads the rest of one attribute after its tag: a 2-byte big-endian name length, the
        /// ASCII name, a 2-byte value length and the value bytes. It adds one value, possibly
        /// empty, which ParseAttributeCollection relies on when it reads Values[0].
        /// </summary>
        private static IppAttribute ParseAttribute(Stream stream, IppTag tag)
        {
            var attr = new IppAttribute {Tag = tag};

            //name length and name
            var nameLength = new byte[2];
            ReadExactly(stream, nameLength, 2);
            // The cast to ushort reads the length as unsigned, so FF FF means 65535 bytes rather
            // than -1; 00 0A gives 10. A zero-length name is how an additional value is marked.
            var nameLengthInt = (ushort) EndianParser.ParseShort16BigEndian(nameLength, 0);
            var name = new byte[nameLengthInt];
            ReadExactly(stream, name, nameLengthInt);
            attr.Name = Encoding.ASCII.GetString(name);

            //value length and value
            var valLength = new byte[2];
            ReadExactly(stream, valLength, 2);
            var valLengthInt = (ushort) EndianParser.ParseShort16BigEndian(valLength, 0);
            var val = new byte[valLengthInt];
            ReadExactly(stream, val, valLengthInt);
            attr.Values.Add(val);

            return attr;
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked for. A return of 0 means end
        /// of stream and is reported as UnexpectedEndOfMessage, and a count of 0 returns at once.
        /// </summary>
        private static void ReadExactly(Stream stream, byte[] buffer, int count)
        {
            var offset = 0;
            while (offset < count)
            {
                var read = stream.Read(buffer, offset, count - offset);
                if (read <= 0)
                    throw new IppConverterException("IPP message corrupted: unexpected end of stream",
                        IppMessageErrorType.UnexpectedEndOfMessage);
                offset += read;
            }
        }

        /// <summary>
        /// Reads the members of a collection whose begCollection has already been read. The top of
        /// the stack is the collection being filled. A nested begCollection pushes a child and each
        /// endCollection pops one, so the loop ends when the root's own endCollection is read.
        /// </summary>
        private IppCollection ParseAttributeCollection(Stream stream, string collectionName)
        {
            var rootCollection = new IppCollection {Name = collectionName};
            var openCollections = new Stack<IppCollection>();
            openCollections.Push(rootCollection);

            while (openCollections.Count > 0)
            {
                var ippCollection = openCollections.Peek();
                var tag = GetNextTag(stream);
                if (tag == IppTag.EndCollection)
                {
                    ParseAttribute(stream, tag);
                    openCollections.Pop();
                    continue;
                }

                var attribute = ParseAttribute(stream, tag);
                // A member is a memberAttrName whose value holds the member's name, then the
                // member's value attribute. For example, memberAttrName "x" followed by an integer
                // value becomes an attribute named x with that tag and value.
                if (attribute.Tag == IppTag.MemberAttrName)
                {
                    tag = GetNextTag(stream);
                    if (tag == IppTag.BegCollection)
                    {
                        ParseAttribute(stream, tag);
                        var subCollection = new IppCollection {Name = Encoding.ASCII.GetString(attribute.Values[0])};
                        ippCollection.IppCollections.Add(subCollection);
                        openCollections.Push(subCollection);
                    }
                    else
                    {
                        var attributeValue = ParseAttribute(stream, tag);
                        var finalAttribute = new IppAttribute(tag,
                            Encoding.ASCII.GetString(attribute.Values[0]), attributeValue.Values);
                        ippCollection.Attributes.Add(finalAttribute);
                    }
                }
                else if (string.IsNullOrEmpty(attribute.Name) && attribute.Tag != IppTag.BegCollection && ippCollection.Attributes.Count > 0)
                {
                    // An additional value of the member before it, which has an empty name and no
                    // memberAttrName of its own.
                    ippCollection.Attributes[ippCollection.Attributes.Count - 1].Values.AddRange(attribute.Values);
                }
                else
                {
                    throw new IppConverterException(
                        "unknown format of ipp message, after begCollection tag there should be memberAttrName tag",
                        IppMessageErrorType.MalformedMessage);
                }
            }

            return rootCollection;
        }

        private static void AddCollectionToCorrectGroup(IppMessage message, IppTag tag, IppCollection collection)
        {
            // Relies on ParseAllAttributeGroups having created the group entry before parsing the
            // group; otherwise the indexer throws KeyNotFoundException.
            message.IppGroups[tag].Collections.Add(collection);
        }

        private static void AddAttributeToCorrectGroup(IppMessage message, IppTag tag, IppAttribute attribute)
        {
            message.IppGroups[tag].Attributes.Add(attribute);
        }
    }

    public enum IppMessageErrorType
    {
        /// <summary>
        /// The error kinds carried by IppConverterException; UnknownOperationId is not raised here,
        /// as unknown ids become OperationId.UnsupportedOperation.
        /// </summary>
        UnknownTag,
        MoreSameAttributeGroups,
        /// <summary>
        /// Raised for a nameless value before any named attribute, and for a collection member that
        /// does not start with memberAttrName.
        /// </summary>
        MalformedMessage,
        MissingAttributeGroupTag,
        /// <summary>
        /// Raised by CheckUnexpectedEndOfStream and ReadExactly when the stream ends inside the
        /// message.
        /// </summary>
        UnexpectedEndOfMessage,
        UnknownOperationId,
        BadRequestId
    }
}
