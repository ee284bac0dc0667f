/*
 * Translates achievement ids between canonical catalog ids and platform-specific ids, using maps
 * registered under a platform name. Maps only take effect after Register has been called. Without
 * a map, ToPlatformId returns the id unchanged, and ToCanonicalId accepts only ids the catalog
 * already knows.
 */
using System;
using System.Collections.Generic;

namespace DALROVO
{
    public static class POBAchievementIdMapRegistry
    {
        static readonly Dictionary<string, POBAchievementIdMapSO> MapsByPlatform =
            new Dictionary<string, POBAchievementIdMapSO>(StringComparer.Ordinal);

        public static void Register(IEnumerable<POBAchievementIdMapSO> maps)
        {
            if (maps == null)
                return;

            foreach (var map in maps)
            {
                if (map == null || string.IsNullOrEmpty(map.PlatformName))
                    continue;

                // A later map with the same platform name replaces the earlier one.
                MapsByPlatform[map.PlatformName] = map;
            }
        }

        public static string ToPlatformId(string platformName, string canonicalId)
        {
            if (string.IsNullOrEmpty(canonicalId))
                return canonicalId;

            // platformName must not be null, because the dictionary rejects a null key. The
            // canonical id is returned unchanged when the platform has no map or the map has no
            // entry for it.
            return MapsByPlatform.TryGetValue(platformName, out var map)
                   && map.TryGetPlatformId(canonicalId, out var platformId)
                ? platformId
                : canonicalId;
        }

        public static string ToCanonicalId(string platformName, string platformId)
        {
            if (string.IsNullOrEmpty(platformId))
                return null;

            if (MapsByPlatform.TryGetValue(platformName, out var map)
                && map.TryGetCanonicalId(platformId, out var canonicalId))
            {
                return canonicalId;
            }

            // For example, an unmapped "ACH_WEEKLY" comes back as itself, while a string the
            // catalog does not know returns null.
            return POBAchievementCatalog.IsKnownCanonicalId(platformId) ? platformId : null;
        }
    }
}
