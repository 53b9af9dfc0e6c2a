/*
 * Holds a printer's IPP description as plain .NET values and turns each one, on demand, into an
 * IppAttribute or IppCollection that carries the IPP attribute name and value tag. Callers assign
 * the properties in the first region, then read the matching ...Attribute or ...Collection
 * properties in the second. Each of those getters is expression-bodied, so it builds a new object
 * from the current values every time it is read; nothing is cached, and a later assignment shows
 * up on the next read. The byte encoding itself is left to the ConvertToByte extensions,
 * Resolution.GetResolutionAsBytes and Utility.CreateIppCollection; the getters only choose the
 * tag, the wire name and whether the value goes out as one value or as one per element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IppCore.Core;
using IppCore.Helpers;
using IppCore.Printers.Attributes;

namespace IppCore.Printers
{
    /// <summary>
    /// A mutable bag with no constructor or checks. Until a caller assigns them, strings, sequences
    /// and tuples are null and numbers and booleans are 0 or false. The converters read whatever is
    /// stored at the moment they run.
    /// </summary>
    public class Printer
    {
        #region APIs Printer Properties

        /// <summary>
        /// The only property with no converter in the conversion region, so it never becomes an IPP
        /// attribute through this class.
        /// </summary>
        public long Id { get; set; }
        public string CharsetConfigured { get; set; }
        /// <summary>
        /// A single string even though it goes out under a "-supported" name. Its converter wraps
        /// it in a one-element array, so exactly one charset value is emitted.
        /// CompressionSupported, MediaSourceSupported, MediaTypeSupported and PrinterStateReasons
        /// follow the same single-string shape.
        /// </summary>
        public string CharsetSupported { get; set; }
        public bool ColorSupported { get; set; }
        public string CompressionSupported { get; set; }
        public int CopiesDefault { get; set; }
        /// <summary>
        /// A pair of ints that becomes one rangeOfInteger value: the converter encodes the whole
        /// tuple into a single byte array rather than emitting two Integer values. The JPEG
        /// dimension and k-octets properties and PdfKOctetsSupported have the same shape.
        /// </summary>
        public Tuple<int, int> CopiesSupported { get; set; }
        public string DocumentFormatDefault { get; set; }
        public string DocumentFormatPrefered { get; set; }
        public IEnumerable<string> DocumentFormatSupported { get; set; }
        public IEnumerable<string> GeneratedNaturalLanguageSupported { get; set; }
        public string IdentifyActionsDefault { get; set; }
        public IEnumerable<string> IdentifyActionsSupported { get; set; }
        public IEnumerable<string> IppFeaturesSupported { get; set; }
        public IEnumerable<string> IppVersionsSupported { get; set; }
        public IEnumerable<string> JobCreationAttributesSupported { get; set; }
        public Tuple<int, int> JpegXDimensionSupported { get; set; }
        public Tuple<int, int> JpegYDimensionSupported { get; set; }
        /// <summary>
        /// Stored as a raw int and emitted with the Enum tag, so the caller stores the numeric code
        /// directly; nothing in this class maps names to numbers. The orientation, quality,
        /// finishings and printer-state properties work the same way.
        /// </summary>
        public int LandscapeOrientationRequestedPreferred { get; set; }
        public int MediaBottomMarginSupported { get; set; }
        public int MediaLeftMarginSupported { get; set; }
        public int MediaTopMarginSupported { get; set; }
        public int MediaRightMarginSupported { get; set; }
        /// <summary>
        /// Each element is already a complete IppCollection. Its converter hands them as a list to
        /// Utility.CreateIppCollection instead of going through ConvertToByte.
        /// </summary>
        public IEnumerable<IppCollection> MediaColDatabase { get; set; }
        /// <summary>
        /// A single collection. Its converter passes it through CopyCollectionChangeName with
        /// "media-col-default" before wrapping, so the name stored inside this object does not
        /// decide the emitted name.
        /// </summary>
        public IppCollection MediaColDefault { get; set; }
        public IEnumerable<string> MediaColSupported { get; set; }
        public IEnumerable<IppCollection> MediaColReady { get; set; }
        public string MediaDefault { get; set; }
        public IEnumerable<IppCollection> MediaSizeSupported { get; set; }    
        public string MediaSourceSupported { get; set; }
        public string PrinterInputTray { get; set; }
        public string MediaTypeSupported { get; set; }
        public bool MultipleDocumentJobsSupported { get; set; }
        public IEnumerable<string> MultipleDocumentHandlingSupported { get; set; }
        public string MultipleDocumentHandlingDefault { get; set; }
        public int MultipleOperationTimeOut { get; set; }
        public string NaturalLanguageConfigured { get; set; }
        /// <summary>
        /// Multi-valued Enum attribute: each int in the sequence becomes one value, so a
        /// three-element sequence produces three values.
        /// </summary>
        public IEnumerable<int> OperationsSupported { get; set; }
        public IEnumerable<int> OrientationRequestedSupported { get; set; }
        public int OrientationRequestedDefault { get; set; }
        public IEnumerable<string> OutputBinSupported { get; set; }
        public string OutputBinDefault { get; set; }
        public bool PageRangesSupported { get; set; }
        public Tuple<int, int> PdfKOctetsSupported { get; set; }
        public IEnumerable<string> PdfVersionsSupported { get; set; }
        public string PdlOverrideSupported { get; set; }
        public IEnumerable<string> PrintColorModeSupported { get; set; }
        public string PrintColorModeDefault { get; set; }
        public IEnumerable<string> PrintContentOptimizeSupported { get; set; }
        public string PrintContentOptimizeDefault { get; set; }
        public IEnumerable<int> PrintQualitySupported { get; set; }
        public int PrintQualityDefault { get; set; }
        public IEnumerable<string> PrintScalingSupported { get; set; }
        public string PrintScalingDefault { get; set; }
        public Tuple<int, int> JpegKOctetsSupported { get; set; }
        public int FinishingsDefault { get; set; }
        public IEnumerable<int> FinishingsSupported { get; set; }
        public IEnumerable<string> MediaSupported { get; set; }
        public IEnumerable<string> MediaReady { get; set; }
        public string PrinterDeviceId { get; set; }
        public string PrinterDnsSdName { get; set; }
        public string PrinterInfo { get; set; }
        public IEnumerable<string> PrinterKind { get; set; }
        public IEnumerable<string> MarkerColors { get; set; }
        /// <summary>
        /// MarkerColors, MarkerHighLevels, MarkerLevels, MarkerLowLevels, MarkerNames and
        /// MarkerTypes are separate sequences, each converted on its own. Nothing here checks that
        /// they have the same length, so keeping the entry at each index aligned across them is up
        /// to the caller.
        /// </summary>
        public IEnumerable<int> MarkerHighLevels { get; set; }
        public IEnumerable<int> MarkerLevels { get; set; }
        public IEnumerable<int> MarkerLowLevels { get; set; }
        public IEnumerable<string> MarkerNames { get; set; }
        public IEnumerable<string> MarkerTypes { get; set; }
        public int PagesPerMinute { get; set; }
        public int PagesPerMinuteColor { get; set; }
        public bool PrinterIsAcceptingJobs { get; set; }
        public string PrinterName { get; set; }
        public int PrinterState { get; set; }
        public string PrinterStateReasons { get; set; }
        public IEnumerable<string> PrinterUriSupported { get; set; }
        public IEnumerable<string> UriAuthenticationSupported { get; set; }
        public IEnumerable<string> UriSecuritySupported { get; set; }
        public IEnumerable<string> UrfSupported { get; set; }
        public string SidesDefault { get; set; }
        public IEnumerable<string> SidesSupported { get; set; }
        public string PrinterGeoLocation { get; set; }
        public string PrinterLocation { get; set; }
        public string PrinterMakeAndModel { get; set; }
        public string PrinterMoreInfo { get; set; }
        public string PrinterOutputTray { get; set; }
        /// <summary>
        /// Encoded through its own GetResolutionAsBytes rather than ConvertToByte; see the two
        /// resolution converters.
        /// </summary>
        public Resolution PrinterResolutionDefault { get; set; }
        public IEnumerable<Resolution> PrinterResolutionSupported { get; set; }
        public string PrinterSupplyInfoUri { get; set; }
        public int PrinterUpTime { get; set; }
        public string PrinterUuid { get; set; }
        public int QueuedJobCount { get; set; }
        public IEnumerable<string> PrinterFirmwareName { get; set; }
        public IEnumerable<string> PrinterFirmwareStringVersion { get; set; }
        /// <summary>
        /// Each element is already raw bytes. Its converter materializes the sequence with ToList
        /// before calling ConvertToByte, unlike the string and int sequences, which are passed as
        /// they are.
        /// </summary>
        public IEnumerable<byte[]> PrinterFirmwareVersion { get; set; }
        public IEnumerable<string> PrinterIcons { get; set; }
        public string JpegFeaturesSupported { get; set; }

        #endregion

        #region Converting to Collections

        /// <summary>
        /// Scalar pattern: the value goes into a one-element array and that array's ConvertToByte
        /// overload produces the value list, so the attribute carries exactly one value.
        /// Sequence-backed properties skip the wrapping and pass the sequence itself, which gives
        /// one value per element.
        /// </summary>
        public IppAttribute CharsetConfiguredAttribute => 
               new IppAttribute(IppTag.Charset, "charset-configured", new[] { CharsetConfigured }.ConvertToByte());

        public IppAttribute CharsetSupportedAttribute =>
               new IppAttribute(IppTag.Charset, "charset-supported", new[] { CharsetSupported }.ConvertToByte());

        /// <summary>
        /// Booleans use a different shape from strings and ints. ConvertToByte is called on the
        /// bool itself, and the resulting byte array becomes the single element of the value list.
        /// For example, ColorSupported = true yields one value whose bytes come from that bool
        /// overload.
        /// </summary>
        public IppAttribute ColorSupportedAttribute =>
               new IppAttribute(IppTag.Boolean, "color-supported", new[] { ColorSupported.ConvertToByte() });

        public IppAttribute CompressionSupportedAttribute =>
               new IppAttribute(IppTag.Keyword, "compression-supported", new[] { CompressionSupported }.ConvertToByte());

        public IppAttribute CopiesDefaultAttribute =>
               new IppAttribute(IppTag.Integer, "copies-default", new[] { CopiesDefault }.ConvertToByte());

        /// <summary>
        /// The range tuple is converted as one unit and becomes one RangeOfInteger value holding
        /// both ends, not two separate values.
        /// </summary>
        public IppAttribute CopiesSupportedAttribute =>
               new IppAttribute(IppTag.RangeOfInteger, "copies-supported", new[] { CopiesSupported.ConvertToByte() });

        public IppAttribute DocumentFormatDefaultAttribute =>
               new IppAttribute(IppTag.MimeMediaType, "document-format-default", new[] { DocumentFormatDefault }.ConvertToByte());

        /// <summary>
        /// The wire name is the standard "document-format-preferred", which clients look up by that
        /// exact string.
        /// </summary>
        public IppAttribute DocumentFormatPreferedAttribute =>
               new IppAttribute(IppTag.MimeMediaType, "document-format-preferred", new[] { DocumentFormatPrefered }.ConvertToByte());

        /// <summary>
        /// The sequence is passed straight to ConvertToByte, so three strings in
        /// DocumentFormatSupported become three mimeMediaType values of one attribute.
        /// </summary>
        public IppAttribute DocumentFormatSupportedAttribute =>
               new IppAttribute(IppTag.MimeMediaType, "document-format-supported", DocumentFormatSupported.ConvertToByte());

        public IppAttribute GeneratedNaturalLanguageSupportedAttribute =>
               new IppAttribute(IppTag.NaturalLanguage, "generated-natural-language-supported", GeneratedNaturalLanguageSupported.ConvertToByte());

        public IppAttribute IdentifyActionsDefaultAttribute =>
               new IppAttribute(IppTag.Keyword, "identify-actions-default", new[] { IdentifyActionsDefault }.ConvertToByte());

        public IppAttribute IdentifyActionsSupportedAttribute =>
               new IppAttribute(IppTag.Keyword, "identify-actions-supported", IdentifyActionsSupported.ConvertToByte());

        public IppAttribute IppFeaturesSupportedAttribute =>
               new IppAttribute(IppTag.Keyword, "ipp-features-supported", IppFeaturesSupported.ConvertToByte());

        public IppAttribute IppVersionsSupportedAttribute =>
               new IppAttribute(IppTag.Keyword, "ipp-versions-supported", IppVersionsSupported.ConvertToByte());

        public IppAttribute JobCreationAttributesSupportedAttribute =>
               new IppAttribute(IppTag.Keyword, "job-creation-attributes-supported", JobCreationAttributesSupported.ConvertToByte());

        public IppAttribute JpegXDimensionSupportedAttribute =>
               new IppAttribute(IppTag.RangeOfInteger, "jpeg-x-dimension-supported", new[] { JpegXDimensionSupported.ConvertToByte() });

        public IppAttribute JpegYDimensionSupportedAttribute =>
               new IppAttribute(IppTag.RangeOfInteger, "jpeg-y-dimension-supported", new[] { JpegYDimensionSupported.ConvertToByte() });

        /// <summary>
        /// An int property emitted with the Enum tag as a single value, so the stored number goes
        /// out as it is.
        /// </summary>
        public IppAttribute LandscapeOrientationRequestedPreferredAttribute =>
               new IppAttribute(IppTag.Enum, "landscape-orientation-requested-preferred", new[] { LandscapeOrientationRequestedPreferred }.ConvertToByte());
        /// <summary>
        /// Each margin is a single int, so the attribute carries exactly one Integer value even
        /// though the name ends in "-supported".
        /// </summary>
        public IppAttribute MediaBottomMarginSupportedAttribute =>
               new IppAttribute(IppTag.Integer, "media-bottom-margin-supported", new[] { MediaBottomMarginSupported }.ConvertToByte());

        public IppAttribute MediaLeftMarginSupportedAttribute =>
               new IppAttribute(IppTag.Integer, "media-left-margin-supported", new[] { MediaLeftMarginSupported }.ConvertToByte());

        public IppAttribute MediaTopMarginSupportedAttribute =>
               new IppAttribute(IppTag.Integer, "media-top-margin-supported", new[] { MediaTopMarginSupported }.ConvertToByte());

        public IppAttribute MediaRightMarginSupportedAttribute =>
               new IppAttribute(IppTag.Integer, "media-right-margin-supported", new[] { MediaRightMarginSupported }.ConvertToByte());

        /// <summary>
        /// ToList enumerates MediaColDatabase on every read of this property. As with any LINQ
        /// ToList, a null MediaColDatabase throws ArgumentNullException here.
        /// </summary>
        public IppCollection MediaColDatabaseCollection =>
            Utility.CreateIppCollection("media-col-database", MediaColDatabase.ToList());

        /// <summary>
        /// Returns an IppCollection, not an IppAttribute. The stored default collection is renamed
        /// to "media-col-default" before Utility.CreateIppCollection wraps it under the same name.
        /// </summary>
        public IppCollection MediaColDefaultCollection =>
            Utility.CreateIppCollection("media-col-default", MediaColDefault.CopyCollectionChangeName("media-col-default"));

        public IppAttribute MediaColSupportedAttribute =>
               new IppAttribute(IppTag.Keyword, "media-col-supported", MediaColSupported.ConvertToByte());

        /// <summary>
        /// Same path as the database collection. ToList runs on each read, and a null MediaColReady
        /// throws ArgumentNullException.
        /// </summary>
        public IppCollection MediaColReadyCollection =>
            Utility.CreateIppCollection("media-col-ready", MediaColReady.ToList());

        public IppAttribute MediaDefaultAttribute =>
               new IppAttribute(IppTag.Keyword, "media-default", new[] { MediaDefault }.ConvertToByte());

        /// <summary>
        /// The media sizes also go out as a named collection rather than as keyword values. A null
        /// MediaSizeSupported throws ArgumentNullException from ToList.
        /// </summary>
        public IppCollection MediaSizeSupportedCollection =>
            Utility.CreateIppCollection("media-size-supported", MediaSizeSupported.ToList());

        public IppAttribute MediaSourceSupportedAttribute =>
               new IppAttribute(IppTag.Keyword, "media-source-supported", new[] { MediaSourceSupported }.ConvertToByte());

        /// <summary>
        /// The string is tagged OctetString but is converted through the same string-array
        /// ConvertToByte path as the text and keyword values. PrinterOutputTray does the same.
        /// </summary>
        public IppAttribute PrinterInputTrayAttribute =>
               new IppAttribute(IppTag.OctetString, "printer-input-tray", new[] { PrinterInputTray }.ConvertToByte());

        public IppAttribute MediaTypeSupportedAttribute =>
               new IppAttribute(IppTag.Keyword, "media-type-supported", new[] { MediaTypeSupported }.ConvertToByte());

        public IppAttribute MultipleDocumentJobsSupportedAttribute =>
               new IppAttribute(IppTag.Boolean, "multiple-document-jobs-supported", new[] { MultipleDocumentJobsSupported.ConvertToByte() });

        /// <summary>
        /// Multi-valued keyword list. The matching default below is a single string wrapped in a
        /// one-element array.
        /// </summary>
        public IppAttribute MultipleDocumentHandlingSupportedAttribute =>
               new IppAttribute(IppTag.Keyword, "multiple-document-handling-supported", MultipleDocumentHandlingSupported.ConvertToByte());

        public IppAttribute MultipleDocumentHandlingDefaultAttribute =>
               new IppAttribute(IppTag.Keyword, "multiple-document-handling-default", new[] { MultipleDocumentHandlingDefault }.ConvertToByte());

        public IppAttribute MultipleOperationTimeOutAttribute =>
               new IppAttribute(IppTag.Integer, "multiple-operation-time-out", new[] { MultipleOperationTimeOut }.ConvertToByte());

        /// <summary>
        /// Tagged NaturalLanguage and emitted as exactly one value from the single string.
        /// </summary>
        public IppAttribute NaturalLanguageConfiguredAttribute =>
               new IppAttribute(IppTag.NaturalLanguage, "natural-language-configured", new[] { NaturalLanguageConfigured }.ConvertToByte());

        /// <summary>
        /// Each operation code in the sequence becomes one Enum value, in the order the sequence
        /// yields them.
        /// </summary>
        public IppAttribute OperationsSupportedAttribute =>
               new IppAttribute(IppTag.Enum, "operations-supported", OperationsSupported.ConvertToByte());

        public IppAttribute OrientationRequestedSupportedAttribute =>
               new IppAttribute(IppTag.Enum, "orientation-requested-supported", OrientationRequestedSupported.ConvertToByte());

        public IppAttribute OrientationRequestedDefaultAttribute =>
               new IppAttribute(IppTag.Enum, "orientation-requested-default", new[] { OrientationRequestedDefault }.ConvertToByte());

        public IppAttribute OutputBinSupportedAttribute =>
               new IppAttribute(IppTag.Keyword, "output-bin-supported", OutputBinSupported.ConvertToByte());

        public IppAttribute OutputBinDefaultAttribute =>
               new IppAttribute(IppTag.Keyword, "output-bin-default", new[] { OutputBinDefault }.ConvertToByte());

        /// <summary>
        /// Boolean shape: PageRangesSupported is converted by itself and the resulting bytes form
        /// the one value.
        /// </summary>
        public IppAttribute PageRangesSupportedAttribute =>
               new IppAttribute(IppTag.Boolean, "page-ranges-supported", new[] { PageRangesSupported.ConvertToByte() });

        public IppAttribute PdfKOctetsSupportedAttribute =>
               new IppAttribute(IppTag.RangeOfInteger, "pdf-k-octets-supported", new[] { PdfKOctetsSupported.ConvertToByte() });

        public IppAttribute PdfVersionsSupportedAttribute =>
               new IppAttribute(IppTag.Keyword, "pdf-versions-supported", PdfVersionsSupported.ConvertToByte());

        public IppAttribute PdlOverrideSupportedAttribute =>
               new IppAttribute(IppTag.Keyword, "pdl-override-supported", new[] { PdlOverrideSupported }.ConvertToByte());

        public IppAttribute PrintColorModeSupportedAttribute =>
               new IppAttribute(IppTag.Keyword, "print-color-mode-supported", PrintColorModeSupported.ConvertToByte());

        public IppAttribute PrintColorModeDefaultAttribute =>
               new IppAttribute(IppTag.Keyword, "print-color-mode-default", new[] { PrintColorModeDefault }.ConvertToByte());

        public IppAttribute PrintContentOptimizeSupportedAttribute =>
               new IppAttribute(IppTag.Keyword, "print-content-optimize-supported", PrintContentOptimizeSupported.ConvertToByte());

        public IppAttribute PrintContentOptimizeDefaultAttribute =>
               new IppAttribute(IppTag.Keyword, "print-content-optimize-default", new[] { PrintContentOptimizeDefault }.ConvertToByte());

        public IppAttribute PrintQualitySupportedAttribute =>
               new IppAttribute(IppTag.Enum, "print-quality-supported", PrintQualitySupported.ConvertToByte());

        public IppAttribute PrintQualityDefaultAttribute =>
               new IppAttribute(IppTag.Enum, "print-quality-default", new[] { PrintQualityDefault }.ConvertToByte());

        public IppAttribute PrintScalingSupportedAttribute =>
               new IppAttribute(IppTag.Keyword, "print-scaling-supported", PrintScalingSupported.ConvertToByte());

        public IppAttribute PrintScalingDefaultAttribute =>
               new IppAttribute(IppTag.Keyword, "print-scaling-default", new[] { PrintScalingDefault }.ConvertToByte());

        /// <summary>
        /// Same single range value as the other k-octets and dimension tuples.
        /// </summary>
        public IppAttribute JpegKOctetsSupportedAttribute =>
               new IppAttribute(IppTag.RangeOfInteger, "jpeg-k-octets-supported", new[] { JpegKOctetsSupported.ConvertToByte() });

        public IppAttribute FinishingsDefaultAttribute =>
               new IppAttribute(IppTag.Enum, "finishings-default", new[] { FinishingsDefault }.ConvertToByte());

        public IppAttribute FinishingsSupportedAttribute =>
               new IppAttribute(IppTag.Enum, "finishings-supported", FinishingsSupported.ConvertToByte());

        public IppAttribute MediaSupportedAttribute =>
               new IppAttribute(IppTag.Keyword, "media-supported", MediaSupported.ConvertToByte());

        public IppAttribute MediaReadyAttribute =>
               new IppAttribute(IppTag.Keyword, "media-ready", MediaReady.ConvertToByte());

        /// <summary>
        /// The WithoutLanguage tags mean no natural-language part travels with these strings. Only
        /// the string bytes are sent.
        /// </summary>
        public IppAttribute PrinterDeviceIdAttribute =>
               new IppAttribute(IppTag.TextWithoutLanguage, "printer-device-id", new[] { PrinterDeviceId }.ConvertToByte());

        public IppAttribute PrinterDnsSdNameAttribute =>
               new IppAttribute(IppTag.NameWithoutLanguage, "printer-dns-sd-name", new[] { PrinterDnsSdName }.ConvertToByte());

        public IppAttribute PrinterInfoAttribute =>
               new IppAttribute(IppTag.TextWithoutLanguage, "printer-info", new[] { PrinterInfo }.ConvertToByte());

        /// <summary>
        /// Keywords from the sequence, one value per element.
        /// </summary>
        public IppAttribute PrinterKindAttribute =>
               new IppAttribute(IppTag.Keyword, "printer-kind", PrinterKind.ConvertToByte());

        /// <summary>
        /// Marker colors use the name tag and the marker levels use the Integer tag. Each sequence
        /// is converted separately, so their element counts can differ on the wire.
        /// </summary>
        public IppAttribute MarkerColorsAttribute =>
               new IppAttribute(IppTag.NameWithoutLanguage, "marker-colors", MarkerColors.ConvertToByte());

        public IppAttribute MarkerHighLevelsAttribute =>
               new IppAttribute(IppTag.Integer, "marker-high-levels", MarkerHighLevels.ConvertToByte());

        public IppAttribute MarkerLevelsAttribute =>
               new IppAttribute(IppTag.Integer, "marker-levels", MarkerLevels.ConvertToByte());

        public IppAttribute MarkerLowLevelsAttribute =>
               new IppAttribute(IppTag.Integer, "marker-low-levels", MarkerLowLevels.ConvertToByte());

        public IppAttribute MarkerNamesAttribute =>
               new IppAttribute(IppTag.NameWithoutLanguage, "marker-names", MarkerNames.ConvertToByte());

        public IppAttribute MarkerTypesAttribute =>
               new IppAttribute(IppTag.Keyword, "marker-types", MarkerTypes.ConvertToByte());

        public IppAttribute PagesPerMinuteAttribute =>
               new IppAttribute(IppTag.Integer, "pages-per-minute", new[] { PagesPerMinute }.ConvertToByte());

        public IppAttribute PagesPerMinuteColorAttribute =>
               new IppAttribute(IppTag.Integer, "pages-per-minute-color", new[] { PagesPerMinuteColor }.ConvertToByte());

        /// <summary>
        /// Boolean shape: PrinterIsAcceptingJobs is converted directly and the result is wrapped as
        /// the single value.
        /// </summary>
        public IppAttribute PrinterIsAcceptingJobsAttribute =>
               new IppAttribute(IppTag.Boolean, "printer-is-accepting-jobs", new[] { PrinterIsAcceptingJobs.ConvertToByte() });

        public IppAttribute PrinterNameAttribute =>
               new IppAttribute(IppTag.NameWithoutLanguage, "printer-name", new[] { PrinterName }.ConvertToByte());

        /// <summary>
        /// The printer state goes out as one Enum value taken straight from the int property.
        /// </summary>
        public IppAttribute PrinterStateAttribute =>
               new IppAttribute(IppTag.Enum, "printer-state", new[] { PrinterState }.ConvertToByte());

        /// <summary>
        /// PrinterStateReasons is one string, so this attribute always carries exactly one keyword
        /// value, however many reasons that string holds.
        /// </summary>
        public IppAttribute PrinterStateReasonsAttribute =>
               new IppAttribute(IppTag.Keyword, "printer-state-reasons", new[] { PrinterStateReasons }.ConvertToByte());

        public IppAttribute PrinterUriSupportedAttribute =>
               new IppAttribute(IppTag.Uri, "printer-uri-supported", PrinterUriSupported.ConvertToByte());

        /// <summary>
        /// Both URI lists are converted element by element with the Keyword tag, one value per
        /// string.
        /// </summary>
        public IppAttribute UriAuthenticationSupportedAttribute =>
            new IppAttribute(IppTag.Keyword, "uri-authentication-supported", UriAuthenticationSupported.ConvertToByte());

        public IppAttribute UriSecuritySupportedAttribute =>
               new IppAttribute(IppTag.Keyword, "uri-security-supported", UriSecuritySupported.ConvertToByte());

        public IppAttribute UrfSupportedAttribute => 
               new IppAttribute(IppTag.Keyword, "urf-supported", UrfSupported.ConvertToByte());

        public IppAttribute SidesDefaultAttribute =>
               new IppAttribute(IppTag.Keyword, "sides-default", new[] { SidesDefault }.ConvertToByte());

        public IppAttribute SidesSupportedAttribute =>
               new IppAttribute(IppTag.Keyword, "sides-supported", SidesSupported.ConvertToByte());

        /// <summary>
        /// The only attribute here tagged IppTag.Unknown. The string is still converted through the
        /// usual string-array path.
        /// </summary>
        public IppAttribute PrinterGeoLocationAttribute =>
               new IppAttribute(IppTag.Unknown, "printer-geo-location", new[] { PrinterGeoLocation }.ConvertToByte());

        public IppAttribute PrinterLocationAttribute =>
               new IppAttribute(IppTag.TextWithoutLanguage, "printer-location", new[] { PrinterLocation }.ConvertToByte());

        public IppAttribute PrinterMakeAndModelAttribute =>
               new IppAttribute(IppTag.TextWithoutLanguage, "printer-make-and-model", new[] { PrinterMakeAndModel }.ConvertToByte());

        public IppAttribute PrinterMoreInfoAttribute =>
            new IppAttribute(IppTag.Uri, "printer-more-info", new[] { PrinterMoreInfo }.ConvertToByte());

        public IppAttribute PrinterOutputTrayAttribute =>
            new IppAttribute(IppTag.OctetString, "printer-output-tray", new[] { PrinterOutputTray }.ConvertToByte());

        /// <summary>
        /// Resolution is encoded by its own GetResolutionAsBytes, and that byte array is wrapped in
        /// a one-element array to form the single value.
        /// </summary>
        public IppAttribute PrinterResolutionDefaultAttribute =>
               new IppAttribute(IppTag.Resolution, "printer-resolution-default", new[] { PrinterResolutionDefault.GetResolutionAsBytes() });

        /// <summary>
        /// Select maps each Resolution through GetResolutionAsBytes and ToList materializes the
        /// result, giving one Resolution value per element on every read. A null sequence throws
        /// ArgumentNullException from Select.
        /// </summary>
        public IppAttribute PrinterResolutionSupportedAttribute =>
               new IppAttribute(IppTag.Resolution, "printer-resolution-supported", PrinterResolutionSupported.Select(r => r.GetResolutionAsBytes()).ToList());

        public IppAttribute PrinterSupplyInfoUriAttribute => 
               new IppAttribute(IppTag.Uri, "printer-supply-info-uri", new[] { PrinterSupplyInfoUri }.ConvertToByte());

        public IppAttribute PrinterUpTimeAttribute =>
               new IppAttribute(IppTag.Integer, "printer-up-time", new[] { PrinterUpTime }.ConvertToByte());

        /// <summary>
        /// The UUID string goes out unchanged under the Uri tag. This class applies no formatting
        /// to it.
        /// </summary>
        public IppAttribute PrinterUuidAttribute => 
               new IppAttribute(IppTag.Uri, "printer-uuid", new[] { PrinterUuid }.ConvertToByte());

        public IppAttribute QueuedJobCountAttribute =>
               new IppAttribute(IppTag.Integer, "queued-job-count", new[] { QueuedJobCount }.ConvertToByte());

        /// <summary>
        /// Firmware names use the name tag and the string versions below use the text tag, each one
        /// value per element.
        /// </summary>
        public IppAttribute PrinterFirmwareNameAttribute =>
               new IppAttribute(IppTag.NameWithoutLanguage, "printer-firmware-name", PrinterFirmwareName.ConvertToByte());

        public IppAttribute PrinterFirmwareStringVersionAttribute =>
               new IppAttribute(IppTag.TextWithoutLanguage, "printer-firmware-string-version", PrinterFirmwareStringVersion.ConvertToByte());

        /// <summary>
        /// The firmware version arrays are collected into a list first, then ConvertToByte turns
        /// that list of byte arrays into the value list.
        /// </summary>
        public IppAttribute PrinterFirmwareVersionAttribute =>
               new IppAttribute(IppTag.OctetString, "printer-firmware-version", PrinterFirmwareVersion.ToList().ConvertToByte());

        /// <summary>
        /// Each icon string becomes one Uri value.
        /// </summary>
        public IppAttribute PrinterIconsAttribute =>
               new IppAttribute(IppTag.Uri, "printer-icons", PrinterIcons.ConvertToByte());

        /// <summary>
        /// A single string emitted as one keyword value, though the name ends in "-supported".
        /// </summary>
        public IppAttribute JpegFeaturesSupportedAttribute =>
            new IppAttribute(IppTag.Keyword, "jpeg-features-supported", new[] { JpegFeaturesSupported }.ConvertToByte());

        #endregion
    }
}
