/*
 * Power-of-two flags, so several capabilities combine in one value; None is zero.
 */
using System;

namespace TelnoLio.Pathfinding2D
{
    [Flags]
    public enum PlatformPathSearchBackendCapabilities
    {
        None = 0,
        ImmediateResults = 1,
        MultipleTargets = 2,
        PartialPaths = 4,
        Deadlines = 8,
    }
}
