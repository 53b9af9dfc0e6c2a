/*
 * Byte tags of the IPP binary encoding, grouped by the RFC 2910 ranges. Values below 0x10 delimit
 * attribute groups, 0x10 to 0x1F are out-of-band values that stand in for a real value, and higher
 * values name a value syntax, so one tag byte tells a reader how to parse what follows it.
 */
using System.Runtime.CompilerServices;
using System.Resources;
namespace IppCore.Core
{
    /// <summary>
    /// https://tools.ietf.org/html/rfc2910#section-3.5.0
    /// </summary>

    public enum IppTag : byte
    {
        //delimiters
        /// <summary>
        /// 0x00 is no group of its own; IppConverter's deserializer also reads tag bytes it does
        /// not know as this separator.
        /// </summary>
        EvenNumberSeparator = 0x00,
        OperationAttributesTag = 0x01,
        JobAttributesTag = 0x02,
        /// <summary>
        /// Ends the last attribute group; any document data comes right after it.
        /// </summary>
        EndOfAttributesTag = 0x03,
        PrinterAttributesTag = 0x04,
        UnsupportedAttributesTag = 0x05,
        //https://tools.ietf.org/html/rfc3380#section-3.8.1
        SubscriptionAttributesTag = 0x06,
        EventNotificationAttributesTag = 0x07,
        //https://tools.ietf.org/html/rfc3380#section-3.8.2
        ResourceAttributesTag = 0x08,
        DocumentAttributesTag = 0x09,

        //outofband
        Unsupported = 0x10,
        Default = 0x11,
        Unknown = 0x12,
        NoValue = 0x13,
        NotSettable = 0x15,
        DeleteAttribute = 0x16,
        AdminDefine = 0x17,

        //integer
        Integer = 0x21,
        Boolean = 0x22,
        Enum = 0x23,
        OctetString = 0x30,
        DateTime = 0x31,
        Resolution = 0x32,
        /// <summary>
        /// Holds two 4-byte integers, lower bound first.
        /// </summary>
        RangeOfInteger = 0x33,
        /// <summary>
        /// Opens a collection value; its members follow as MemberAttrName entries, and
        /// EndCollection closes it.
        /// </summary>
        BegCollection = 0x34,

        TextWithLanguage = 0x35,
        NameWithLanguage = 0x36,
        EndCollection = 0x37,

        TextWithoutLanguage = 0x41,
        NameWithoutLanguage = 0x42,
        //reserved 0x43
        Keyword = 0x44,
        Uri = 0x45,
        UriScheme = 0x46,
        Charset = 0x47,
        NaturalLanguage = 0x48,
        MimeMediaType = 0x49,
        MemberAttrName = 0x4a,
        Extension = 0x7F
    }
}
