using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Configuration;
using Contracts;

[assembly: InternalsVisibleTo("Tests")]

namespace JobReceiver
{
	internal partial class ParserProcessRunner
	{
		private const double inchesToMillimetersFactor = 25.4;

		/// <summary>
		/// One line of Parser.PageProperties.ToString(); its size is in pixels at the analysis
		/// resolution.
		/// </summary>
		private static readonly Regex pageLine = new Regex(
			@"^Page:\[(\d+)\] Copies:\[(\d+)\] Duplex:\[(\w+)\] ColorSet:\[(\w+)\] Size:\[(\d+),(\d+)\] Color:\[(\w+)\] Coverage:\[([^\]]*)\]");

		/// <summary>
		/// Reads one page line into a Page, adds it to the group of the page before it when both
		/// have one paper size (else to a new group) and counts it.
		/// </summary>
		internal void ParsePage(string data)
		{
			var match = pageLine.Match(data);
			if (!match.Success)
			{
				logger.Warn($"Cannot read parser line [{data}].");
				return;
			}

			var pageNumber = int.Parse(match.Groups[1].Value);
			var isDuplex = bool.Parse(match.Groups[3].Value);
			var coverage = match.Groups[8].Value.Split(new[] { ", " }, StringSplitOptions.None)
				.Select(value => double.Parse(value, CultureInfo.InvariantCulture)).ToArray();
			var page = new Page(
				pageNumber: pageNumber,
				sheetNumber: isDuplex ? (pageNumber + 1) / 2 : pageNumber,
				paperWidth: ToMillimeters(int.Parse(match.Groups[5].Value)),
				paperHeight: ToMillimeters(int.Parse(match.Groups[6].Value)),
				isDuplex: isDuplex,
				isEmpty: false,
				color: bool.Parse(match.Groups[7].Value) ? PageColor.Color : PageColor.BlackAndWhite,
				colorCoverage: new ColorCoverage(coverage[0], coverage[1], coverage[2], coverage[3], coverage[4], coverage[5]),
				copies: int.Parse(match.Groups[2].Value),
				colorSet: bool.Parse(match.Groups[4].Value));

			var key = $"{page.PaperWidth}x{page.PaperHeight}";
			if (pages.Count > 0 && pages[pages.Count - 1].Key == key)
			{
				pages[pages.Count - 1].Value.Add(page);
			}
			else
			{
				pages.Add(new KeyValuePair<string, List<Page>>(key, new List<Page> { page }));
			}
			pageCount++;
		}

		private int ToMillimeters(int pixelCount)
		{
			return (int)Math.Round(pixelCount / (double)receiveConfiguration.JobAnalysisResolution.ToDpi() * inchesToMillimetersFactor);
		}
	}
}
