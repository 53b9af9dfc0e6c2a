using System.Collections.Generic;
using System.Linq;

namespace JobReceiver
{
    public partial class GhostScriptParser
    {
        /// <summary>
        /// Adds the page to the last group when both have one paper size, else to a new group;
        /// a size that comes back after another one starts a group of its own.
        /// </summary>
        private static void AddPage(Dictionary<string, List<Page>> pageGroups, Page page)
        {
            var lastGroup = pageGroups.Values.LastOrDefault();
            if (lastGroup != null && lastGroup[0].PaperWidth == page.PaperWidth && lastGroup[0].PaperHeight == page.PaperHeight)
            {
                lastGroup.Add(page);
            }
            else
            {
                pageGroups.Add($"{pageGroups.Count + 1}:{page.PaperWidth}x{page.PaperHeight}", new List<Page> { page });
            }
        }
    }
}
