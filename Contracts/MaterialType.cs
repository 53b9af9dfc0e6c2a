/*
 * Material kinds with implicit values 0 to 13, so adding a member at the end keeps existing values
 * and reordering changes them.
 */
namespace Contracts
{
    public enum MaterialType
    {
        Abs,
        Pla,
        Pva,
        Hips,
        Cpe,
        Nylon,
        Pc,
        Pp,
        CpePlus,
        ToughPla,
        BreakAway,
        Tpu,
        PlaMax,
        PlaLite,
    }
}
