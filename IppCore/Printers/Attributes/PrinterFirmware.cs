/*
 * Firmware names and versions as parallel lists of four, matched by index. The versions appear as
 * strings and again as six-byte arrays in PrinterFirmwareVersion. Only the names sit behind a
 * getter-only property. The two version lists are public fields that can be reassigned as well as
 * edited.
 */
using System.Collections.Generic;

namespace IppCore.Printers.Attributes
{
    public static class PrinterFirmware
    {
        public static List<string> PrinterFirmwareName { get; } = new List<string>
        {
            "AirPrint",
            "IPP",
            "JPEG",
            "PDF"
        };

        public static List<string> PrinterFirmwareStringVersion = new List<string>
        {
            "1.6",
            "2.0",
            "6.0",
            "1.7"
        };

        public static List<byte[]> PrinterFirmwareVersion = new List<byte[]>
        {
            new byte[] { 0x3c, 0x30, 0x31, 0x30, 0x36, 0x3e },
            new byte[] { 0x3c, 0x30, 0x32, 0x30, 0x30, 0x3e },
            new byte[] { 0x3c, 0x30, 0x36, 0x30, 0x30, 0x3e },
            new byte[] { 0x3c, 0x30, 0x31, 0x30, 0x37, 0x3e },
        };
    }
}
