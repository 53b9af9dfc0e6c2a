/*
 * Fixed device ID made of KEY:value pairs separated by semicolons, read through an instance.
 */
namespace IppCore.Printers.Attributes
{
    public class PrinterDeviceId
    {
        public readonly string Default = "MANUFACTURER:TORLETEC;COMMAND SET:PDF,URF;MODEL:TORLETEC-AP2;URF:V1.4,W8,SRGB24,RS150-600,IS1-2-3-4-5-6-7,PQ1-2-3-4-5,DM2,OB1-2-3-4-5-6-7-8-9,OFU0,CP1";
    }
}
