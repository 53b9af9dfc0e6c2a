/*
 * Holds one IPP attribute as a tag, a name and a list of raw value byte arrays, and renders it as
 * indented text. ToString(int) walks every value and turns each into text by tag through
 * GetAttributeValueString, which asks IsString whether the bytes should be shown as UTF-8. A value
 * that throws while being decoded is shown by its length instead, so one bad value does not stop
 * the rest of the output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using IppCore.Core;
using IppCore.Helpers;

namespace IppCore
{
    public class IppAttribute
    {
        public IppTag Tag { get; set; }

        public string Name { get; set; }

        public List<byte[]> Values { get; set; }

        public IppAttribute()
        {
            Values = new List<byte[]>();
        }

        public IppAttribute(IppTag tag, string name, params byte[][] values)
        {
            Tag = tag;
            Name = name;
            Values = new List<byte[]>();
            // An explicit null array leaves Values as an empty list rather than null.
            if (values != null)
            {
                Values.AddRange(values);
            }
        }

        public IppAttribute(IppTag tag, string name, List<byte[]> values)
        {
            Tag = tag;
            Name = name;
            // The list is stored by reference, not copied, so the caller and this attribute share
            // it.
            Values = values;
        }


        public override string ToString()
        {
            return ToString(0);
        }

        public string ToString(int indent)
        {
            var newLine = Environment.NewLine;

            var isp = new string('\t', indent);

            var sb = new StringBuilder();
            sb.Append(string.Format("{0}{1} : {2}{3}", isp, "Tag", Tag, newLine));
            sb.Append(string.Format("{0}{1} : {2}{3}", isp, "Name", Name, newLine));
            sb.Append(string.Format("{0}Values: ", isp));

            bool firstvalue = true;

            foreach (var valueBytes in Values)
            {
                string val;

                // Catching every exception keeps the dump going, for example when a Boolean value
                // is an empty array and value[0] fails.
                try
                {
                    val = GetAttributeValueString(valueBytes);
                }
                catch (Exception)
                {
                    val = string.Format("Unknown Value, value length = {0}", valueBytes.Length);
                }

                // The first value follows "Values: " on the same line; each later value starts its
                // own line indented one tab deeper than the headers.
                if (firstvalue)
                {
                    firstvalue = false;
                }
                else
                {
                    sb.Append(isp).Append('\t');
                }
                sb.Append(val).Append(newLine);
            }
            return sb.ToString();
        }

        private string GetAttributeValueString(byte[] value)
        {
            if (IsString(Tag))
            {
                return Encoding.UTF8.GetString(value);
            }

            switch (Tag)
            {
                case IppTag.Boolean:
                    // Only a first byte of 0x01 reads as true; any other first byte reads as
                    // false, and later bytes are ignored.
                    return value[0] == 0x01 ? "true" : "false";

                case IppTag.Integer:
                case IppTag.Enum:
                    var i = EndianParser.ParseInt32BigEndian(value, 0);
                    return i.ToString();

                // The two numbers are read from offsets 0 and 4, so a range read as 1 and 100
                // prints as "1 - 100".
                case IppTag.RangeOfInteger:
                    var x = EndianParser.ParseInt32BigEndian(value, 0);
                    var y = EndianParser.ParseInt32BigEndian(value, 4);
                    return string.Format("{0} - {1}", x, y);

                // Any other tag still prints, as prefixed UTF-8 text.
                default:
                    return "unknown value: " + Encoding.UTF8.GetString(value);
            }
        }

        private static bool IsString(IppTag tag)
        {
            switch (tag)
            {
                case IppTag.Unknown:
                case IppTag.OctetString:
                case IppTag.TextWithoutLanguage:
                case IppTag.NameWithoutLanguage:
                case IppTag.Keyword:
                case IppTag.Uri:
                case IppTag.Charset:
                case IppTag.NaturalLanguage:
                case IppTag.MimeMediaType:
                    return true;

                default:
                    return false;
            }
        }
    }
}
