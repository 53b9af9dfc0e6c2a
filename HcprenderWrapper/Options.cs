/*
 * Turns a positional argument array into an immutable Options object that Hcprender reads while
 * setting up and running a render. Exactly 10 arguments give the job settings, and 15 add five
 * watermark strings. Every parse failure throws ArgumentException naming the offending value.
 * Because the constructor is private, Parse is the only way to build an Options instance.
 */
using System;

namespace HcprenderWrapper
{
    /// <summary>
    /// Holds watermark values as raw strings, which are forwarded to the native library unchanged.
    /// </summary>
    public class WatermarkOptions
    {
        public readonly string Text;
        public readonly string Color;
        public readonly string Size;
        public readonly string Position;
        public readonly string Angle;

        public WatermarkOptions(string text, string color, string size, string position, string angle)
        {
            Text = text;
            Color = color;
            Size = size;
            Position = position;
            Angle = angle;
        }
    }

    public class Options
    {
        private Options(Guid jobId, string jobStorePath, string outputPath, PrinterVendor printerVendor, OutputType outputType, bool grayscale, DuplexType side, Int32 copies, SafeQCloudPunching punching, SafeQCloudStapling stapling, WatermarkOptions watermark)
        {
            JobId = jobId;
            JobStorePath = jobStorePath;
            OutputPath = outputPath;
            PrinterVendor = printerVendor;
            OutputType = outputType;
            Grayscale = grayscale;
            Side = side;
            Copies = copies;
            Punching = punching;
            Stapling = stapling;
            Watermark = watermark;
        }

        public readonly Guid JobId; // required
        public readonly string JobStorePath; // required
        public readonly string OutputPath; // required
        public readonly PrinterVendor PrinterVendor; // required
        public readonly OutputType OutputType; // required
        public readonly bool Grayscale; // required
        public readonly DuplexType Side; // required
        public readonly Int32 Copies; // required
        public readonly SafeQCloudPunching Punching; // required
        public readonly SafeQCloudStapling Stapling; // required
        public readonly WatermarkOptions Watermark; // optional

        /// <summary>
        /// Argument order is job guid, job store path, output path, vendor, output type, grayscale,
        /// side, copies, punching and stapling, optionally followed by watermark text, color, size,
        /// position and angle. Enum.TryParse is case-sensitive and also accepts numeric strings, so
        /// "3" parses to VENDOR_HP. The paths are only trimmed and are not otherwise checked.
        /// </summary>
        public static Options Parse(String[] args)
        {
            // Any other count fails before any value is parsed; for example, 12 arguments throw
            // here.
            if (args.Length != 10 && args.Length != 15) { throw new ArgumentException($"Incorrect count of arguments ({args.Length})."); }

            // Job Id
            if (!Guid.TryParse(args[0].Trim(), out Guid jobId)) { throw new ArgumentException($"Failed to parse job guid ({args[0]})."); }

            // Job store path
            var jobStorePath = args[1].Trim();

            // Output path
            var outputPath = args[2].Trim();

            // Printer vendor
            if (!Enum.TryParse(args[3].Trim(), out PrinterVendor vendor)) { throw new ArgumentException($"Failed to parse vendor ({args[3]})."); }

            // Output type
            if (!Enum.TryParse(args[4], out OutputType outputType)) { throw new ArgumentException($"Failed to parse output language ({args[4]})."); }

            // Grayscale
            if (!bool.TryParse(args[5].Trim(), out bool grayscale)) { throw new ArgumentException($"Failed to parse grayscale ({args[5]})."); }

            // Side
            if (!Enum.TryParse(args[6].Trim(), out DuplexType side)) { throw new ArgumentException($"Failed to parse side ({args[6]})."); }

            // Copies
            if (!Int32.TryParse(args[7].Trim(), out Int32 copies)) { throw new ArgumentException($"Failed to parse copies ({args[7]})."); }

            // Punching
            if (!Enum.TryParse(args[8].Trim(), out SafeQCloudPunching punching)) { throw new ArgumentException($"Failed to parse punching ({args[8]})."); }

            // Stapling
            if (!Enum.TryParse(args[9].Trim(), out SafeQCloudStapling stapling)) { throw new ArgumentException($"Failed to parse stapling ({args[9]})."); }

            // Watermark
            WatermarkOptions watermark = null;
            // With 10 arguments the watermark stays null, and Hcprender then sends no watermark
            // options.
            if (args.Length == 15)
            {
                // Values stay as trimmed strings, so an angle of " 45 " is stored and sent as
                // "45".
                var text = args[10].Trim();
                var color = args[11].Trim();
                var size = args[12].Trim();
                var position = args[13].Trim();
                var angle = args[14].Trim();
                watermark = new WatermarkOptions(text, color, size, position, angle);
            }

            // The copies value can be zero or negative here; Hcprender only skips sending it in
            // that case.
            return new Options(jobId, jobStorePath, outputPath, vendor, outputType, grayscale, side, copies, punching, stapling, watermark);
        }
    }
}
