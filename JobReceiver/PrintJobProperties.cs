/*
 * Holds what the analysis found of a job. PrintJobProperties gives the totals and a list of
 * PaperFormat entries, each with its PaperSize in millimetres, a sheet count and PageGroups by
 * colour. ColorCoverage carries ink coverage per colorant. Its + and / operators let coverage be
 * summed over pages and then averaged. Page describes one analysed page, and PageRange bounds the
 * pages to print.
 */
using System.Collections.Generic;
using Contracts;

namespace JobReceiver
{
    /// <summary>
    /// What the analysis found of a job: its pages, copies, duplex, colour and paper formats.
    /// </summary>
    public class PrintJobProperties
    {
        public PrintJobProperties(List<JobLanguage> jobLanguages, int pageCount, int copies, bool isDuplex, bool isColor, List<PaperFormat> paperFormats)
        {
            JobLanguages = jobLanguages;
            PageCount = pageCount;
            Copies = copies;
            IsDuplex = isDuplex;
            IsColor = isColor;
            PaperFormats = paperFormats;
        }

        public List<JobLanguage> JobLanguages { get; }
        public int PageCount { get; }
        public int Copies { get; }
        public bool IsDuplex { get; }
        public bool IsColor { get; }
        public List<PaperFormat> PaperFormats { get; }

        /// <summary>
        /// The properties of a job that was not analysed: no pages counted, one simplex colour copy.
        /// </summary>
        public static PrintJobProperties WithDefaults(List<JobLanguage> jobLanguages)
        {
            // The defaults are 0 pages, 1 copy, no duplex, colour and no paper formats; colour is
            // assumed when nothing was analysed.
            return new PrintJobProperties(jobLanguages, 0, 1, false, true, new List<PaperFormat>());
        }
    }

    public class PaperFormat
    {
        public PaperFormat(PaperSize size, int sheetCount, List<PageGroup> pageGroups)
        {
            Size = size;
            SheetCount = sheetCount;
            PageGroups = pageGroups;
        }

        public PaperSize Size { get; }
        /// <summary>
        /// This is the only settable property in the file, so a sheet count can be updated after
        /// the format is built.
        /// </summary>
        public int SheetCount { get; set; }
        public List<PageGroup> PageGroups { get; }
    }

    /// <summary>
    /// Width and height in millimetres.
    /// </summary>
    public class PaperSize
    {
        public PaperSize(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }
        public int Height { get; }
    }

    public class PageGroup
    {
        public PageGroup(PageColor color, int count, ColorCoverage coverage)
        {
            Color = color;
            Count = count;
            Coverage = coverage;
        }

        public PageColor Color { get; }
        public int Count { get; }
        public ColorCoverage Coverage { get; }
    }

    /// <summary>
    /// Ink coverage of a page per colorant, with the covered area.
    /// </summary>
    public class ColorCoverage
    {
        /// <summary>
        /// Every component defaults to 0, so new ColorCoverage() is a neutral starting value for
        /// sums.
        /// </summary>
        public ColorCoverage(double c = 0, double m = 0, double y = 0, double k = 0, double grey = 0, double area = 0)
        {
            C = c;
            M = m;
            Y = y;
            K = k;
            Grey = grey;
            Area = area;
        }

        public double C { get; }
        public double M { get; }
        public double Y { get; }
        public double K { get; }
        public double Grey { get; }
        public double Area { get; }

        /// <summary>
        /// Adds component by component; for example, C values of 0.2 and 0.4 sum to 0.6.
        /// </summary>
        public static ColorCoverage operator +(ColorCoverage left, ColorCoverage right)
        {
            return new ColorCoverage(left.C + right.C, left.M + right.M, left.Y + right.Y, left.K + right.K,
                left.Grey + right.Grey, left.Area + right.Area);
        }

        /// <summary>
        /// This is double division, so a divisor of 0 gives Infinity or NaN instead of throwing.
        /// Dividing the 0.6 sum above by 2 gives an average C of 0.3.
        /// </summary>
        public static ColorCoverage operator /(ColorCoverage coverage, int divisor)
        {
            return new ColorCoverage(coverage.C / divisor, coverage.M / divisor, coverage.Y / divisor,
                coverage.K / divisor, coverage.Grey / divisor, coverage.Area / divisor);
        }
    }

    /// <summary>
    /// One analysed page; its size is in millimetres.
    /// </summary>
    public class Page
    {
        /// <summary>
        /// Copies defaults to 1 and colorSet to false when a caller leaves them out.
        /// </summary>
        public Page(int pageNumber, int sheetNumber, int paperWidth, int paperHeight, bool isDuplex, bool isEmpty,
            PageColor color, ColorCoverage colorCoverage, int copies = 1, bool colorSet = false)
        {
            PageNumber = pageNumber;
            SheetNumber = sheetNumber;
            PaperWidth = paperWidth;
            PaperHeight = paperHeight;
            IsDuplex = isDuplex;
            IsEmpty = isEmpty;
            Color = color;
            Coverage = colorCoverage;
            Copies = copies;
            ColorSet = colorSet;
        }

        public int PageNumber { get; }
        public int SheetNumber { get; }
        public int PaperWidth { get; }
        public int PaperHeight { get; }
        public bool IsDuplex { get; }
        public bool IsEmpty { get; }
        public PageColor Color { get; }
        public ColorCoverage Coverage { get; }
        public int Copies { get; }

        /// <summary>
        /// Whether the parser told the page's colour.
        /// </summary>
        public bool ColorSet { get; }
    }

    /// <summary>
    /// The pages to print; a missing bound leaves the range open on that side.
    /// </summary>
    public class PageRange
    {
        /// <summary>
        /// For example, PageRange(null, 5) covers every page up to page 5.
        /// </summary>
        public PageRange(int? first, int? last)
        {
            First = first;
            Last = last;
        }

        public int? First { get; }
        public int? Last { get; }
    }
}
