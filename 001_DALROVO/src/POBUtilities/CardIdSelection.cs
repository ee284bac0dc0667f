/*
 * Lists card IDs from the current CardConfig as editor picker options, either as plain sorted IDs
 * or as labelled dropdown items. Every public method reads the config again through
 * ResolveCardCatalog, choosing the full catalog or the horse-race catalog. When the config or
 * catalog is null, an empty sequence comes back rather than null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO.POBUtilities
{
    public static class CardIdSelection
    {
        public static void ClearCache()
        {
        }

        public static IEnumerable<string> GetCardIdOptions()
        {
            // If the catalog is null, the ?. chain yields null and the ?? turns it into an empty
            // sequence; otherwise blank keys are dropped and the rest sorted ordinally.
            return ResolveCardCatalog(false)?.Keys
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .OrderBy(id => id, StringComparer.Ordinal)
                ?? Enumerable.Empty<string>();
        }

        public static IEnumerable<ValueDropdownItem<string>> GetCardIdDropdownOptions()
        {
            return BuildDropdownOptions(ResolveCardCatalog(false));
        }

        public static IEnumerable<ValueDropdownItem<string>> GetHorseRaceCardIdDropdownOptions()
        {
            return BuildDropdownOptions(ResolveCardCatalog(true));
        }

        /// <summary>
        /// Keeps entries with a non-blank key and a value that tests true, then orders them by
        /// series name, then Rarity, then key. For example, keys "b" and "a" with the same series
        /// and rarity list as "a" then "b". Each label reads "key | series | rarity | asset name",
        /// and the stored value is the key alone.
        /// </summary>
        private static IEnumerable<ValueDropdownItem<string>> BuildDropdownOptions(IReadOnlyDictionary<string, CardDataSO> catalog)
        {
            if (catalog == null)
            {
                return Enumerable.Empty<ValueDropdownItem<string>>();
            }

            return catalog
                .Where(entry => !string.IsNullOrWhiteSpace(entry.Key) && entry.Value)
                .OrderBy(entry => entry.Value.ItemSeries.ToString(), StringComparer.Ordinal)
                .ThenBy(entry => entry.Value.Rarity)
                .ThenBy(entry => entry.Key, StringComparer.Ordinal)
                .Select(entry => new ValueDropdownItem<string>(
                    $"{entry.Key} | {entry.Value.ItemSeries} | {entry.Value.Rarity} | {entry.Value.name}",
                    entry.Key))
                .ToArray();
        }

        private static IReadOnlyDictionary<string, CardDataSO> ResolveCardCatalog(bool horseRaceOnly)
        {
            CardConfig config = ConfigInitSingleton<CardConfig>.Current;
            IReadOnlyDictionary<string, CardDataSO> catalog = GetCatalog(config, horseRaceOnly);
            return catalog;
        }

        private static IReadOnlyDictionary<string, CardDataSO> GetCatalog(CardConfig config, bool horseRaceOnly)
        {
            // A null config gives a null catalog, which callers treat as empty.
            return horseRaceOnly ? config?.HorseRaceCardData : config?.AllCardData;
        }
    }
}
