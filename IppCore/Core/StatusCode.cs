/*
 * Status codes for the 16-bit status-code field of an IPP response header, backed by short like
 * the header field. The high byte gives the class: 0x00 for success, 0x04 for client errors and
 * 0x05 for server errors, so shifting a code right by eight bits yields its class. For example,
 * 0x040A shifted gives 0x04, a client error.
 */
using System.Runtime.CompilerServices;
using System.Resources;
namespace IppCore.Core
{
    public enum StatusCode : short
    {
        /// <summary>
        /// Only this value means the request was done exactly as asked; the other 0x00xx codes are
        /// also successes but add a condition the client should know about.
        /// </summary>
        SuccessfulOk = 0x0000,
        SuccessfulOkIgnoredOrSubstitutedAttributes = 0x0001,
        SuccessfulOkConflictingAttributes = 0x0002,
        SuccessfulOkIgnoredSubscriptions = 0x0003,
        SuccessfulOkIgnoredNotifications = 0x0004,
        SuccessfulOkTooManyEvents = 0x0005,
        SuccessfulOkButCancelSubscription = 0x0006,
        SuccessfulOkEventsComplete = 0x0007,

        /// <summary>
        /// Client errors start at 0x0400 and mean the request itself was at fault, so sending it
        /// again unchanged should fail the same way.
        /// </summary>
        ClientErrorBadRequest = 0x0400,
        ClientErrorForbidden = 0x0401,
        ClientErrorNotAuthenticated = 0x0402,
        ClientErrorNotAuthorized = 0x0403,
        ClientErrorNotPossible = 0x0404,
        ClientErrorTimeout = 0x0405,
        ClientErrorNotFound = 0x0406,
        ClientErrorGone = 0x0407,
        ClientErrorRequestEntityTooLarge = 0x0408,
        ClientErrorRequestValueTooLong = 0x0409,
        ClientErrorDocumentFormatNotSupported = 0x040A,
        ClientErrorAttributesOrValuesNotSupported = 0x040B,
        ClientErrorUriSchemeNotSupported = 0x040C,
        ClientErrorCharsetNotSupported = 0x040D,
        ClientErrorConflictingAttributes = 0x040E,
        ClientErrorCompressionNotSupported = 0x040F,
        ClientErrorCompressionError = 0x0410,
        ClientErrorDocumentFormatError = 0x0411,
        ClientErrorDocumentAccessError = 0x0412,
        ClientErrorAttributesNotSettable = 0x0413,
        ClientErrorIgnoredAllSubscriptions = 0x0414,
        ClientErrorTooManySubscriptions = 0x0415,
        ClientErrorIgnoredAllNotifications = 0x0416,
        ClientErrorClientPrintSupportFileNotFound = 0x0417,
        // Document Password error 0x0418
        ClientErrorDocumentPasswordError = 0x0418,
        // Document Permission error 0x0419
        ClientErrorDocumentPermissionError = 0x0419,
        // Document Security error 0x041A
        ClientErrorDocumentSecurityError = 0x041A,
        // Document Unprintable error 0x041B
        ClientErrorDocumentUnprintableError = 0x041B,

        /// <summary>
        /// Server errors start at 0x0500 and mean the request may be valid but the printer could
        /// not carry it out.
        /// </summary>
        ServerErrorInternalError = 0x0500,
        ServerErrorOperationNotSupported = 0x0501,
        ServerErrorServiceUnavailable = 0x0502,
        ServerErrorVersionNotSupported = 0x0503,
        ServerErrorDeviceError = 0x0504,
        ServerErrorTemporaryError = 0x0505,
        ServerErrorNotAcceptingJobs = 0x0506,
        ServerErrorBusy = 0x0507,
        ServerErrorJobCanceled = 0x0508,
        ServerErrorMultipleDocumentJobsNotSupported = 0x0509,
        ServerErrorPrinterIsDeactivated = 0x050A,
        ServerErrorTooManyJobs = 0x050B,
        ServerErrorTooManyDocuments = 0x050C,
    }
}
