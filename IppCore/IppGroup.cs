/*
 * Holds a group's attributes and collections, with both lists starting empty so callers can add to
 * them at once.
 */
using System.Collections.Generic;

namespace IppCore
{
    public class IppGroup
    {
        public List<IppAttribute> Attributes { get; set; }
        public List<IppCollection> Collections { get; set; }

        public IppGroup()
        {
            Attributes = new List<IppAttribute>();
            Collections = new List<IppCollection>();
        }
    }
}
