/*
 * A two-valued enum with Enter and Exit, whose underlying values are 0 and 1.
 */
namespace IxbeRex.Util
{
    public enum GatedAccess
    {
        Enter,
        Exit
    }
}
