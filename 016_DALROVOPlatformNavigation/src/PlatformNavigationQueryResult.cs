/*
 * An immutable query result, built either through the public constructor or through the
 * MissingPathfinder and MissingGraph factories. Both factories go through Unavailable, which sets
 * IsNavigable to false, zeroes Start and Target and uses PlatformNavigationCommandFrame.Empty.
 * IsNavigable is stored exactly as the constructor receives it and is not derived from Status.
 * Reason is never null, because a null argument is stored as an empty string.
 */
using UnityEngine;

namespace DALROVO.PlatformNavigation
{
    /// <summary>
    /// Answer of the navigation service: a status, whether a route can be followed, the
    /// endpoints of the query and the command frame to execute now.
    /// </summary>
    public sealed class PlatformNavigationQueryResult
    {
        public PlatformNavigationPathStatus Status { get; }
        public bool IsNavigable { get; }
        public Vector2 Start { get; }
        public Vector2 Target { get; }
        public PlatformNavigationCommandFrame CommandFrame { get; }
        public string Reason { get; }

        public PlatformNavigationQueryResult(
            PlatformNavigationPathStatus status,
            bool isNavigable,
            Vector2 start,
            Vector2 target,
            PlatformNavigationCommandFrame commandFrame,
            string reason)
        {
            Status = status;
            IsNavigable = isNavigable;
            Start = start;
            Target = target;
            CommandFrame = commandFrame;
            Reason = reason ?? string.Empty;
        }

        public static PlatformNavigationQueryResult MissingPathfinder(string reason) =>
            Unavailable(PlatformNavigationPathStatus.MissingPathfinder, reason);

        public static PlatformNavigationQueryResult MissingGraph(string reason) =>
            Unavailable(PlatformNavigationPathStatus.MissingGraph, reason);

        private static PlatformNavigationQueryResult Unavailable(PlatformNavigationPathStatus status, string reason) =>
            new PlatformNavigationQueryResult(status, false, Vector2.zero, Vector2.zero,
                PlatformNavigationCommandFrame.Empty, reason);
    }
}
