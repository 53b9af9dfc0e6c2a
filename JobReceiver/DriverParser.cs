/*
 * Classifies a print job's driver from its raw bytes. When the job languages include PJL, the
 * lines between two marker strings are extracted and searched for COMMENT lines carrying known
 * values. Otherwise no lines are read and the result is Driver.Default.
 */
using Contracts;
using JobReceiver;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace JobReceiver
{
    public class DriverParser : IDriverParser
    {
        private readonly IBufferExtractor extractor;

        public DriverParser(IBufferExtractor extractor)
        {
            this.extractor = extractor;
        }

        public Driver Parse(byte[] buffer, List<JobLanguage> jobLanguages)
        {
            var pjlSource = jobLanguages.Contains(JobLanguage.PJL)
                ? extractor.ExtractLines("\u001B%-12345X", "@PJL ENTER LANGUAGE", buffer)
                : null;

            // The Hcp check runs first, so a job whose comments match both driver checks is
            // reported as Hcp.
            if (IsHcpDriver(pjlSource)) return Driver.Hcp;
            if (IsSafeQDriver(pjlSource)) return Driver.SafeQ;

            return Driver.Default;
        }

        private bool IsHcpDriver(List<string> pjlSource)
        {
            return TryParseTextValue("COMMENT", "EveryonePrint Universal Print Driver", pjlSource);
        }

        private bool IsSafeQDriver(List<string> pjlSource)
        {
            return TryParseTextValue("COMMENT", "YST-COLOR*", pjlSource) ||
                   TryParseTextValue("COMMENT", "YST-DUPLEX*", pjlSource) ||
                   TryParseTextValue("COMMENT", "YST-PAPER*", pjlSource);
        }

        /// <summary>
        /// A line counts only when it matches both patterns, each used as a case-insensitive
        /// regular expression found anywhere in the line; for example a line containing COMMENT and
        /// YST-PAPER satisfies the third SafeQ check. Null or empty input yields false.
        /// </summary>
        private bool TryParseTextValue(string lineRule, string valueRule, List<string> lines)
        {
            if (lines == null) return false;
            foreach (var line in lines)
            {
                if (Regex.Match(line, lineRule, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Success)
                {
                    if (Regex.Match(line, valueRule, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                        .Success)
                        return true;
                }
            }

            return false;
        }
    }
}
