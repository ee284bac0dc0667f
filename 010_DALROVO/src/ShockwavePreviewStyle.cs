/*
 * Enumerates four shockwave preview styles with explicit values 0 through 3.
 */
namespace DALROVO
{
    public enum ShockwavePreviewStyle
    {
        Pressure = 0,
        Electric = 1,
        Hammer = 2,
        Implosion = 3
    }
}
