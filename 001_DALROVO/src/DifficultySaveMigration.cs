/*
 * Holds a copy of a save's difficulty state and rewrites it to fit the current difficulty catalog.
 * Plan copies the snapshot and leaves it as it is unless the catalog has defaults and stack
 * limits. With such a catalog it maps selection keys through the aliases, clamps counts, and
 * backfills cleared difficulties from match history and the saved highest. It then lifts the
 * highest to the largest clear and replaces an unknown default. The backfill helper can also be
 * called on its own; without a predicate it accepts difficulty values 0 through 8.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO
{
    internal sealed class DifficultySaveSnapshot
    {
        public DifficultyType Highest = DifficultyType.Normal;
        public DifficultyType Default = DifficultyType.Normal;
        public bool HasHighest;
        public bool HasDefault;
        /// <summary>
        /// Set by Plan when Highest was raised from inferred clears.
        /// </summary>
        public bool HighestIsWeak;
        public Dictionary<string, int> Selection = new Dictionary<string, int>(StringComparer.Ordinal);
        public HashSet<DifficultyType> Cleared = new HashSet<DifficultyType>();

        /// <summary>
        /// Builds new collections, so edits to the copy never reach the source. Null collections
        /// become empty, and Selection always gets the ordinal comparer.
        /// </summary>
        public DifficultySaveSnapshot Copy()
        {
            return new DifficultySaveSnapshot
            {
                Highest = Highest,
                Default = Default,
                HasHighest = HasHighest,
                HasDefault = HasDefault,
                HighestIsWeak = HighestIsWeak,
                Selection = new Dictionary<string, int>(Selection ?? new Dictionary<string, int>(), StringComparer.Ordinal),
                Cleared = new HashSet<DifficultyType>(Cleared ?? new HashSet<DifficultyType>())
            };
        }
    }

    internal sealed class DifficultyMigrationCatalog
    {
        public HashSet<DifficultyType> Defaults = new HashSet<DifficultyType>();
        public Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.Ordinal);
        public Dictionary<string, int> StackLimits;

        /// <summary>
        /// Needs at least one default and a stack-limit table; Aliases may be empty.
        /// </summary>
        public bool Ready => Defaults.Count > 0 && StackLimits != null;
    }

    internal static class DifficultySaveMigration
    {
        /// <summary>
        /// Follows alias links until a key has no alias, or an empty one. With a→b and b→c, a
        /// resolves to c. A cycle returns the original key: with a→b and b→a, visited holds a and
        /// b, the step back to a fails to add, and a is returned.
        /// </summary>
        private static string ResolveAlias(string key, IReadOnlyDictionary<string, string> aliases)
        {
            HashSet<string> visited = new HashSet<string>(StringComparer.Ordinal) { key };
            string current = key;
            while (aliases != null && aliases.TryGetValue(current, out string next) && !string.IsNullOrEmpty(next))
            {
                if (!visited.Add(next)) return key;
                current = next;
            }

            return current;
        }

        /// <summary>
        /// Works out the difficulty state that the current catalog accepts, without touching the
        /// source: selection keys follow their aliases to the current names, unknown ones are
        /// dropped and stack counts are kept within each entry's limit (two old keys that land on
        /// one name keep the larger count); clears are backfilled from the match history and the
        /// saved highest; a highest below the inferred clears is raised and marked as inferred;
        /// a default that the catalog doesn't hold falls back to Normal, or the lowest default.
        /// </summary>
        public static DifficultySaveSnapshot Plan(
            DifficultySaveSnapshot source,
            DifficultyMigrationCatalog catalog,
            MatchHistoryData history)
        {
            // Working on a copy keeps the caller's snapshot unchanged. Without a ready catalog the
            // copy is returned untouched.
            DifficultySaveSnapshot plan = (source ?? new DifficultySaveSnapshot()).Copy();
            if (catalog == null || !catalog.Ready)
                return plan;

            Dictionary<string, int> selection = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, int> pair in plan.Selection)
            {
                if (string.IsNullOrEmpty(pair.Key)) continue;
                string key = ResolveAlias(pair.Key, catalog.Aliases);
                // Keys that still have no stack limit after alias resolution are dropped.
                if (!catalog.StackLimits.TryGetValue(key, out int limit)) continue;
                // A count of 7 with limit 3 becomes 3. A negative count becomes 0, and a negative
                // limit is treated as 0.
                int count = Mathf.Clamp(pair.Value, 0, Mathf.Max(0, limit));
                // Two old keys that resolve to one name keep the larger clamped count; for
                // example, 2 and 3 give 3.
                selection[key] = selection.TryGetValue(key, out int existing) ? Mathf.Max(existing, count) : count;
            }
            plan.Selection = selection;

            // Clears from the history and from the saved highest are added to the existing ones,
            // filtered by the catalog's defaults.
            plan.Cleared = InferClearedDifficultiesForLegacyBadgeBackfill(
                plan.Cleared, history, plan.HasHighest, plan.Highest, catalog.Defaults.Contains);
            // Only clears above the current highest raise it. When nothing is raised,
            // HighestIsWeak keeps its saved value.
            foreach (DifficultyType cleared in plan.Cleared)
            {
                if (cleared > plan.Highest)
                {
                    plan.Highest = cleared;
                    plan.HighestIsWeak = true;
                }
            }

            if (!catalog.Defaults.Contains(plan.Default))
            {
                DifficultyType fallback = DifficultyType.Normal;
                if (!catalog.Defaults.Contains(fallback))
                {
                    // int.MaxValue is only a starting point. Ready guarantees at least one
                    // default, so the smallest default always replaces it.
                    fallback = (DifficultyType)int.MaxValue;
                    foreach (DifficultyType type in catalog.Defaults)
                        if (type < fallback) fallback = type;
                }
                plan.Default = fallback;
            }

            return plan;
        }

        public static HashSet<DifficultyType> InferClearedDifficultiesForLegacyBadgeBackfill(
            IEnumerable<DifficultyType> existingCleared,
            MatchHistoryData history,
            bool hasSavedHighestDifficulty,
            DifficultyType savedHighestDifficulty,
            Func<DifficultyType, bool> isConfiguredDefaultDifficulty = null)
        {
            // The default predicate accepts numeric values 0 through 8 inclusive.
            isConfiguredDefaultDifficulty ??= type => (int)type >= 0 && (int)type <= 8;
            // Starts from a copy of the existing clears, so nothing is ever removed.
            HashSet<DifficultyType> inferred = new HashSet<DifficultyType>(
                existingCleared ?? Array.Empty<DifficultyType>());

            if (history?.Records != null)
            {
                foreach (MatchHistoryRecord record in history.Records)
                {
                    // Only cleared matches count, weekly challenge runs are skipped, and only
                    // difficulties the predicate accepts are added.
                    if (record != null &&
                        record.EndType == MatchEndType.Clear &&
                        record.RunMode != GameRunMode.WeeklyChallenge &&
                        isConfiguredDefaultDifficulty(record.DifficultyType))
                    {
                        inferred.Add(record.DifficultyType);
                    }
                }
            }

            // The saved highest must be above Normal and a defined enum value; an undefined stored
            // number adds nothing.
            if (hasSavedHighestDifficulty && savedHighestDifficulty > DifficultyType.Normal &&
                Enum.IsDefined(typeof(DifficultyType), savedHighestDifficulty))
            {
                // Each numeric value from Hard up to the saved highest, inclusive, is added if the
                // predicate accepts it. A saved highest two steps above Hard adds Hard and the two
                // values after it. Normal itself is never added here.
                for (int type = (int)DifficultyType.Hard; type <= (int)savedHighestDifficulty; type++)
                {
                    if (isConfiguredDefaultDifficulty((DifficultyType)type))
                    {
                        inferred.Add((DifficultyType)type);
                    }
                }
            }

            return inferred;
        }
    }
}
