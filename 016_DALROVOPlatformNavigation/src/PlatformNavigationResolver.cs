/*
 * Finds the pathfinder and graph generator components used for player navigation and for shared
 * navigation by searching all loaded objects, inactive ones included. The player pathfinder is
 * matched first by GameObject name, then by a generator whose obstacle mask leaves out the
 * "AirPlatform" layer. The shared one is matched by a generator whose obstacle mask includes that
 * layer, then by any object not named for the player, then by the first pathfinder found. Graph
 * generators are taken from the resolved pathfinder when it has one, and are otherwise searched
 * for directly.
 */
using TelnoLio.Pathfinding2D;
using UnityEngine;

namespace DALROVO.PlatformNavigation
{
    public static class PlatformNavigationResolver
    {
        /// <summary>
        /// The exact, case-sensitive GameObject name that marks the player's navigation object.
        /// </summary>
        public const string PlayerNavigationObjectName = "PlayerPlatformNavigation";
        private const string AirPlatformLayerName = "AirPlatform";

        /// <summary>
        /// A name match wins over layer semantics. The air-layer test is tried only when no
        /// pathfinder carries the player name. Each TryFindPathfinder call repeats the scene-wide
        /// search.
        /// </summary>
        public static bool TryResolvePlayerPathfinder(
            out Platform2DPathfinder pathfinder)
        {
            if (TryFindPathfinder(
                    IsPlayerNavigationObject,
                    out pathfinder))
            {
                return true;
            }

            if (TryFindPathfinder(
                    UsesPlayerAirPlatformSemantics,
                    out pathfinder))
            {
                return true;
            }

            pathfinder = null;
            return false;
        }

        public static bool TryResolveSharedPathfinder(
            out Platform2DPathfinder pathfinder)
        {
            if (TryFindPathfinder(
                    UsesSharedAirPlatformSemantics,
                    out pathfinder))
            {
                return true;
            }

            // The second fallback accepts any pathfinder not named for the player, whatever its
            // obstacle mask.
            if (TryFindPathfinder(
                    candidate =>
                        !IsPlayerNavigationObject(candidate.gameObject),
                    out pathfinder))
            {
                return true;
            }

            // This last resort takes the first pathfinder of any kind, so it can return the
            // player's own pathfinder.
            return TryFindAnyPathfinder(out pathfinder);
        }

        public static bool TryResolvePlayerGraphGenerator(
            out PlatformGraphGenerator graphGenerator)
        {
            // The GraphGenerator test relies on Unity object truthiness, so an unassigned or
            // destroyed generator falls through to a direct search. That direct search matches by
            // name only, not by air-layer semantics.
            if (TryResolvePlayerPathfinder(out var pathfinder) &&
                pathfinder.GraphGenerator)
            {
                graphGenerator = pathfinder.GraphGenerator;
                return true;
            }

            return TryFindGraphGenerator(
                IsPlayerNavigationObject,
                out graphGenerator);
        }

        public static bool TryResolveSharedGraphGenerator(
            out PlatformGraphGenerator graphGenerator)
        {
            // The shared pathfinder may have come from one of the name-based or any-object
            // fallbacks. If it has no generator, the direct search accepts only generators whose
            // obstacle mask includes AirPlatform.
            if (TryResolveSharedPathfinder(out var pathfinder) &&
                pathfinder.GraphGenerator)
            {
                graphGenerator = pathfinder.GraphGenerator;
                return true;
            }

            return TryFindGraphGenerator(
                UsesSharedAirPlatformSemantics,
                out graphGenerator);
        }

        public static bool UsesPlayerAirPlatformSemantics(
            Platform2DPathfinder pathfinder)
        {
            return pathfinder != null &&
                   UsesPlayerAirPlatformSemantics(pathfinder.GraphGenerator);
        }

        public static bool UsesPlayerAirPlatformSemantics(
            PlatformGraphGenerator graphGenerator)
        {
            // If AirPlatform is layer 8, the mask is 256, and player semantics mean that bit is
            // clear in the generator's obstacle mask. When the layer is not defined, the mask is 0
            // and both the player and shared tests return false.
            var airMask = GetAirPlatformMask();
            return graphGenerator != null &&
                   airMask != 0 &&
                   (graphGenerator.Config.ObstacleLayer.value & airMask) == 0;
        }

        public static bool UsesSharedAirPlatformSemantics(
            Platform2DPathfinder pathfinder)
        {
            return pathfinder != null &&
                   UsesSharedAirPlatformSemantics(pathfinder.GraphGenerator);
        }

        public static bool UsesSharedAirPlatformSemantics(
            PlatformGraphGenerator graphGenerator)
        {
            var airMask = GetAirPlatformMask();
            // This is the inverse test: with mask 256, an obstacle mask of 0x101 gives 0x101 & 256
            // = 256, so the generator counts as shared.
            return graphGenerator != null &&
                   airMask != 0 &&
                   (graphGenerator.Config.ObstacleLayer.value & airMask) != 0;
        }

        private static bool TryFindPathfinder(
            System.Predicate<Platform2DPathfinder> predicate,
            out Platform2DPathfinder pathfinder)
        {
            // Passing true includes inactive objects. The first matching candidate in the order
            // Unity returns is used.
            var candidates =
                Object.FindObjectsOfType<Platform2DPathfinder>(true);
            for (var index = 0; index < candidates.Length; index++)
            {
                var candidate = candidates[index];
                if (candidate != null && predicate(candidate))
                {
                    pathfinder = candidate;
                    return true;
                }
            }

            pathfinder = null;
            return false;
        }

        private static bool TryFindGraphGenerator(
            System.Predicate<PlatformGraphGenerator> predicate,
            out PlatformGraphGenerator graphGenerator)
        {
            var candidates =
                Object.FindObjectsOfType<PlatformGraphGenerator>(true);
            for (var index = 0; index < candidates.Length; index++)
            {
                var candidate = candidates[index];
                if (candidate != null && predicate(candidate))
                {
                    graphGenerator = candidate;
                    return true;
                }
            }

            graphGenerator = null;
            return false;
        }

        private static bool TryFindAnyPathfinder(
            out Platform2DPathfinder pathfinder)
        {
            var candidates =
                Object.FindObjectsOfType<Platform2DPathfinder>(true);
            // No pathfinders at all yields null and false.
            pathfinder = candidates.Length > 0 ? candidates[0] : null;
            return pathfinder != null;
        }

        private static bool IsPlayerNavigationObject(
            Platform2DPathfinder pathfinder)
        {
            return pathfinder != null &&
                   IsPlayerNavigationObject(pathfinder.gameObject);
        }

        private static bool IsPlayerNavigationObject(
            PlatformGraphGenerator graphGenerator)
        {
            return graphGenerator != null &&
                   IsPlayerNavigationObject(graphGenerator.gameObject);
        }

        private static bool IsPlayerNavigationObject(GameObject candidate)
        {
            return candidate != null &&
                   candidate.name == PlayerNavigationObjectName;
        }

        private static int GetAirPlatformMask()
        {
            var layer = LayerMask.NameToLayer(AirPlatformLayerName);
            // NameToLayer returns -1 for an unknown layer name, which maps to an empty mask.
            // Otherwise the result is a single-bit mask for that layer.
            return layer < 0 ? 0 : 1 << layer;
        }
    }
}
