/*
 * Three icon addresses that differ only in image size. They are built once, when the class is
 * first used, from the local machine name and a fixed port, so a later host rename is not picked
 * up.
 */
using System;
using System.Collections.Generic;

namespace IppCore.Printers.Attributes
{
    public static class PrinterIcons
    {
        private static readonly string port = "8050";
        public static readonly List<string> Printericons = new List<string>
        {
            string.Format("https://{0}:{1}/Images/icon48.png", Environment.MachineName, port),
            string.Format("https://{0}:{1}/Images/icon128.png", Environment.MachineName, port),
            string.Format("https://{0}:{1}/Images/icon512.png", Environment.MachineName, port)
        };
    }
}
