/*
 * Bit flags, one bit each, for saturation rules that can be combined; all four set gives 15.
 */
using System;

namespace DALROVO
{
    [Flags]
    public enum StatForgeSaturationFlags
    {
        None = 0,
        DownweightAfterDuplicateCount = 1 << 0,
        ScaleRolledValuePastSoftCap = 1 << 1,
        ClampRolledValueToRemainingHardCap = 1 << 2,
        ExcludeWhenAtHardCap = 1 << 3
    }
}
