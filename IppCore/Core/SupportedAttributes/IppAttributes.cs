/*
 * Attribute names as they appear on the wire in IPP messages, kept as string constants so that
 * requests and responses use one spelling. The first block holds operation and job attributes, and
 * the second holds printer description attributes. Several names appear under two constants with
 * the same string value, so comparing against either gives the same result. A name says nothing
 * about the syntax of its value; the sender picks the IppTag for each value, and several of these
 * names take their values from the enums elsewhere in this library.
 */
namespace IppCore.Core.SupportedAttributes
{
    /// <summary>
    /// Holds only const fields, which belong to the type, so no instance is needed to read them.
    /// </summary>
    public class IppAttributes
    {
        /// <summary>
        /// Integer job number the printer assigns; together with printer-uri it names a job in
        /// later requests.
        /// </summary>
        public const string JobId = "job-id";
        public const string JobUri = "job-uri";
        public const string JobUuid = "job-uuid";
        public const string JobPrinterUri = "job-printer-uri";
        public const string JobName = "job-name";
        public const string JobImpressions = "job-impressions";
        public const string JobImpressionsCompleted = "job-impressions-completed";
        public const string JobOriginatingUserName = "job-originating-user-name";
        /// <summary>
        /// Enum value matching JobState, from 3 for pending to 9 for completed.
        /// </summary>
        public const string JobState = "job-state";
        /// <summary>
        /// The wire name is plural, job-state-reasons, and carries a set of keywords.
        /// </summary>
        public const string JobStateReason = "job-state-reasons";
        public const string TimeAtCreation = "time-at-creation";
        public const string TimeAtProcessing = "time-at-processing";
        public const string TimeAtCompleted = "time-at-completed";
        public const string JobPrinterUpTime = "job-printer-up-time";
        /// <summary>
        /// MIME type such as application/pdf, sent with the MimeMediaType tag.
        /// </summary>
        public const string DocumentFormat = "document-format";
        /// <summary>
        /// Integer count of copies, limited by copies-supported.
        /// </summary>
        public const string Copies = "copies";
        public const string OutputMode = "output-mode";
        public const string Sides = "sides";      
        public const string PrintColorMode = "print-color-mode";
        public const string StatusMessage = "status-message";
        public const string DetailedStatusmessage = "detailed-status-message";
        public const string RequestingUsername = "requesting-user-name";
        /// <summary>
        /// Holds the same string as AttributesNaturalLanguage.
        /// </summary>
        public const string AttributesnaturalLanguage = "attributes-natural-language";
        public const string Compression = "compression";
        /// <summary>
        /// In each request this must be the first operation attribute, followed by
        /// attributes-natural-language, before any others.
        /// </summary>
        public const string AttributesCharset = "attributes-charset";
        public const string AttributesNaturalLanguage = "attributes-natural-language";
        /// <summary>
        /// URI of the target printer; with job-id it also selects a job.
        /// </summary>
        public const string PrinterUri = "printer-uri";
        /// <summary>
        /// Keyword such as completed or not-completed that filters a GetJobs request.
        /// </summary>
        public const string WhichJobs = "which-jobs";
        /// <summary>
        /// Boolean in SendDocument that marks the final document of a job made with CreateJob.
        /// </summary>
        public const string LastDocument = "last-document";


        public const string CharsetConfigured = "charset-configured";
        public const string CharsetSupported = "charset-supported";
        /// <summary>
        /// Boolean that is true when the printer can print in color.
        /// </summary>
        public const string ColorSupported = "color-supported";
        public const string CompressionSupported = "compression-supported";
        public const string CopiesDefault = "copies-default";
        /// <summary>
        /// A range of integers, encoded as RangeOfInteger with the lower bound first and the upper
        /// bound second.
        /// </summary>
        public const string CopiesSupported = "copies-supported";
        public const string DocumentFormatDefault = "document-format-default";
        public const string DocumentFormatPrefered = "document-format-preferred";
        public const string DocumentFormatSupported = "document-format-supported";
        /// <summary>
        /// Same string as GeneratedNaturalLanguageSupported.
        /// </summary>
        public const string GenerateNaturalLanguageSupported = "generated-natural-language-supported";

