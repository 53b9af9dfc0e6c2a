/*
 * Declares cdecl P/Invoke bindings to the native "hcprender" library, plus the names of extra
 * options that are passed as string name/value pairs. The pointer returned by
 * hcprender_new_context is the first argument of every setter, of render and of free. Hcprender
 * sets all options before calling render and calls free last. String arguments are marshalled as
 * LPStr, which means null-terminated single-byte character strings.
 */
using System;
using System.Runtime.InteropServices;

namespace HcprenderWrapper
{
    public class HcprenderApi
    {
        private const String libraryName = "hcprender";

        // Output options

        public const String punchingOption = "EOPPUNCH";
        /// <summary>
        /// These names are passed verbatim as the name argument of hcprender_set_extra_option.
        /// </summary>
        public const String staplingOption = "EOPSTAPLE";
        public const String watermarkTextOption = "EOPWATERMARKTEXT";
        public const String watermarkPositionOption = "EOPWATERMARKPOSITION";
        public const String watermarkSizeOption = "EOPWATERMARKSIZE";
        public const String watermarkColorOption = "EOPWATERMARKCOLOR";
        public const String watermarkTransparencyOption = "EOPWATERMARKTRANSPARENCY";
        public const String watermarkAngleOption = "EOPWATERMARKANGLE";

        // Init

        [DllImport(libraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr hcprender_new_context(ContextType context_type);

        // Set

        [DllImport(libraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void hcprender_set_output_file(IntPtr context, [MarshalAs(UnmanagedType.LPStr)] String filename);

        /// <summary>
        /// Enum parameters cross the boundary as their underlying int values, so the numbering in
        /// Types.cs has to match what the native library expects.
        /// </summary>
        [DllImport(libraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void hcprender_set_output_type(IntPtr context, OutputType type);

        [DllImport(libraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void hcprender_set_duplex(IntPtr context, DuplexType type);

        [DllImport(libraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void hcprender_set_grayscale(IntPtr context, Int32 flag);

        /// <summary>
        /// Returns an Int32 that Hcprender.Initialize ignores.
        /// </summary>
        [DllImport(libraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 hcprender_set_copies(IntPtr context, Int32 copies);

        // Extra

        [DllImport(libraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void hcprender_set_extra_option(IntPtr context, [MarshalAs(UnmanagedType.LPStr)] String name, [MarshalAs(UnmanagedType.LPStr)] String value);

        // Free
        [DllImport(libraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void hcprender_free_context(IntPtr context);

        // Render

        [DllImport(libraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern RenderResult hcprender_render(IntPtr context, PrinterVendor vendor, [MarshalAs(UnmanagedType.LPStr)] String filename);
    }
}
