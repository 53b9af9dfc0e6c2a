/*
 * Wraps the native JobParser library through P/Invoke and turns its per-page output into managed
 * objects. ParserInit returns a handle, and every call that takes a handle uses it; ParserClose
 * takes that handle last. GetFirstPageProperties returns a page pointer, which
 * GetNextPageProperties takes back to move along, each call filling a PageProperties in place.
 * Every string crossing the boundary goes through Utf8Marshaler. It copies managed strings into
 * zero-terminated UTF-8 buffers it owns and frees. It reads native strings into a string or, for
 * the "StringBuilder" cookie, a StringBuilder.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;

namespace Parser
{
    /// <summary>
    /// Fields are public fields rather than properties because the wrappers pass them directly as
    /// out arguments, and C# does not allow properties there.
    /// </summary>
    public class PageProperties
    {
        /// <summary>
        /// PaperWidth and PaperHeight are filled from the native bitmapSizex and bitmapSizey
        /// outputs.
        /// </summary>
        public uint PaperWidth;
        public uint PaperHeight;
        public uint Copies;
        public PageDuplex Duplex;
        /// <summary>
        /// StringBuilder rather than string because the "StringBuilder" marshaler cookie produces
        /// that type for these outputs.
        /// </summary>
        public StringBuilder PaperFormat;
        public StringBuilder ParserName;
        public int Dpi;
        public int PageNumber;
        public bool IsRendered;
        public bool IsColorSet;
        public bool IsColor;
        public bool IsCoverageValid;
        /// <summary>
        /// C, M, Y, K, Grey and Area come from the native coverage outputs, filled by the same call
        /// that sets IsCoverageValid.
        /// </summary>
        public double C;
        public double M;
        public double Y;
        public double K;
        public double Grey;
        public double Area;

        public override string ToString()
        {
            // "0.0##" keeps at least one and at most three decimals, so 5 prints as "5.0" and
            // 12.34567 as "12.346".
            string coverageString = C.ToString("0.0##") + ", " + M.ToString("0.0##") + ", " + 
                                    Y.ToString("0.0##") + ", " + K.ToString("0.0##") + ", " + 
                                    Grey.ToString("0.0##") + ", " + Area.ToString("0.0##");
            // Duplex is shown as a bool that is true for every value except None. PaperFormat,
            // ParserName, Dpi and IsRendered are left out of the text.
            return string.Format("Page:[{0}] Copies:[{1}] Duplex:[{2}] ColorSet:[{3}] Size:[{4},{5}] Color:[{6}] Coverage:[{7}]", 
                                 PageNumber, Copies, Duplex != PageDuplex.None, IsColorSet, PaperWidth, PaperHeight, IsColor, coverageString);
        }
    }

    public class ParserApi
    {
        /// <summary>
        /// Every DllImport in the class names this library, and the runtime's usual native-library
        /// lookup resolves the actual file.
        /// </summary>
        const string libraryName = "JobParser";
        /// <summary>
        /// Position passed to GetLibraryVersion by GetGhostScriptInfo.
        /// </summary>
        const int ghostScriptIndex = 0;
        /// <summary>
        /// Builds the Font folder next to the executing assembly with a trailing separator, e.g.
        /// /app/Parser.dll gives "/app/Font/". A null directory falls back to "", giving the
        /// relative "Font/".
        /// </summary>
        public static string FontPath
        {
            get
            {
                return System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "",
                    "Font" + System.IO.Path.DirectorySeparatorChar);
            }
        }

        /// <summary>
        /// Only Continue and PageLimitReached count as non-errors, so Finished, NoError,
        /// HeaderComplete and the other positive codes all return true here.
        /// </summary>
        public static bool IsParserErrorCode(ParserReturnCode returnCode)
        {
            return returnCode != ParserReturnCode.Continue && 
                   returnCode != ParserReturnCode.PageLimitReached;
        }

        // --- External DLL Methods ---

        [DllImport(libraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ParserInit(
            [In, MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Parser.Utf8Marshaler")] string fontDirectory,
            [In, MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Parser.Utf8Marshaler")] string fontMap,
            out ParserReturnCode returnCode);

        [DllImport(libraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ParserClose(IntPtr handle);

        /// <summary>
        /// The byte array is passed as a pointer to its data, and buffLen tells the native side how
        /// many bytes to read, which may be fewer than buffer.Length.
        /// </summary>
        [DllImport(libraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern ParserReturnCode ProcessData(IntPtr handle, byte[] buffer, int buffLen);

        [DllImport(libraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern ParserReturnCode FlushData(IntPtr handle);

        /// <summary>
        /// Without a MarshalAs attribute these bools use the default P/Invoke marshaling, a 4-byte
        /// BOOL, for both arguments and the return value.
        /// </summary>
        [DllImport(libraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SetMode(IntPtr handle, bool renderJob, bool modifyJob);

        [DllImport(libraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SetPageLimit(IntPtr handle, uint pageCountLimit);

        [DllImport(libraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SetOutputDevice(IntPtr handle, 
            [In, MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Parser.Utf8Marshaler")] string device);

        /// <summary>
        /// type picks the ParserParamType category, and param and value go out as UTF-8 copies
        /// freed after the call.
        /// </summary>
        [DllImport(libraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SetParam(IntPtr handle, ParserParamType type,
            [In, MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Parser.Utf8Marshaler")] string param,
            [In, MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Parser.Utf8Marshaler")] string value);

        /// <summary>
        /// The native side receives only a function pointer, via SetModifierStreamCallback's
        /// IntPtr. The delegate it was made from must stay referenced for as long as it may be
        /// called, since the pointer does not keep it alive.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate bool ModDeviceFilterCallback(IntPtr buffer, uint bufferLength, IntPtr parserInstanceHandle);

        [DllImport(libraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SetModifierStreamCallback(IntPtr handle, IntPtr modificationCallback, IntPtr parserInstance);

        /// <summary>
        /// Private raw entry point; the public overload below maps its outputs onto a
        /// PageProperties.
        /// </summary>
        [DllImport(libraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr GetFirstPageProperties(IntPtr handle,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Parser.Utf8Marshaler", MarshalCookie = "StringBuilder")] out StringBuilder parserName,
            out int pageNumber, out uint copies, out PageDuplex duplex,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Parser.Utf8Marshaler", MarshalCookie = "StringBuilder")] out StringBuilder paperName,
            out bool rendered, out int dpi, out uint bitmapSizex, out uint bitmapSizey, out bool colorSet, out bool color,
            out bool coverageValid, out double coverageC, out double coverageM, out double coverageY, out double coverageK, out double coverageGrey, out double coverageArea);

        [DllImport(libraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr GetNextPageProperties(IntPtr handle, IntPtr page,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Parser.Utf8Marshaler", MarshalCookie = "StringBuilder")] out StringBuilder parserName,
            out int pageNumber, out uint copies, out PageDuplex duplex,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Parser.Utf8Marshaler", MarshalCookie = "StringBuilder")] out StringBuilder paperName,
            out bool rendered, out int dpi, out uint bitmapSizex, out uint bitmapSizey, out bool colorSet, out bool color,
            out bool coverageValid, out double coverageC, out double coverageM, out double coverageY, out double coverageK, out double coverageGrey, out double coverageArea);

        [DllImport(libraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetPrintingLanguagesCount(IntPtr handle);

        [DllImport(libraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetPrintingLanguageInfo(IntPtr handle, int language, out bool isUsed, out double version);

        /// <summary>
        /// The returned native string is decoded but not freed, because CleanUpNativeData frees
        /// only pointers that MarshalManagedToNative allocated.
        /// </summary>
        [DllImport(libraryName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Parser.Utf8Marshaler")]
        public static extern string GetParserVersion();

        [DllImport(libraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetLibraryVersion(uint position,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Parser.Utf8Marshaler", MarshalCookie = "StringBuilder")] out StringBuilder library,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Parser.Utf8Marshaler", MarshalCookie = "StringBuilder")] out StringBuilder version);

        [DllImport(libraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FreeStaticSharedData();


        /// <summary>
        /// Passes the page's own fields as out arguments, so one native call fills the object in
        /// place. page must be non-null. The returned pointer is what GetNextPageProperties expects
        /// as pagePointer.
        /// </summary>
        public static IntPtr GetFirstPageProperties(IntPtr handle, PageProperties page)
        {
            return GetFirstPageProperties(handle, out page.ParserName, out page.PageNumber, out page.Copies, out page.Duplex,
                out page.PaperFormat, out page.IsRendered, out page.Dpi, out page.PaperWidth, out page.PaperHeight, 
                out page.IsColorSet, out page.IsColor, out page.IsCoverageValid, out page.C, out page.M, out page.Y, out page.K, out page.Grey, out page.Area);
        }

        /// <summary>
        /// pagePointer is the value returned by the previous First or Next call, and the result is
        /// passed on to the next call the same way.
        /// </summary>
        public static IntPtr GetNextPageProperties(IntPtr handle, IntPtr pagePointer, PageProperties page)
        {
            return GetNextPageProperties(handle, pagePointer, out page.ParserName, out page.PageNumber, out page.Copies, out page.Duplex,
                out page.PaperFormat, out page.IsRendered, out page.Dpi, out page.PaperWidth, out page.PaperHeight, 
                out page.IsColorSet, out page.IsColor, out page.IsCoverageValid, out page.C, out page.M, out page.Y, out page.K, out page.Grey, out page.Area);
        }

        /// <summary>
        /// Joins the library name and version with " v"; both StringBuilders are turned into text
        /// by the interpolation.
        /// </summary>
        public static string GetGhostScriptInfo()
        {
            GetLibraryVersion(ghostScriptIndex, out var library, out var version);
            return $"{library} v{version}";
        }
    }

    public class Utf8Marshaler : ICustomMarshaler
    {
        /// <summary>
        /// One shared instance per cookie kind, created lazily in GetInstance.
        /// </summary>
        static Utf8Marshaler instance;
        static Utf8Marshaler stringBuilderInstance;
        /// <summary>
        /// Chooses whether MarshalNativeToManaged returns a StringBuilder or a string.
        /// </summary>
        private bool toStringBuilder;
        /// <summary>
        /// The copies made by MarshalManagedToNative; only these are freed, since the runtime also
        /// cleans up out and return values, which the native side owns.
        /// </summary>
        private readonly ConcurrentDictionary<IntPtr, byte> allocated = new ConcurrentDictionary<IntPtr, byte>();

        /// <summary>
        /// null maps to IntPtr.Zero, and any non-string throws. "é" encodes to 2 bytes, so 3 are
        /// allocated to fit the terminator.
        /// </summary>
        public IntPtr MarshalManagedToNative(object managed)
        {
            if (managed == null) return IntPtr.Zero;
            if (!(managed is string str))
                throw new MarshalDirectiveException("Utf8Marshaler must be used on a string.");

            byte[] bytes = Encoding.UTF8.GetBytes(str);
            IntPtr ptr = Marshal.AllocHGlobal(bytes.Length + 1);
            Marshal.Copy(bytes, 0, ptr, bytes.Length);
            Marshal.WriteByte(ptr + bytes.Length, 0);
            // Recording the pointer is what lets CleanUpNativeData tell this copy apart from
            // native-owned memory.
            allocated.TryAdd(ptr, 0);
            return ptr;
        }

        /// <summary>
        /// nativeUtf8String must be non-zero and zero-terminated. The scan stops at the first zero
        /// byte, and an empty string yields "". An out StringBuilder parameter gets a StringBuilder.
        /// </summary>
        public object MarshalNativeToManaged(IntPtr nativeUtf8String)
        {
            // length counts bytes, not characters: bytes 48 69 00 give length 2 and "Hi".
            int length = 0;
            while (Marshal.ReadByte(nativeUtf8String, length) != 0) length++;
            byte[] bytes = new byte[length];
            Marshal.Copy(nativeUtf8String, bytes, 0, bytes.Length);
            var text = Encoding.UTF8.GetString(bytes);
            // The cast to object gives both branches of the conditional a common type.
            return toStringBuilder ? (object)new StringBuilder(text) : text;
        }

        public void CleanUpNativeData(IntPtr nativeUtf8String)
        {
            // TryRemove makes a repeated cleanup of the same pointer do nothing, so a buffer is
            // never freed twice.
            if (allocated.TryRemove(nativeUtf8String, out _))
                Marshal.FreeHGlobal(nativeUtf8String);
        }
        /// <summary>
        /// Nothing to do: the managed strings are left to the garbage collector.
        /// </summary>
        public void CleanUpManagedData(object managedString) { }
        public int GetNativeDataSize() => -1;

        public static ICustomMarshaler GetInstance(string cookie)
        {
            // The cookie "StringBuilder" marks out StringBuilder parameters. A race may create a
            // second instance, which does no harm because each frees only its own copies.
            if (cookie == "StringBuilder")
                return stringBuilderInstance ?? (stringBuilderInstance = new Utf8Marshaler { toStringBuilder = true });
            // Any other cookie, including none, gets the plain string instance.
            return instance ?? (instance = new Utf8Marshaler());
        }
    }
}
