/*
 * Default input and output tray descriptions, each a run of key=value pairs ended by semicolons,
 * read through an instance.
 */
namespace IppCore.Printers.Attributes
{
    public class PrinterTrays
    {
        public readonly string InputTrayDefault = "type=other;mediafeed=33020;mediaxfeed=48260;maxcapacity=100;level=-3;status=5;name=auto;";
        public readonly string OutputTrayDefault = "type=removableBin;maxcapacity=500;remaining=-3;status=5;name=auto;stackingorder=firstToLast;pagedelivery=faceDown;";
    }
}
