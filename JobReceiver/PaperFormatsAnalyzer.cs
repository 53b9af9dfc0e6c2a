/*
 * Builds paper formats from page lists grouped by key, working out sheet counts and print flags.
 * ProcessParserPages averages each group's color coverage and also tracks duplex, the highest copy
 * count and whether color pages occur. ProcessGhostScriptPages gives every group one given color
 * and zero coverage. Both methods fold a group into the previous format through the shared helpers
 * when the paper size matches, and those helpers recompute that format's sheet count. Input order
 * matters because a group is only compared with the most recently added format.
 */
using Contracts;
using System.Collections.Generic;
using System.Linq;

namespace JobReceiver {
  internal static class PaperFormatsAnalyzer {
    private const bool defaultDuplexValue = false;
    private const int defaultCopiesValue = 1;

    public static (List<PaperFormat> PaperFormats, bool IsDuplex, int Copies, bool ContainsColorPages, bool IsColorSet)
      ProcessParserPages(List<KeyValuePair<string, List<Page>>> pages, bool forceBw, bool initialIsDuplex = defaultDuplexValue, int initialPageCopies = defaultCopiesValue) {
      var paperFormats = new List<PaperFormat>();
      bool isDuplex = initialIsDuplex;
      int copies = initialPageCopies;
      bool containsColorPages = false;
      bool isColorSet = false;

      foreach(var page in pages) {
        if(page.Value.Count == 0)
          continue;

        //For one format, the color is always the same in HPS
        var sumCoverage = new ColorCoverage(0d, 0d, 0d, 0d, 0d, 0d);
        // Overwritten for each non-empty group, so the returned IsColorSet reflects the last
        // non-empty group only.
        isColorSet = page.Value[0].ColorSet;
        double sheetCount = 0.0;

        foreach(var pageFormat in page.Value) {
          // Accumulates across groups: once any page is duplex, all later merges treat the job as
          // duplex.
          isDuplex |= pageFormat.IsDuplex;
          containsColorPages |= pageFormat.Color == PageColor.Color;
          // A duplex page counts as half a sheet, so 3 duplex pages give 1.5, which is rounded up
          // to 2 sheets when a new format is created.
          sheetCount += pageFormat.IsDuplex ? 0.5 : 1.0;
          sumCoverage += pageFormat.Coverage;
          copies = System.Math.Max(copies, pageFormat.Copies);
        }
        // Turns the summed coverage into a mean; the empty-group skip above keeps this division
        // from using zero.
        sumCoverage /= page.Value.Count;

        //For one format, the color is always the same in HPS (all pages will have same color)
        PageColor color = page.Value[0].Color;
        // Without a set color, coverage is dropped and the group's color comes from forceBw
        // instead of the page.
        if(!isColorSet) {  //Parser doesn't return the coverage if colorspace is bw
          sumCoverage = null;
          color = forceBw ? PageColor.BlackAndWhite : PageColor.Color;
        }
        var paperSize = new PaperSize(page.Value[0].PaperWidth, page.Value[0].PaperHeight);

        // Only the last format is checked, so A4, A3, A4 produces three formats rather than two.
        if(IsSameSizeAsLastPaperFormat(paperFormats, paperSize)) {
          AddGroupToLastPaperFormat(paperFormats, color, page.Value, sumCoverage, isDuplex);
        } else {
          paperFormats.Add(new PaperFormat(
            paperSize,
            (int)System.Math.Ceiling(sheetCount),
            new List<PageGroup>() { //Only one group at the beginning
              new PageGroup(
                color,
                page.Value.Count,
                sumCoverage //Parser returns average coverage of all pages - We parse the values on client
              )
            }
          ));
        }
      }

      return (paperFormats, isDuplex, copies, containsColorPages, isColorSet);
    }

    public static (List<PaperFormat> PaperFormats, bool IsDuplex) ProcessGhostScriptPages(
      Dictionary<string, List<Page>> pages,
      PageColor color,
      bool initialIsDuplex = defaultDuplexValue) {
      bool isDuplex = initialIsDuplex;

      var paperFormats = new List<PaperFormat>();
      foreach(var page in pages.Values) {
        double sheetCount = 0.0;
        foreach(var pageFormat in page) {
          isDuplex |= pageFormat.IsDuplex;
          sheetCount += pageFormat.IsDuplex ? 0.5 : 1.0;
        }
        var paperSize = new PaperSize(page[0].PaperWidth, page[0].PaperHeight);

        if(IsSameSizeAsLastPaperFormat(paperFormats, paperSize)) {
          AddGroupToLastPaperFormat(paperFormats, color, page, new ColorCoverage(0d, 0d, 0d, 0d, 0d, 0d), isDuplex);
        } else {
          paperFormats.Add(new PaperFormat(
            paperSize,
            (int)System.Math.Ceiling(sheetCount),
            new List<PageGroup>() { //Only one group at the beginning
              new PageGroup(
                color,
                page.Count,
                new ColorCoverage(0d, 0d, 0d, 0d, 0d, 0d)
              )
            }
          ));
        }
      }

      return (paperFormats, isDuplex);
    }

    private static bool IsSameSizeAsLastPaperFormat(List<PaperFormat> paperFormats, PaperSize paperSize) {
      // Sizes must match exactly in both height and width; on an empty list, Any short-circuits so
      // Last is never called.
      return paperFormats.Any()
        && paperFormats.Last().Size.Height == paperSize.Height
        && paperFormats.Last().Size.Width == paperSize.Width;
    }

    private static void AddGroupToLastPaperFormat(List<PaperFormat> paperFormats, PageColor color, List<Page> pagesPerFormat, ColorCoverage sumCoverage, bool isDuplex) {
      PaperFormat paperFormat = paperFormats.Last();
      paperFormat.PageGroups.Add(new PageGroup(
        color,
        pagesPerFormat.Count,
        sumCoverage //Parser returns average coverage of all pages - We parse the values on client
      ));

      // Recomputed from page counts of all groups, not from per-page duplex: groups of 3 and 4
      // pages give ceil(7/2) = 4 sheets when duplex, 7 otherwise.
      int sheetCount = paperFormat.PageGroups.Sum(p => p.Count);
      paperFormat.SheetCount = isDuplex ? (int)System.Math.Ceiling(sheetCount / 2.0) : sheetCount;
    }
  }
}
