/*
 * Backs two console commands. PickupDebug sends its action to helpers that either take a filtered
 * PickupSpawnRegistry snapshot and format it into a single log message, or clear the registry.
 * Config turns a ConfigKind into a kind string ("weapon", "card", "relic", "panel-pickup"), then
 * either looks up one id or lists the matching ids of that kind. Format and the two NormalizeKind
 * overloads are shared by both paths.
 */
using DALROVO.Extraction;
using QFSW.QC;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;


namespace DALROVO
{
    internal static class PickupDebugConsoleCommands
    {
        /// <summary>
        /// The lowercase member names are the words typed for the action argument.
        /// </summary>
        private enum PickupDebugAction
        {
            stats,
            list,
            dump,
            clear,
        }

        private enum ConfigAction
        {
            list,
            find,
        }

        private enum ConfigKind
        {
            weapon,
            card,
            relic,
            /// <summary>
            /// NormalizeKind(ConfigKind) maps panelPickup to "panel-pickup", the spelling the
            /// string switches below match.
            /// </summary>
            panelPickup,
        }

        [Command]
        private static void PickupDebug(PickupDebugAction action = PickupDebugAction.stats, string filter = "")
        {
            // stats and any value not listed above both fall through to PickupStats.
            switch (action)
            {
                case PickupDebugAction.list:
                    ListPickups(filter);
                    break;
                case PickupDebugAction.dump:
                    DumpPickups(filter);
                    break;
                case PickupDebugAction.clear:
                    ClearPickups();
                    break;
                case PickupDebugAction.stats:
                default:
                    PickupStats(filter);
                    break;
            }
        }

        private static void ListPickups(string filter = "")
        {
            // ListPickups is the only caller that passes true as the filter's second argument;
            // stats and dump pass false with the same filter text.
            PickupSpawnSnapshot snapshot = PickupSpawnRegistry.GetSnapshot(new PickupSpawnFilter(filter, true));
            // An empty snapshot logs one line and returns, so no header with zero counts is
            // printed.
            if (snapshot.Entries.Count == 0)
            {
                Debug.Log("[PickupRegistry] No active pickup entries.");
                return;
            }

            var builder = new StringBuilder();
            builder.AppendLine($"[PickupRegistry] Active={snapshot.ActiveCount}, Total={snapshot.TotalSpawned}");
            // Sorting by SpawnId gives a stable order whatever order the snapshot holds.
            foreach (PickupSpawnEntry entry in snapshot.Entries.OrderBy(entry => entry.SpawnId))
            {
                builder.AppendLine(
                    $"#{entry.SpawnId} {entry.PrefabKey} type={Format(entry.PickupType)} " +
                    $"source={entry.SourceKind}:{Format(entry.SourceLabel)} room={Format(entry.RoomName)} " +
                    $"pos={entry.LastKnownPosition:F2}");
            }

            Debug.Log(builder.ToString());
        }

        private static void PickupStats(string filter = "")
        {
            PickupSpawnSnapshot snapshot = PickupSpawnRegistry.GetSnapshot(new PickupSpawnFilter(filter, false));
            // Stats checks Stats rather than Entries, so it can report even when no entry is
            // active.
            if (snapshot.Stats.Count == 0)
            {
                Debug.Log("[PickupRegistry] No pickup stats.");
                return;
            }

            var builder = new StringBuilder();
            builder.AppendLine(
                $"[PickupRegistry] Total={snapshot.TotalSpawned}, Active={snapshot.ActiveCount}, " +
                $"Returned={snapshot.ReturnedCount}, Interacted={snapshot.InteractedCount}");
            // Stat rows print in the order the snapshot gives, unlike list and dump.
            foreach (PickupSpawnStatEntry entry in snapshot.Stats)
            {
                builder.AppendLine(
                    $"{entry.PrefabKey} source={entry.SourceKind}:{Format(entry.SourceLabel)} " +
                    $"spawn={entry.SpawnCount}, active={entry.ActiveCount}, returned={entry.ReturnedCount}, interacted={entry.InteractedCount}");
            }

            Debug.Log(builder.ToString());
        }

        private static void DumpPickups(string filter = "")
        {
            // Dump has no empty check; with no entries it logs only the header line.
            PickupSpawnSnapshot snapshot = PickupSpawnRegistry.GetSnapshot(new PickupSpawnFilter(filter, false));
            var builder = new StringBuilder();
            builder.AppendLine("[PickupRegistryDump]");
            foreach (PickupSpawnEntry entry in snapshot.Entries.OrderBy(entry => entry.SpawnId))
            {
                // Fields are pipe-separated and written raw, without Format, so a missing
                // SourceLabel leaves an empty field between two pipes.
                builder.AppendLine(
                    $"{entry.SpawnId}|{entry.Status}|{entry.PrefabKey}|{entry.PickupType}|{entry.SourceKind}|{entry.SourceLabel}|{entry.LastKnownPosition:F2}");
            }

            Debug.Log(builder.ToString());
        }

        private static void ClearPickups()
        {
            // "Cleared." is logged unconditionally after the call returns.
            PickupSpawnRegistry.Clear(PickupRegistryClearReason.Manual);
            Debug.Log("[PickupRegistry] Cleared.");
        }

