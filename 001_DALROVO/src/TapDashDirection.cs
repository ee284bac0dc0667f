/*
 * Explicit Backward = 0 and Forward = 1, so the default is Backward.
 */
namespace DALROVO
{
    public enum TapDashDirection
    {
        Backward = 0,
        Forward = 1
    }
}