        public const string IdentifyActionsDefault = "identify-actions-default";
        public const string IdentifyActionsSupported = "identify-actions-supported";
        /// <summary>
        /// Same string as IppFeaturesSupported.
        /// </summary>
        public const string IPPFeaturesSupported = "ipp-features-supported";
        /// <summary>
        /// Same string as IppVersionsSupported.
        /// </summary>
        public const string IPPVersionsSupported = "ipp-versions-supported";
        public const string JobCreationAttributesSupported = "job-creation-attributes-supported";
        public const string JpegXDimensionSupported = "jpeg-x-dimension-supported";
        public const string JpegYDimensionSupported = "jpeg-y-dimension-supported";
        public const string LandscapeOrientationRequestedPreferred = "landscape-orientation-requested-preferred";
        public const string MediaBottomMarginSupported = "media-bottom-margin-supported";
        public const string MediaLeftMarginSupported = "media-left-margin-supported";
        public const string MediaRightMarginSupported = "media-right-margin-supported";
        public const string MediaTopMarginSupported = "media-top-margin-supported";
        /// <summary>
        /// Collection values, each describing one medium with members such as media-size and
        /// media-source; Utility.CreateIppCollection builds such nested values.
        /// </summary>
        public const string MediaColDatabase = "media-col-database";
        public const string MediaColDefault = "media-col-default";
        public const string MediaColSupported = "media-col-supported";
        public const string MediaColReady = "media-col-ready";
        public const string MediaDefault = "media-default";
        public const string MediaSizeSupported = "media-size-supported";
        public const string MediaSourceSupported = "media-source-supported";
        public const string PrinterInputTray = "printer-input-tray";
        public const string MediaSupported = "media-supported";
        public const string MediaTypeSupported = "media-type-supported";
        public const string MultipleDocumentJobsSupported = "multiple-document-jobs-supported";
        public const string MultipleDocumentHandlingSupported = "multiple-document-handling-supported";
        public const string MultipleDocumentHandlingDefault = "multiple-document-handling-default";
        /// <summary>
        /// Integer number of seconds the printer waits for the next SendDocument or SendUri before
        /// acting on the job by itself.
        /// </summary>
        public const string MultipleOperationTimeOut = "multiple-operation-time-out";
        public const string NaturalLanguageConfigured = "natural-language-configured";
        /// <summary>
        /// Lists the supported operations as enum values, which are the OperationId codes.
        /// </summary>
        public const string OperationsSupported = "operations-supported";
        /// <summary>
        /// Values come from the Orientation enum, 3 to 7.
        /// </summary>
        public const string OrientationRequestedSupported = "orientation-requested-supported";
        public const string OrientationRequestedDefault = "orientation-requested-default";
        public const string OutputBinSupported = "output-bin-supported";
        public const string OutputBinDefault = "output-bin-default";
        public const string PageRangesSupported = "page-ranges-supported";
        public const string PdfKOctetsSupported = "pdf-k-octets-supported";
        public const string PdfVersionsSupported = "pdf-versions-supported";
        public const string PdlOverrideSupported = "pdl-override-supported";
        public const string PrintColorModeSupported = "print-color-mode-supported";
        public const string PrintColorModeDefault = "print-color-mode-default";
        public const string PrintContentOptimizeDefault = "print-content-optimize-default";
        public const string PrintContentOptimizeSupported = "print-content-optimize-supported";
        /// <summary>
        /// Values come from the PrintQuality enum, 3 to 5.
        /// </summary>
        public const string PrintQualitySupported = "print-quality-supported";
        public const string PrintQualityDefault = "print-quality-default";
        public const string PrintScalingSupported = "print-scaling-supported";
        public const string PrintScalingDefault = "print-scaling-default";
        public const string JpegKOctetsSupported = "jpeg-k-octets-supported";
        public const string MediaReady = "media-ready";
        public const string Finishings = "finishings";
        public const string FinishingsCol = "finishings-col";
        public const string FinishingsDefault = "finishings-default";
        /// <summary>
        /// Values come from the FinishingsSupported enum, for example 4 for staple.
        /// </summary>
        public const string FinishingsSupported = "finishings-supported";
        public const string PrinterKind = "printer-kind";
        public const string PrinterDeviceId = "printer-device-id";
        public const string PrinterDnsSdName = "printer-dns-sd-name";
        public const string PrinterInfo = "printer-info";
        public const string MarkerColors = "marker-colors";
        public const string MarkerHighLevels = "marker-high-levels";
        public const string MarkerLevels = "marker-levels";
        public const string MarkerLowLevels = "marker-low-levels";
        public const string MarkerNames = "marker-names";
        public const string MarkerTypes = "marker-types";
        public const string PagesPerMinute = "pages-per-minute";
        public const string PagesPerMinuteColor = "pages-per-minute-color";
        public const string PrinterIsAcceptingJobs = "printer-is-accepting-jobs";
        public const string PrinterName = "printer-name";
        /// <summary>
        /// Enum value from PrinterState: 3 for idle, 4 for processing, 5 for stopped.
        /// </summary>
        public const string PrinterState = "printer-state";
        public const string PrinterStateReasons = "printer-state-reasons";
        /// <summary>
        /// Lists the printer's URIs; uri-security-supported and uri-authentication-supported hold
        /// one entry per URI here, in the same order.
        /// </summary>
        public const string PrinterUriSupported = "printer-uri-supported";
        public const string UriAuthenticationSupported = "uri-authentication-supported";
        public const string UriSecuritySupported = "uri-security-supported";
        public const string UrfSupported = "urf-supported";
        public const string SidesDefault = "sides-default";
        public const string SidesSupported = "sides-supported";
        public const string PrinterGeoLocation = "printer-geo-location";
        public const string PrinterLocation = "printer-location";
        public const string PrinterMakeAndModel = "printer-make-and-model";
        public const string PrinterMoreInfo = "printer-more-info";
        public const string PrinterOutputTray = "printer-output-tray";
        public const string PrinterResolutionDefault = "printer-resolution-default";
        /// <summary>
        /// Resolution values are two 4-byte integers followed by a unit byte from Metric.
        /// </summary>
        public const string PrinterResolutionSupported = "printer-resolution-supported";
        public const string PrinterSupplyinfoUri = "printer-supply-info-uri";
        /// <summary>
        /// Integer seconds since the printer started; the job time-at attributes use the same
        /// clock.
        /// </summary>
        public const string PrinterUpTime = "printer-up-time";
        public const string PrinterUuid = "printer-uuid";
        public const string QueuedJobCount = "queued-job-count";
        public const string PrinterFirmwareName = "printer-firmware-name";
        public const string PrinterFirmwareStringVersion = "printer-firmware-string-version";
        public const string PrinterFirmwarePatches = "printer-firmware-patches";
        public const string PrinterFirmwareVersion = "printer-firmware-version";
        public const string GeneratedNaturalLanguageSupported = "generated-natural-language-supported";
        public const string IppFeaturesSupported = "ipp-features-supported";
        public const string IppVersionsSupported = "ipp-versions-supported";
        /// <summary>
        /// Same string as PrinterSupplyinfoUri.
        /// </summary>
        public const string PrinterSupplyInfoUri = "printer-supply-info-uri";
        public const string PrinterIcons = "printer-icons";
        /// <summary>
        /// Keywords are listed in JpegFeaturesSupported.
        /// </summary>
        public const string JpegFeaturesSupported = "jpeg-features-supported";
    }
}
