/*
 * Result of a parser process run, held in get-only properties: page groups, page count, a
 * black-and-white flag and a status. Success, Stopped and Unparsable map one to one to the
 * Success, Error and Exception statuses. Both factories give an empty result with zero pages:
 * Failed() reads as Stopped and Crashed() as Unparsable.
 */
using System.Collections.Generic;

namespace JobReceiver
{
    public class ParserProcessResult
    {
        /// <summary>
        /// Kept as an ordered list of pairs, so PostScriptPdfAnalyzer can take the first group as
        /// Pages[0].
        /// </summary>
        public List<KeyValuePair<string, List<Page>>> Pages { get; }
        public int PageCount { get; }
        public bool ForceBwInPjl { get; }
        public ParserProcessResultStatus Result { get; }

        public bool Success => Result == ParserProcessResultStatus.Success;
        public bool Stopped => Result == ParserProcessResultStatus.Error;
        public bool Unparsable => Result == ParserProcessResultStatus.Exception;

        public ParserProcessResult(List<KeyValuePair<string, List<Page>>> pages, int pageCount, bool forceBwInPjl, ParserProcessResultStatus status)
        {
            Pages = pages;
            PageCount = pageCount;
            ForceBwInPjl = forceBwInPjl;
            Result = status;
        }

        public static ParserProcessResult Failed()
        {
            return new ParserProcessResult(new List<KeyValuePair<string, List<Page>>>(), 0, false, ParserProcessResultStatus.Error);
        }

        public static ParserProcessResult Crashed()
        {
            return new ParserProcessResult(new List<KeyValuePair<string, List<Page>>>(), 0, false, ParserProcessResultStatus.Exception);
        }
    }
}
