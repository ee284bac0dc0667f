/*
 * Supplies editor dropdown choices of weapon IDs from the current WeaponConfig catalog, and tests
 * whether a weapon passes an ID filter. Both option methods go through ResolveWeaponCatalog, which
 * gives null when the config is missing or its catalog is null or empty, so they return an empty
 * sequence instead of failing. The Matches overloads treat a null or empty filter as matching
 * every weapon.
 */
namespace DALROVO.POBUtilities
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Sirenix.OdinInspector;
    using DALROVO.Weapons;
    public static class WeaponIdSelection
    {
        public static int CacheRevision { get; private set; }

        public static void ClearCache() => CacheRevision++;

        public static IEnumerable<string> GetWeaponIdOptions()
        {
            var catalog = ResolveWeaponCatalog();
            return
            catalog?.Keys
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .OrderBy(id => id)
            ?? Enumerable.Empty<string>();
        }

        public static IEnumerable<ValueDropdownItem<string>> GetWeaponIdDropdownOptions()
        {
            var catalog = ResolveWeaponCatalog();
            if (catalog == null)
                return Enumerable.Empty<ValueDropdownItem<string>>();

            return catalog
                   .Where(entry => !string.IsNullOrWhiteSpace(entry.Key) && entry.Value != null)
                   .OrderBy(entry => entry.Value.WeaponSeries.ToString(), StringComparer.Ordinal)
                   .ThenBy(entry => entry.Value.Rarity)
                   .ThenBy(entry => entry.Key, StringComparer.Ordinal)
                   .Select(entry => new ValueDropdownItem<string>(
                               $"{entry.Key} | {entry.Value.WeaponSeries} | {entry.Value.Rarity}", entry.Key))
                   .ToArray();
        }

        public static bool Matches(WeaponDataSO weaponData, IReadOnlyCollection<string> weaponIds)
        {
            // A null or destroyed asset fails Unity's bool check, so this returns false even when
            // the filter is empty.
            return weaponData && Matches(weaponData.ID, weaponIds);
        }

        public static bool Matches(string weaponId, IReadOnlyCollection<string> weaponIds)
        {
            // Example: with weaponIds {"Sword"}, "Sword" matches, while a null or blank id never
            // does; with an empty or null set, every id matches, null included.
            return weaponIds == null ||
                   weaponIds.Count == 0 ||
                   (!string.IsNullOrWhiteSpace(weaponId) && weaponIds.Contains(weaponId));
        }

        private static IReadOnlyDictionary<string, WeaponCatalogEntry> ResolveWeaponCatalog()
        {
            var weaponConfig = ConfigInitSingleton<WeaponConfig>.Current;
            if (weaponConfig != null)
            {
                var weaponCatalog = weaponConfig.WeaponCatalog;
                if (weaponCatalog != null && weaponCatalog.Count > 0)
                    return weaponConfig.WeaponCatalog;
            }

            return null;
        }
    }
}
