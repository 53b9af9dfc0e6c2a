/*
 * Works out which printer languages a received job buffer is written in and stores them on the
 * job. The instance method skips the work when languages are already set. Otherwise it calls the
 * static Detect with the encoding and default language from the receive configuration. Static
 * Detect skips leading zero bytes and then tries, in turn, a three-byte binary header, text
 * prefixes with PJL and XCPT checks, the EJL header, four-byte signatures and a leading escape
 * byte, falling back to the default language. The helpers append to one shared list, so its order
 * follows the order of detection.
 */
using Configuration;
using Contracts;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace JobReceiver
{
    /// <summary>
    /// Provides functionality for detecting languages of received print jobs.
    /// </summary>
    public class JobLanguageDetector : IJobLanguageDetector
    {
        #region Fields

        /// <summary>
        /// These four constants are compared against the first four bytes of the buffer read as an
        /// Int32. Any match is reported as XPS, but only when no earlier check has found a
        /// language.
        /// </summary>
        private const int xpsZipLocalFile = 0x04034B50;
        private const int xpsZipCentralDirectoryRecord = 0x02014B50;
        private const int xpsZip64CentralDirectoryEnd = 0x06064B50;
        private const int xpsZipCentralDirectoryEnd = 0x06054B50;
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IReceiveConfiguration receiveConfiguration;

        #endregion Fields

        #region Ctors

        public JobLanguageDetector(IReceiveConfiguration receiveConfiguration)
        {
            this.receiveConfiguration = receiveConfiguration;
        }

        #endregion Ctors

        #region IJobLanguageDetector Members

        /// <summary>
        /// Detects job languages.
        /// </summary>
        /// <param name="jobProcessing">Job processing data.</param>
        /// <param name="jobBuffer">Job buffer to process.</param>
        public async Task Detect(JobProcessing jobProcessing, byte[] jobBuffer)
        {
            // The null-conditional makes a null list compare as false, so a null or empty list
            // leads to detection, while any existing entry leaves the job unchanged.
            if (jobProcessing.JobInfo.JobLanguages?.Count > 0)
            {
                logger.Debug(
                    $"Job languages [{string.Join(", ", jobProcessing.JobInfo.JobLanguages)}] has already been detected for job [{jobProcessing.JobInfo.Id}]. No need to detect them again");

                return;
            }

            Guid jobId = jobProcessing.JobInfo.Id;
            logger.Debug($"Detecting languages for job [{jobId}].");

            // Replaces the job's list with a new one that always holds at least one entry, because
            // every path of the static method adds a language.
            jobProcessing.JobInfo.JobLanguages = Detect(jobBuffer, receiveConfiguration.LprEncoding, 
                receiveConfiguration.DefaultJobLanguage);
            
            logger.Debug(
                $"Detected languages [{string.Join(", ", jobProcessing.JobInfo.JobLanguages)}], jobId=[{jobId}], jobStatus=[languagesDetected].");
        }

        #endregion IJobLanguageDetector Members

        /// <summary>
        /// A language found early stops the later checks, since the signature and fallback steps
        /// run only while the list is empty. Example: the bytes 00 00 followed by "%PDF-1.4" give
        /// offset 2 and match the PDF prefix; the XCPT scan then runs, and the result is [PDF]
        /// unless XCPT text is present.
        /// </summary>
        public static List<JobLanguage> Detect(byte[] data, System.Text.Encoding dataEncoding, JobLanguage defaultLanguage)
        {
            var languages = new List<JobLanguage>();

            // Remove any leading 0 characters.
            var offset = data.TakeWhile(x => x == 0).Count();
            // An empty job, or one of zero bytes only, has nothing to detect.
            if (offset == data.Length)
            {
                languages.Add(defaultLanguage);
                return languages;
            }

            //Detect for printer job control language
            if (data[offset] == 0xCD && data[offset + 1] == 0xCA && data[offset + 2] == 0x10)
            {
                languages.Add(JobLanguage.OKI_CPCA);

                // The parser gets the whole buffer, including any leading zeros that offset
                // skipped, and appends any further languages it finds after OKI_CPCA.
                DetectCpca(languages, data);

                return languages;
            }

            // A job may be text-based when its first non-zero byte is printable above space, an
            // escape followed by '%' or 'E', or a CR LF pair. For example, "%!PS" starts with 0x25
            // and qualifies, while a leading space (0x20) or ESC 0x01 does not.
            var mightBePjlJob = data[offset] > 0x20 ||
                                data[offset] == 0x1B && (data[offset + 1] == '%' || data[offset + 1] == 'E') ||
                                data[offset] == '\r' && data[offset + 1] == '\n';
            // Decodes from offset to the end with the configured encoding, so the prefix tests
            // below see the first non-zero character at position 0.
            var jobData = dataEncoding.GetString(data, offset, data.Length - offset);

            if (mightBePjlJob)
            {
                // Only the first matching branch adds a language. The UEL string followed by ESC E
                // is tested as a prefix for PCL before the general Contains test, so such a job is
                // PCL without any PJL parsing.
                if (jobData.StartsWith("%!PS")) languages.Add(JobLanguage.PostScript);
                else if (jobData.StartsWith("%PDF-")) languages.Add(JobLanguage.PDF);
                else if (jobData.StartsWith("\x1B%-12345X\u001BE") || jobData.StartsWith("\u001BE")) languages.Add(JobLanguage.PCL);
                else if (jobData.Contains("\x1B%-12345X")) DetectPjlLanguages(languages, jobData, defaultLanguage);

                // Runs whether or not a branch above matched, so a job can end up with only XCPT,
                // and that entry also stops the XPS and default steps.
                DetectXcpt(languages, jobData);
            }

            else if (jobData.StartsWith("\x1B\x01@EJL") || /*Lavaflow*/ jobData.StartsWith("   \x1B\x01@EJL"))
            {
                languages.Add(JobLanguage.EJL);
            }

            if (!languages.Any())
            {
                // Buffers shorter than four bytes give 0, which matches none of the constants. The
                // read starts at index 0 and uses the machine's byte order.
                var commonProcessLanguage = data.Length >= 4 ? BitConverter.ToInt32(data, 0) : 0;

                /*Recheck if it's not compressed document, i.e. Xps (.xpsx), Office documents (.docx, .xlsx, .pptx)*/
                if (commonProcessLanguage == xpsZipLocalFile ||
                    commonProcessLanguage == xpsZip64CentralDirectoryEnd ||
                    commonProcessLanguage == xpsZipCentralDirectoryEnd ||
                    commonProcessLanguage == xpsZipCentralDirectoryRecord)
                {
                    languages.Add(JobLanguage.XPS);
                }
            }

            // Set default language if it's still undetected.
            if (!languages.Any())
            {
                // An escape byte reaching this point is not followed by '%' or 'E' and does not
                // begin the EJL header, because those cases were handled above.
                if (data[offset] == '\x1B')
                {
                    languages.Add(JobLanguage.PCL);
                    logger.Debug($"No language detected - trying PCL5 as the job data starts with [ESC] character.");
                }
                else
                {
                    languages.Add(defaultLanguage);
                    logger.Debug($"No language detected - using default [{defaultLanguage}].");
                }
            }

            return languages;
        }

        /// <summary>
        /// Always adds PJL first, then at most one more language taken from the first ENTER
        /// LANGUAGE command, so a job without that command yields only PJL. The regex needs the
        /// command words in upper case, but the language name is compared case-insensitively.
        /// </summary>
        private static void DetectPjlLanguages(List<JobLanguage> languages, string jobData, JobLanguage defaultLanguage)
        {
            languages.Add(JobLanguage.PJL);

            var match = Regex.Match(jobData, @"@PJL\s+ENTER\s+LANGUAGE\s*=\s*(?<enterLanguage>\w+)");
            if (!match.Success) return;

            var enterLanguage = match.Groups["enterLanguage"].Value;

            // Example: "@PJL ENTER LANGUAGE = pcl6" captures "pcl6", which upper-cases to "PCL6"
            // and yields [PJL, PCLXL].
            switch (enterLanguage.ToUpperInvariant())
            {
                case "POSTSCRIPT":
                    languages.Add(JobLanguage.PostScript);
                    return;
                case "PDF":
                    languages.Add(JobLanguage.PDF);
                    return;
                case "PCL":
                case "PCL5":
                case "PCL5E":
                case "PCL5C":
                    languages.Add(JobLanguage.PCL);
                    return;
                case "PCLXL":
                case "PCL6":
                    languages.Add(JobLanguage.PCLXL);
                    return;
                case "PCL3GUI":
                    languages.Add(JobLanguage.PCL3GUI);
                    return;
                case "HPGL":
                case "HPGL2":
                    languages.Add(JobLanguage.HPGL);
                    return;
                case "RPCS":
                    languages.Add(JobLanguage.RPCS);
                    return;
                case "QPDL":
                    languages.Add(JobLanguage.QPDL);
                    return;
                case "LAVAFLOW":
                    languages.Add(JobLanguage.EJL);
                    return;
            }

            // An unrecognised name still gets a second entry, the default language, after PJL.
            logger.Debug($"Unsupported PJL enter language [{enterLanguage}] setting default [{defaultLanguage}].");
            languages.Add(defaultLanguage);
        }

        private static void DetectXcpt(List<JobLanguage> languages, string jobData)
        {
            // Matches a "@PJL XCPT" command, or an xpif opening tag followed anywhere later by a
            // closing tag. The (.|\n) lets that span cross lines, and case is ignored for both
            // forms.
            var xcptRegex = new Regex(@"@PJL\s+XCPT|<xpif(.|\n)*</xpif",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            if (xcptRegex.IsMatch(jobData))
            {
                languages.Add(JobLanguage.XCPT);
            }
        }

        private static void DetectCpca(List<JobLanguage> languages, byte[] data)
        {
            // Disposing the reader also closes the memory stream it wraps.
            using (BinaryReader reader = new BinaryReader(new MemoryStream(data)))
            {
                new LanguageDetection.CpcaLanguageParser().AnalyseStream(languages, reader);
            }
        }
    }
}
