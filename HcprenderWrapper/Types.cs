/*
 * Defines the render interface and the enums shared with the native library. The explicit values
 * of the int-backed enums are what crosses the P/Invoke boundary. The punching and stapling enums
 * are sent by member name instead.
 */
namespace HcprenderWrapper
{
	/// <summary>
	/// Implemented by Hcprender, which returns true only when the native render reports OK.
	/// </summary>
	public interface IHcprender
	{
		bool Render (Options options);
	}

	public enum ContextType : int
	{
		/// <summary>
		/// The only context type, passed when Hcprender is constructed.
		/// </summary>
		RENDER_CONTEXT_TYPE_CLIENT = 0,
	}

	public enum OutputType : int
	{
		OUTPUT_TYPE_RAW = 0,
		OUTPUT_TYPE_POSTSCRIPT = 1,
		OUTPUT_TYPE_PDF = 2,
		OUTPUT_TYPE_PCL6 = 3,
		OUTPUT_TYPE_PWG_RASTER = 4,
		OUTPUT_TYPE_URF_RASTER = 5,
		OUTPUT_TYPE_PCL6_RASTER = 6,
	}

	public enum DuplexType : int
	{
		DUPLEX_TYPE_NONE = 0,
		DUPLEX_TYPE_LONG = 1,
		DUPLEX_TYPE_SHORT = 2
	}

	public enum RenderResult : int
	{
		/// <summary>
		/// Hcprender treats every value other than this one as a failed render.
		/// </summary>
		RENDER_RESULT_OK = 0,
		RENDER_RESULT_IO_ERROR = 1,
		RENDER_RESULT_FORMAT_ERROR = 2,
		RENDER_RESULT_CONVERTER_ERROR = 3,
		RENDER_RESULT_NOT_IMPLEMENTED = 4,
		RENDER_RESULT_INVALID_VENDOR = 5,
		RENDER_RESULT_INVALID_CONTEXT = 6,
		RENDER_RESULT_INVALID_PARAMETERS = 7,
	}

	public enum PrinterVendor : int
	{
		VENDOR_OTHER = 0,
		VENDOR_EVERYONEPRINT = 1,
		VENDOR_CANON = 2,
		VENDOR_HP = 3,
		VENDOR_KONICA_MINOLTA = 4,
		VENDOR_KYOCERA = 5,
		VENDOR_LEXMARK = 6,
		VENDOR_RICOH = 7,
		VENDOR_SHARP = 8,
		VENDOR_XEROX = 9,
		VENDOR_BROTHER = 10,
		VENDOR_FUJIFILM = 11,
		VENDOR_EPSON = 12,
		VENDOR_TOSHIBA = 13,
	}

	public enum SafeQCloudPunching : int
	{
		/// <summary>
		/// Ignore, with value 0, means Hcprender sends no punching option; Off is sent as the
		/// string "Off".
		/// </summary>
		Ignore,
		Off,
		Left2,
		Left3,
		Left4,
		Right2,
		Right3,
		Right4,
		Top2,
		Top3,
		Top4,
	}

	public enum SafeQCloudStapling : int
	{
		/// <summary>
		/// Same rule as punching: Ignore suppresses the option entirely.
		/// </summary>
		Ignore,
		Off,
		UpperLeft,
		UpperRight,
		LeftW,
		RightW,
		UpperW,
		CenterW,
	}
}
