/*
 * Sides keywords as constants, with Sides listing all three in declaration order. The list can be
 * edited even though the field is readonly.
 */
using System.Collections.Generic;

namespace IppCore.Printers.Attributes
{
    public class SidesSupported
    {
        public const string OneSided = "one-sided";
        public const string TwoSidedLongEdge = "two-sided-long-edge";
        public const string TwoSidedShortEdge = "two-sided-short-edge";

        public static readonly List<string> Sides = new List<string>
        {
            OneSided, TwoSidedLongEdge, TwoSidedShortEdge
        };
    }
}