        [Command]
        private static void Config(
            ConfigAction action = ConfigAction.list,
            ConfigKind kind = ConfigKind.weapon,
            [POBConsoleId(POBConsoleIdKind.Config)] string value = "")
        {
            // The enum is turned into a string once. FindConfigText and GetConfigIds normalize it
            // again through the string overload, which leaves these lowercase names unchanged.
            string normalizedKind = NormalizeKind(kind);
            if (action == ConfigAction.find)
            {
                // find requires an id, while list treats value as an optional filter.
                if (string.IsNullOrWhiteSpace(value))
                {
                    Debug.LogWarning("[ConfigFind] Missing config id.");
                    return;
                }

                Debug.Log(FindConfigText(normalizedKind, value));
                return;
            }

            // value is a case-insensitive substring filter, and blank keeps every id. For example,
            // "sw" keeps "Sword_01" and "LongSword". The ordinal sort places uppercase before
            // lowercase, so "Z" comes before "a".
            string[] ids = GetConfigIds(normalizedKind)
                .Where(id => string.IsNullOrWhiteSpace(value) || id.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(id => id, StringComparer.Ordinal)
                .ToArray();

            Debug.Log(ids.Length == 0
                ? $"[ConfigList] No ids for kind '{normalizedKind}'."
                : $"[ConfigList] {normalizedKind} ({ids.Length})\n{string.Join("\n", ids)}");
        }

        private static string FindConfigText(string kind, string id)
        {
            // An unrecognised kind returns a message naming the valid kinds instead of throwing.
            switch (NormalizeKind(kind))
            {
                case "weapon":
                    // The output shows both the id that was asked for and the entry's own ID.
                    if (!WeaponDataProvider.TryGetEntry(id, out WeaponCatalogEntry entry))
                    {
                        return $"[ConfigFind] weapon '{id}' not found.";
                    }

                    return $"[ConfigFind] weapon {id}: {entry.ID} series={entry.WeaponSeries} rarity={entry.Rarity}";
                case "card":
                    // Each check short-circuits to "not found": no config, no dictionary, no key,
                    // or a null or destroyed value.
                    if (POBAssets.CardConfig == null ||
                        POBAssets.CardConfig.AllCardData == null ||
                        !POBAssets.CardConfig.AllCardData.TryGetValue(id, out CardDataSO card) ||
                        card == null)
                    {
                        return $"[ConfigFind] card '{id}' not found.";
                    }

                    return $"[ConfigFind] card {id}: {card.name} series={card.ItemSeries} rarity={card.Rarity}";
                case "relic":
                    // Unlike listing, this does not check RelicData for null; the lookup is left
                    // to TryGetRelic.
                    if (POBAssets.RelicConfig == null ||
                        !POBAssets.RelicConfig.TryGetRelic(id, out RelicDataSO relic))
                    {
                        return $"[ConfigFind] relic '{id}' not found.";
                    }

                    return $"[ConfigFind] relic {id}: {relic.name} rarity={relic.Rarity}";
                case "panel-pickup":
                    // The match here is case-insensitive, whereas the card lookup depends on the
                    // dictionary's own comparer.
                    return InventoryConsoleCommands.GetPanelPickupIds().Contains(id, StringComparer.OrdinalIgnoreCase)
                        ? $"[ConfigFind] panel-pickup {id}"
                        : $"[ConfigFind] panel-pickup '{id}' not found.";
                default:
                    return $"[ConfigFind] Unknown kind '{kind}'. Use weapon, card, relic, panel-pickup.";
            }
        }

        private static IEnumerable<string> GetConfigIds(string kind)
        {
            switch (NormalizeKind(kind))
            {
                case "weapon":
                    // Blank weapon IDs are dropped so they never appear as empty list lines.
                    return WeaponDataProvider.GetCatalogEntries()
                        .Select(entry => entry.ID)
                        .Where(value => !string.IsNullOrWhiteSpace(value));
                case "card":
                    CardConfig cardConfig = POBAssets.CardConfig;
                    // A missing config yields an empty sequence, so Config prints its "No ids"
                    // message.
                    return cardConfig == null || cardConfig.AllCardData == null
                        ? Enumerable.Empty<string>()
                        : cardConfig.AllCardData.Keys;
                case "relic":
                    RelicConfig relicConfig = POBAssets.RelicConfig;
                    return relicConfig == null || relicConfig.RelicData == null
                        ? Enumerable.Empty<string>()
                        : relicConfig.RelicData.Keys;
                case "panel-pickup":
                    return InventoryConsoleCommands.GetPanelPickupIds();
                default:
                    return Enumerable.Empty<string>();
            }
        }

        private static string NormalizeKind(string kind)
        {
            // Null or whitespace becomes an empty string, which matches no case. Otherwise the
            // text is trimmed and lowercased, so "  Card " becomes "card".
            return string.IsNullOrWhiteSpace(kind) ? string.Empty : kind.Trim().ToLowerInvariant();
        }

        private static string NormalizeKind(ConfigKind kind)
        {
            // Other members use their enum name, so ConfigKind.relic becomes "relic".
            return kind == ConfigKind.panelPickup ? "panel-pickup" : kind.ToString();
        }

        private static string Format(string value)
        {
            // Null, empty or whitespace values print as "<unknown>" in list and stats lines.
            return string.IsNullOrWhiteSpace(value) ? "<unknown>" : value;
        }
    }
}
