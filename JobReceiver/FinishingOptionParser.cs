/*
 * Decodes a job's leading bytes as text and fills a fresh BasicOptions with duplex, copies,
 * grayscale, stapling, punching and binding, each taken from case-insensitive regular-expression
 * matches; the generic Value helper turns a matched keyword into a member of an enum.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Contracts;

namespace JobReceiver
{
    /// <summary>
    /// Reads the finishing a job's header asks for: PJL "@PJL SET" lines and PostScript
    /// setpagedevice keys. What the header does not say keeps its default.
    /// </summary>
    public class FinishingOptionParser : IFinishingOptionParser
    {
        /// <summary>
        /// CultureInvariant keeps IgnoreCase from depending on the thread's culture, so "set" and
        /// "SET" match alike on every machine.
        /// </summary>
        private const RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        public BasicOptions Parse(byte[] buffer, List<JobLanguage> jobLanguages)
        {
            // Latin-1 maps each byte to one character, so binary job data never fails to decode
            // before the patterns run.
            var header = Encoding.GetEncoding("iso-8859-1").GetString(buffer);
            var basicOptions = new BasicOptions();

            // Binding is only looked at when duplex is on; without a duplex key, Side keeps
            // BasicOptions' Simplex default.
            if (Regex.IsMatch(header, @"@PJL\s+SET\s+DUPLEX\s*=\s*ON|/Duplex\s+true", options))
            {
                // Short edge needs an explicit SHORTEDGE binding or /Tumble true; every other
                // duplex job counts as long edge.
                basicOptions.Side = Regex.IsMatch(header, @"@PJL\s+SET\s+BINDING\s*=\s*SHORTEDGE|/Tumble\s+true", options)
                    ? SideFinishingOption.DuplexShortEdge
                    : SideFinishingOption.DuplexLongEdge;
            }

            // Each alternative has its own group: a PJL hit fills group 1 and a PostScript hit
            // fills group 2. Regex.Match takes the leftmost hit, so "@PJL SET QTY=3" placed before
            // "/NumCopies 2" gives 3.
            var copies = Regex.Match(header, @"@PJL\s+SET\s+(?:COPIES|QTY)\s*=\s*(\d+)|/NumCopies\s+(\d+)", options);
            if (copies.Success)
            {
                basicOptions.Copies = int.Parse(copies.Groups[1].Success ? copies.Groups[1].Value : copies.Groups[2].Value);
            }

            basicOptions.IsBW = Regex.IsMatch(header, @"@PJL\s+SET\s+RENDERMODE\s*=\s*GRAYSCALE|/ProcessColorModel\s*/DeviceGray", options);
            basicOptions.Stapling = Value(header, "STAPLE", "Staple", Stapling.Unset);
            basicOptions.Punching = Value(header, "PUNCH", "Punch", Punching.Unset);
            basicOptions.Binding = Value<SafeQCloudBinding?>(header, "BIND", "Binding", null);
            return basicOptions;
        }

        /// <summary>
        /// The value named after a member of T, from "@PJL SET pjlKey=Name" or "/postScriptKey /Name".
        /// </summary>
        private static T Value<T>(string header, string pjlKey, string postScriptKey, T defaultValue)
        {
            var match = Regex.Match(header, $@"@PJL\s+SET\s+{pjlKey}\s*=\s*(\w+)|/{postScriptKey}\s*/(\w+)", options);
            if (!match.Success)
            {
                return defaultValue;
            }

            var name = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
            // For SafeQCloudBinding? the parse runs on the underlying enum, and the boxed result
            // then casts to the nullable type.
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            try
            {
                // Matching ignores case, so "@PJL SET PUNCH=x" finds a member named x in any
                // casing. When no member has that name, Enum.Parse throws ArgumentException and
                // the default comes back.
                return (T)Enum.Parse(type, name, true);
            }
            catch (ArgumentException)
            {
                return defaultValue;
            }
        }
    }
}
