/*
 * Three printer types with implicit values 0 to 2 and no serialization names.
 */
namespace Contracts
{
    public enum PrinterType
    {
        DeeGreen,
        DeeRed,
        DeeBlue
    }
}
