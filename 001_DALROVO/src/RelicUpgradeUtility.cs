/*
 * Works with relic upgrade chains formed by each relic's UpgradeFrom and UpgradeTo links. A chain
 * is identified by following UpgradeFrom back to a root, with a visited set to stop on loops. Two
 * relics belong to the same chain when they share that root, which drives the owned-variant checks
 * used when offering relics. The file also lists the next-tier relics an inventory can upgrade to.
 * It validates a relic set for self-links, one-sided links and cycles, returning readable error
 * messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DALROVO.CoreSystem;

namespace DALROVO
{
    public static class RelicUpgradeUtility
    {
        public static bool IsUpgradeRelic(RelicDataSO relic)
        {
            // True when the relic has an UpgradeFrom link, meaning it is a later tier rather than
            // a chain root.
            return relic && relic.UpgradeFrom;
        }

        public static bool HasOwnedChainVariant(Core core, RelicDataSO relic)
        {
            // A null core or a missing inventory gives a null list, which HasChainVariant treats
            // as no match.
            return HasChainVariant(GetOwnedRelics(core), relic);
        }

        public static bool HasChainVariant(IEnumerable<RelicDataSO> relics, RelicDataSO relic, RelicDataSO exceptRelic = null)
        {
            if (!relic || relics == null)
                return false;

            foreach (var ownedRelic in relics)
            {
                // Relics that test false and exceptRelic are skipped, so neither counts as a
                // match.
                if (!ownedRelic || ownedRelic == exceptRelic)
                    continue;

                if (IsSameUpgradeChain(ownedRelic, relic))
                    return true;
            }

            return false;
        }

        public static bool IsSameUpgradeChain(RelicDataSO a, RelicDataSO b)
        {
            if (!a || !b)
                return false;

            if (a == b)
                return true;

            var rootA = FindRoot(a);
            var rootB = FindRoot(b);

            // Both roots must be non-null. For example, tiers 2 and 3 of one chain both resolve to
            // tier 1 and match.
            return rootA && rootB && rootA == rootB;
        }

        public static IReadOnlyList<RelicDataSO> GetAvailableUpgradeTargets(Core core)
        {
            var inventory = GetRelicInventory(core);
            var results = new List<RelicDataSO>();
            if (inventory == null)
                return results;

            // Collects each owned relic's UpgradeTo when the inventory can upgrade to it. A linear
            // Contains check drops duplicates and keeps the first-seen order.
            foreach (var relic in inventory.Relics)
            {
                var upgrade = relic ? relic.UpgradeTo : null;
                if (!upgrade || !inventory.CanUpgradeRelic(upgrade))
                    continue;

                if (!results.Contains(upgrade))
                    results.Add(upgrade);
            }

            return results;
        }

        public static RelicDataSO FindRoot(RelicDataSO relic)
        {
            var current = relic;
            var visited = new HashSet<RelicDataSO>();
            // visited.Add fails on a relic seen before, so a looping chain ends the walk instead
            // of spinning. Otherwise the walk stops at the first relic without UpgradeFrom. For
            // example, with C.UpgradeFrom=B and B.UpgradeFrom=A, the result is A.
            while (current && current.UpgradeFrom && visited.Add(current))
                current = current.UpgradeFrom;

            return current;
        }

        public static List<string> GetConfigurationErrors(IEnumerable<RelicDataSO> relics)
        {
            var errors = new List<string>();
            // Null entries are removed and duplicates collapsed first, so each relic reports at
            // most once per rule. A null input gives no errors.
            var relicList = relics?.Where(relic => relic).Distinct().ToList() ?? new List<RelicDataSO>();
            foreach (var relic in relicList)
            {
                if (relic.UpgradeFrom == relic)
                    errors.Add(relic.ID + " cannot upgrade from itself.");

                if (relic.UpgradeTo == relic)
                    errors.Add(relic.ID + " cannot upgrade to itself.");

                // Links must be mutual: if A.UpgradeTo is B, then B.UpgradeFrom must be A, and the
                // next check tests the reverse. A one-sided link is reported by the relic that
                // holds it.
                if (relic.UpgradeTo && relic.UpgradeTo.UpgradeFrom != relic)
                    errors.Add(relic.ID + ".UpgradeTo points to " + relic.UpgradeTo.ID + ", but " + relic.UpgradeTo.ID + ".UpgradeFrom is not " + relic.ID + ".");

                if (relic.UpgradeFrom && relic.UpgradeFrom.UpgradeTo != relic)
                    errors.Add(relic.ID + ".UpgradeFrom points to " + relic.UpgradeFrom.ID + ", but " + relic.UpgradeFrom.ID + ".UpgradeTo is not " + relic.ID + ".");

                // Each direction is checked separately. Every relic on a cycle, and any relic
                // whose chain leads into one, reports its own error.
                if (HasCycle(relic, item => item ? item.UpgradeFrom : null) ||
                    HasCycle(relic, item => item ? item.UpgradeTo : null))
                {
                    errors.Add(relic.ID + " upgrade chain contains a cycle.");
                }
            }

            return errors;
        }

        /// <summary>
        /// Follows next until a null link and returns true as soon as a relic repeats.
        /// </summary>
        private static bool HasCycle(RelicDataSO start, Func<RelicDataSO, RelicDataSO> next)
        {
            var visited = new HashSet<RelicDataSO>();
            var current = start;
            while (current)
            {
                if (!visited.Add(current))
                    return true;

                current = next(current);
            }

            return false;
        }

        private static IReadOnlyList<RelicDataSO> GetOwnedRelics(Core core)
        {
            return GetRelicInventory(core)?.Relics;
        }

        private static RelicInventory GetRelicInventory(Core core)
        {
            PlayerInventory inventory = null;
            if (core)
                core.TryGetCoreComponent(out inventory);

            return inventory?.RelicInventory;
        }
    }
}
