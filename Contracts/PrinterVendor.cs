/*
 * Printer vendors and vendor-specific variants, with Unknown first so that it is the default value
 * 0.
 */
namespace Contracts
{
    public enum PrinterVendor
    {
        Unknown,

        KonicaMinolta,

        Xerox,

        Toshiba,

        Sharp,

        SharpEsf,

        Ricoh,

        RicohSop,

        Samsung,

        Develop,

        Olivetti,

        Aurora,

        FujiXerox,

        FujiXeroxXcp,

        FujifilmBi,

        FujifilmBiAip7,

        Oki,

        Lexmark,

        Be3D,

        OkiSxp,

        HP,

        Epson,

        Brother,

        /// <summary>
        /// Adding a member after this one keeps every existing implicit value unchanged.
        /// </summary>
        KonicaMinoltaBsi
    }
}
