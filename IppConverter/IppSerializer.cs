/*
 * Writes an IppMessage in IPP binary form: the 8-byte header, then each non-null group as its tag
 * byte followed by its attributes and then its collections. After the groups come the
 * end-of-attributes tag and, optionally, the Data stream. Collections are written as
 * begCollection, memberAttrName/value pairs, nested collections and endCollection, the layout
 * IppDeserializer reads back. Both public Serialize methods go through ConvertToStream; the
 * byte-array form writes into a MemoryStream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using IppConverter.Interfaces;
using IppCore;
using IppCore.Core;
using IppCore.Helpers;

namespace IppConverter
{
    /// <summary>
    ///     Converts iIppRequest to IPP Binary stream
    /// </summary>
    internal class IppSerializer : IIppSerializer
    {
        public void Serialize(IppMessage ipp, Stream outputStream)
        {
            ConvertToStream(ipp, outputStream);
        }

        private void ConvertToStream(IppMessage ipp, Stream outputStream, bool shouldIncludeData = true)
        {
            CheckValidResponseHeader(ipp);
            if (outputStream == null)
                throw new ArgumentNullException(nameof(outputStream));
            ConvertHeader(ipp, outputStream);
            ConvertAttributes(ipp, outputStream);

            // Data is copied from its current position. For a parsed message, that is just after
            // the end-of-attributes tag, so the document follows the newly written attributes.
            if (ipp.Data != null && shouldIncludeData)
                ipp.Data.CopyTo(outputStream);
        }

        private void ConvertAttributes(IppMessage ipp, Stream output)
        {
            foreach (IppTag ippTag in ipp.IppGroups.Keys)
            {
                var group = ipp.IppGroups[ippTag];
                // A group set to null is cleared and not written.
                if (group == null)
                    continue;
                output.WriteByte((byte)ippTag);

                WriteAttributesToStream(group.Attributes, output);
                WriteIppCollectionsToStream(group.Collections, output, true);
            }

            // Written even when there are no groups, so the smallest output is the 8 header bytes
            // plus this tag.
            output.WriteByte((byte)IppTag.EndOfAttributesTag);
        }

        private static void CheckValidResponseHeader(IppMessage ipp)
        {
            if (ipp == null)
                throw new ArgumentNullException(nameof(ipp));
            // Exactly one is required because the header has a single 2-byte field shared by both.
            if (ipp.StatusCode == null && ipp.OperationId == null)
                throw new ArgumentException(
                    "both StatusCode and OperationId are null. Exactly one has to be set");
            if (ipp.StatusCode != null && ipp.OperationId != null)
                throw new ArgumentException(
                    "both StatusCode and OperationId are NOT null. Exactly one has to be set");
        }

        private static void ConvertHeader(IppMessage ipp, Stream output)
        {
            output.WriteByte(ipp.VersionMajor);
            output.WriteByte(ipp.VersionMinor);
            // The earlier check guarantees that OperationId is set whenever StatusCode is not. For
            // example, version 2.0, code 0x0002 and request id 1 give 02 00 00 02 00 00 00 01.
            if (ipp.StatusCode != null)
            {
                var data = EndianParser.ConvertShort16ToBigEndian((short)ipp.StatusCode.Value);
                output.Write(data, 0, data.Length);
            }
            else
            {
                var data = EndianParser.ConvertShort16ToBigEndian((short)ipp.OperationId.Value);
                output.Write(data, 0, data.Length);
            }
            var requestIdData = EndianParser.ConvertInt32ToBigEndian(ipp.RequestId);
            output.Write(requestIdData, 0, requestIdData.Length);
        }

        private void WriteAttributesToStream(IEnumerable<IppAttribute> attributes, Stream output)
        {
            foreach (var attr in attributes)
            {
                WriteIppAttributeToStream(attr, output);
            }
        }

        private void WriteIppCollectionsToStream(IEnumerable<IppCollection> ippCollections, Stream output,
            bool isTopLevel)
        {
            // GroupBy keeps the order in which each name first appears and gathers all collections
            // of one name together, so same-named collections are written back to back even if
            // they were apart in the list.
            var collectionsGroupsByName = ippCollections.GroupBy(collection => collection.Name)
                .Select(coll => coll);

            foreach (var coll in collectionsGroupsByName)
            {
                var isFirstInGroup = true;
                foreach (IppCollection ippCollection in coll)
                {
                    // At top level, only the first collection of a name carries that name on its
                    // begCollection; later ones get an empty name, which IppDeserializer replaces
                    // with the previous name. For example, two collections "a" give begCollection
                    // "a" … endCollection, begCollection "" … endCollection.
                    if (isTopLevel)
                    {
                        WriteTopLevelCollectionStartingTags(ippCollection, output, isFirstInGroup);
                        isFirstInGroup = false;
                    }
                    else
                    {
                        // A nested collection is named by a memberAttrName before a nameless
                        // begCollection, so each one carries its own name even when names repeat.
                        WriteInnerCollectionStartingTags(ippCollection, output);
                    }

                    var modifiedAttributeList = PrepareCollectionAttributes(ippCollection.Attributes);

                    foreach (IppAttribute modifiedAttribute in modifiedAttributeList)
                    {
                        WriteIppAttributeToStream(modifiedAttribute, output);
                    }

                    // Children are written inside this collection, before its endCollection.
                    WriteIppCollectionsToStream(ippCollection.IppCollections, output, false);

                    // endCollection has an empty name and no value, so it is written as two
                    // zero-length fields.
                    var endCollAttr = new IppAttribute(IppTag.EndCollection, "", new List<byte[]>());
                    WriteIppAttributeToStream(endCollAttr, output);
                }
            }
        }

        /// <summary>
        /// Layout: tag byte, 2-byte big-endian name length, name, 2-byte value length, then the
        /// first value. Any further values follow as nameless attributes with the same tag.
        /// </summary>
        private void WriteIppAttributeToStream(IppAttribute attr, Stream output)
        {
            if (attr.Name == null)
                throw new ArgumentException("Provided attribute is invalid: Name is not set: " + attr);
            output.WriteByte((byte)attr.Tag);

            // Name.Length counts characters, and ASCII encoding writes one byte per character, so
            // the length matches the name bytes written.
            var nameLength = EndianParser.ConvertShort16ToBigEndian(
                (short)attr.Name.Length);
            output.Write(nameLength, 0, nameLength.Length);
            var name = Encoding.ASCII.GetBytes(attr.Name);
            output.Write(name, 0, name.Length);
            if (attr.Values.Count > 0)
            {
                var value = attr.Values.First();
                var valueLength = EndianParser.ConvertShort16ToBigEndian((short)value.Length);
                output.Write(valueLength, 0, valueLength.Length);
                output.Write(value, 0, value.Length);

                if (attr.Values.Count > 1)
                {
                    var additionalValues =
                        attr.Values.Skip(1);
                    WriteAdditionalAttributesToStream(output, additionalValues, attr.Tag);
                }
            }
            else
            {
                // An attribute with no values is written as a zero value length with no value
                // bytes.
                output.Write(new byte[2], 0, 2);
            }
        }

        private void WriteTopLevelCollectionStartingTags(IppCollection ippCollection,
            Stream output, bool isFirstInGroup)
        {
            var begCollAttr = new IppAttribute(IppTag.BegCollection,
                isFirstInGroup ? ippCollection.Name : "", new List<byte[]>());
            WriteIppAttributeToStream(begCollAttr, output);
        }

        private void WriteInnerCollectionStartingTags(IppCollection ippCollection,
            Stream output)
        {
            var attrMemberName = new IppAttribute(IppTag.MemberAttrName, "",
                new List<byte[]> {Encoding.UTF8.GetBytes(ippCollection.Name)});
            WriteIppAttributeToStream(attrMemberName, output);

            var begCollAttr = new IppAttribute(IppTag.BegCollection, "", new List<byte[]>());
            WriteIppAttributeToStream(begCollAttr, output);
        }

        /// <summary>
        /// Each member becomes a memberAttrName carrying its name, followed by a nameless value
        /// attribute with all its values. For example, member "x" with values v1 and v2 is written
        /// as memberAttrName "x", tag v1, tag v2.
        /// </summary>
        private static IEnumerable<IppAttribute> PrepareCollectionAttributes(IEnumerable<IppAttribute> attributes)
        {
            var newAttributes = new List<IppAttribute>();

            foreach (var attribute in attributes)
            {
                var memberAttrName = new IppAttribute(IppTag.MemberAttrName, "",
                    new List<byte[]> { Encoding.UTF8.GetBytes(attribute.Name) });
                newAttributes.Add(memberAttrName);
                var ippAttribute = new IppAttribute(attribute.Tag, "", attribute.Values);
                newAttributes.Add(ippAttribute);
            }
            return newAttributes;
        }

        private static void WriteAdditionalAttributesToStream(Stream output,
            IEnumerable<byte[]> additionalValues, IppTag tag)
        {
            foreach (var additionalValue in additionalValues)
            {
                // Each extra value repeats the tag with a zero name length, which IppDeserializer
                // appends to the previous attribute.
                output.WriteByte((byte)tag);

                //no name
                output.Write(new byte[2], 0, 2);
                var valueLength = EndianParser.ConvertShort16ToBigEndian((short)additionalValue.Length);
                output.Write(valueLength, 0, valueLength.Length);
                output.Write(additionalValue, 0, additionalValue.Length);
            }
        }

        public byte[] Serialize(IppMessage ipp, bool shouldIncludeData = true)
        {
            // Checked here as well, so an invalid message throws before the MemoryStream is
            // created.
            CheckValidResponseHeader(ipp);
            using (var output = new MemoryStream())
            {
                ConvertToStream(ipp, output, shouldIncludeData);
                // ToArray copies the written bytes, so the result stays valid after the stream is
                // disposed.
                return output.ToArray();
            }
        }
    }
}
