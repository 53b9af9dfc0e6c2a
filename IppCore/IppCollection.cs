/*
 * Groups attributes and nested collections under a name, forming a tree that ToString renders with
 * tab indentation. Each child attribute or collection is printed two tabs deeper than its parent,
 * one tab past the "Attributes:" or "Collections:" header above it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IppCore
{
    public class IppCollection
    {
        public string Name { get; set; }

        public List<IppAttribute> Attributes { get; set; }

        public List<IppCollection> IppCollections { get; set; }

        public IppCollection()
        {
            Attributes = new List<IppAttribute>();
            IppCollections = new List<IppCollection>();
        }

        /// <summary>
        /// Only Attributes is set here, so IppCollections stays null and ToString skips that
        /// section.
        /// </summary>
        public IppCollection(params IppAttribute[] attr)
        {
            Attributes = attr.ToList();
        }

        /// <summary>
        /// Attributes stays null here, so ToString prints no attributes section.
        /// </summary>
        public IppCollection(params IppCollection[] coll)
        {
            IppCollections = coll.ToList();
        }

        /// <summary>
        /// Attributes also stays null with this constructor.
        /// </summary>
        public IppCollection(string name, List<IppCollection> coll)
        {
            Name = name;
            IppCollections = coll;
        }

        /// <summary>
        /// The copy shares the same list objects, so adding to either one's lists changes both.
        /// </summary>
        public IppCollection ShallowCopy()
        {
            return new IppCollection
            {
                Attributes = Attributes,
                IppCollections = IppCollections,
                Name = Name
            };
        }

        public override string ToString()
        {
            return ToString(0);
        }

        public string ToString(int indent)
        {
            string newLine = Environment.NewLine;

            string isp = new string('\t', indent);

            var sb = new StringBuilder();
            sb.Append(isp).Append("Collection:").Append(newLine);
            sb.Append(string.Format("{0}\t{1} : {2}{3}", isp, "Name", Name, newLine));

            if (Attributes != null)
            {
                sb.Append(string.Format("{0}\tAttributes: {1}", isp, newLine));
                foreach (var attr in Attributes)
                {
                    sb.Append(attr.ToString(indent + 2));
                }
            }

            if (IppCollections != null)
            {
                sb.Append(string.Format("{0}\tCollections: {1}", isp, newLine));
                foreach (var col in IppCollections)
                {
                    sb.Append(col.ToString(indent + 2));
                }
            }

            return sb.ToString();
        }
    }
}
