/*
 * Explicit HUD modes: Auto = 0 is the default, and LocalStatsBar is 1.
 */
namespace DALROVO.CoreSystem
{
    public enum EntityHudMode
    {
        Auto = 0,
        LocalStatsBar = 1
    }
}
