/*
 * Supply levels for four markers, held as six lists of four entries each that align by index; the
 * hex colours follow the names in order. Levels start full at 100, against a low mark of 10 and a
 * high mark of 100. Readonly fields and getter-only properties stop reassignment but not edits to
 * the lists.
 */
using System.Collections.Generic;

namespace IppCore.Printers.Attributes
{
    public static class Markers
    {
        public static readonly List<string> MarkerNames = new List<string>
        {
            "Black",
            "Cyan",
            "Magneta",
            "Yellow"
        };

        public static List<string> MarkerTypes { get; } = new List<string>
        {
            "toner",
            "toner",
            "toner",
            "toner"
        };

        public static List<string> MarkerColors { get; } = new List<string>
        {
            "#000000", "#00FFFF", "#FF00FF", "#FFFF00"
        };

        public static readonly List<int> MarkerHighLevels = new List<int>
        {
            100,
            100,
            100,
            100
        };

        public static readonly List<int> MarkerLevels = new List<int>
        {
            100,
            100,
            100,
            100
        };

        public static readonly List<int> MarkerLowLevels = new List<int>
        {
            10,
            10,
            10,
            10
        };
    }
}
