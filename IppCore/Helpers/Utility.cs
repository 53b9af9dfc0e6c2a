/*
 * Helpers that turn plain .NET values into the byte arrays that IPP attribute values need, and
 * that build IppCollection trees. Strings become UTF-8 bytes, integers and shorts go through
 * EndianParser, a bool becomes one byte, and a range becomes its two converted bounds joined.
 * Nested values are built from the inside out, with named collections wrapping inner ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using IppCore.Core;

namespace IppCore.Helpers
{
    public static class Utility
    {
        /// <summary>
        /// Only the name is checked, so an empty values list gives an attribute with no values. The
        /// collection gets no Name, which makes it fit as a member inside a parent built by the
        /// named overloads.
        /// </summary>
        public static IppCollection CreateIppCollection(string attributeName, IppTag ippTag, params byte[][] values)
        {
            if (attributeName == null)
            {
                throw new ArgumentNullException("attributeName");
            }

            var collection = new IppCollection
            {
                Attributes = new List<IppAttribute>
                {
                    new IppAttribute(ippTag,attributeName, values)
                }
            };
            return collection;
        }

        public static IppCollection CreateIppCollection(string collectionName, IList<IppCollection> innerCollections)
        {
            if (collectionName == null)
            {
                throw new ArgumentNullException(nameof(collectionName));
            }
            if (innerCollections == null)
            {
                throw new ArgumentNullException(nameof(innerCollections));
            }

            // Contains scans the whole list, so a null member is rejected before any member is
            // added.
            if (innerCollections.Contains(null))
            {
                throw new ArgumentException("innerCollection containes null element");
            }

            var ippCollection = new IppCollection
            {
                Name = collectionName
            };
            ippCollection.IppCollections.AddRange(innerCollections);
            return ippCollection;
        }


        public static IppCollection CreateIppCollection(string collectionName, IppCollection collection)
        {
            if (collectionName == null)
            {
                throw new ArgumentNullException("collectionName");
            }

            if (collection == null)
            {
                throw new ArgumentNullException("collection");
            }
            // The nested initializer adds to the IppCollections list the new object already holds,
            // rather than assigning a new list.
            var ippCollection = new IppCollection
            {
                Name = collectionName,
                IppCollections = { collection }
            };
            return ippCollection;
        }

        public static byte[] ConvertRangeToByte(int from, int to)
        {
            // Equal bounds pass, so (3, 3) gives a one-value range, while (5, 3) throws.
            if (from > to)
            {
                throw new ArgumentException($"from value can't be bigger than to value, from: {from}, to: {to}");
            }
            var first = EndianParser.ConvertInt32ToBigEndian(from);
            var second = EndianParser.ConvertInt32ToBigEndian(to);
            // The from bytes come first and the to bytes second, the lower-then-upper order that
            // RangeOfInteger values use.
            return first.Concat(second).ToArray();
        }

        /// <summary>
        /// A List&lt;string&gt; argument picks this overload over the IEnumerable one, and a null
        /// element makes Encoding.UTF8.GetBytes throw.
        /// </summary>
        public static byte[][] ConvertToByte(this IList<string> values)
        {
            if (values == null)
            {
                throw new ArgumentNullException("values");
            }

            return values.Select(v => Encoding.UTF8.GetBytes(v)).ToArray();
        }

        public static byte[][] ConvertToByte(this IEnumerable<string> values)
        {
            if (values == null)
            {
                throw new ArgumentNullException("values");
            }

            return values.Select(v => Encoding.UTF8.GetBytes(v)).ToArray();
        }

        public static byte[][] ConvertToByte(this IEnumerable<int> values)
        {
            return ConvertToByte(values.ToList());
        }


        public static byte[][] ConvertToByte(this IList<int> values)
        {
            if (values == null)
            {
                throw new ArgumentNullException("values");
            }
            return values.Select(EndianParser.ConvertInt32ToBigEndian).ToArray();
        }

        /// <summary>
        /// Has no this modifier, so it is called as Utility.ConvertToByte and not as an extension
        /// method.
        /// </summary>
        public static byte[][] ConvertToByte(IEnumerable<short> values)
        {
            if (values == null)
            {
                throw new ArgumentNullException("values");
            }
            return values.Select(EndianParser.ConvertShort16ToBigEndian).ToArray();
        }

        public static byte[][] ConvertToByte(this IList<byte[]> values)
        {
            if (values == null)
            {
                throw new ArgumentNullException("values");
            }
            // ToArray copies only the outer list; the inner byte arrays are the same objects the
            // caller passed in.
            return values.ToArray();
        }

        public static byte[][] ConvertToByte(params string[] values)
        {
            return ConvertToByte(new List<string>(values));
        }

        public static byte[] ConvertToByte(this Tuple<int, int> values)
        {
            return ConvertRangeToByte(values.Item1, values.Item2);
        }
        public static byte[][] ConvertToByte(params int[] values)
        {
            return values.Select(x => EndianParser.ConvertInt32ToBigEndian(x)).ToArray();
        }

        public static byte[] ConvertToByte(this bool expression)
        {
            // A single byte, 1 for true and 0 for false, which is the value form of the Boolean
            // tag.
            return expression
                ? new byte[] { 0x01 }
                : new byte[] { 0x00 };
        }

        public static IppCollection CopyCollectionChangeName(this IppCollection source, string name)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            // Name is set after copying, so the source keeps its own name.
            var copy = source.ShallowCopy();
            copy.Name = name;
            return copy;
        }
    }
}
