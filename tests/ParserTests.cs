/*
 * Checks ParserApi's error classification, the text PageProperties.ToString writes, and that a
 * page read back from the parser carries its paper format in a StringBuilder.
 */
using System;
using System.Text;
using Parser;
using Xunit;

namespace Tests
{
    public class ParserTests
    {
        [Theory]
        [InlineData(ParserReturnCode.Continue, false)]
        [InlineData(ParserReturnCode.PageLimitReached, false)]
        [InlineData(ParserReturnCode.Finished, true)]
        [InlineData(ParserReturnCode.NoError, true)]
        [InlineData(ParserReturnCode.HeaderComplete, true)]
        [InlineData(ParserReturnCode.InvalidDataError, true)]
        public void IsParserErrorCode_OnlyContinueAndPageLimitAreNotErrors(ParserReturnCode code, bool isError)
        {
            // Only Continue and PageLimitReached count as non-errors; even NoError, Finished and
            // HeaderComplete are reported as errors.
            Assert.Equal(isError, ParserApi.IsParserErrorCode(code));
        }

        [Fact]
        public void PageProperties_ToString_WritesTheAnalysisLine()
        {
            var page = new PageProperties
            {
                PageNumber = 3, Copies = 2, Duplex = PageDuplex.BackPageSide, IsColorSet = true,
                PaperWidth = 4960, PaperHeight = 7016, IsColor = false,
                C = 2, M = 0.12345, Y = 0, K = 1.5, Grey = 0.25, Area = 100
            };

            // Duplex prints True for BackPageSide, and each coverage value keeps one to three
            // decimals, so 2 gives 2.0, 0.12345 gives 0.123 and 0.25 stays 0.25.
            Assert.Equal("Page:[3] Copies:[2] Duplex:[True] ColorSet:[True] Size:[4960,7016] Color:[False] " +
                         "Coverage:[2.0, 0.123, 0.0, 1.5, 0.25, 100.0]", page.ToString());
            page.Duplex = PageDuplex.None;
            Assert.Contains("Duplex:[False]", page.ToString());
        }

        [Fact]
        public void PageProperties_GetTheParsersNamesAsStringBuilders()
        {
            var handle = ParserApi.ParserInit(ParserApi.FontPath, null, out _);
            Assert.True(ParserApi.SetParam(handle, ParserParamType.Generic, "dpi", "150"));
            var data = Encoding.ASCII.GetBytes("page 1\f");
            // One form feed ends the single page, and FlushData follows the data so the page is
            // complete before GetFirstPageProperties fills page.
            ParserApi.ProcessData(handle, data, data.Length);
            ParserApi.FlushData(handle);
            var page = new PageProperties();

            Assert.NotEqual(IntPtr.Zero, ParserApi.GetFirstPageProperties(handle, page));
            // The handle is closed before the checks, and PaperFormat stays readable because it
            // belongs to page.
            ParserApi.ParserClose(handle);

            Assert.IsType<StringBuilder>(page.PaperFormat);
            Assert.Equal("A4", page.PaperFormat.ToString());
        }
    }
}
