/*
 * Builds a report for the loot content in the playable config instead of stopping at the first
 * problem. It first collects the id set of each definition kind. It then walks tiers, profiles,
 * regions, container definitions, spawns and maps in turn, checking each one's numbers and
 * resolving its references against those sets. Errors and warnings accumulate in one report, which
 * is returned even when config is null.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Checks the loot content chain: content tiers, loot profiles, loot regions, container
    /// definitions and container spawns, and the map references into it. Every id must be unique
    /// and every reference must resolve; content that can never drop anything only warns.
    /// </summary>
    public static class ExtractionLootContentConfigValidator
    {
        public static ExtractionLootContentValidationReport Validate(ExtractionPlayableConfig config)
        {
            var report = new ExtractionLootContentValidationReport();
            if (config == null)
            {
                // A null config yields a report holding this single error.
                report.AddError("Config is null.");
                return report;
            }

            // Only loot tables pass false. A blank or repeated table id is simply left out of the
            // set, and any reference to it fails below.
            HashSet<string> tables = CollectIds(config.LootTables, t => t.TableId, "loot table", report, false);
            HashSet<string> tiers = CollectIds(config.ContentTiers, t => t.ContentTierId, "content tier", report, true);
            HashSet<string> profiles = CollectIds(config.LootProfiles, p => p.LootProfileId, "loot profile", report, true);
            HashSet<string> regions = CollectIds(config.LootRegions, r => r.RegionId, "loot region", report, true);
            HashSet<string> containers = CollectIds(config.ContainerDefinitions, c => c.ContainerTypeId, "container", report, true);
            HashSet<string> spawns = CollectIds(config.ContainerSpawns, s => s.SpawnId, "container spawn", report, true);

            // Null tiers are not skipped here. The null-conditional access hands null to
            // CheckRarityValues, which then checks nothing.
            foreach (ExtractionContentTierDefinition tier in config.ContentTiers ?? new List<ExtractionContentTierDefinition>())
            {
                CheckRarityValues(tier?.RarityWeightMultipliers, "Content tier '" + tier?.ContentTierId + "'", report);
            }

            foreach (ExtractionLootProfileDefinition profile in config.LootProfiles ?? new List<ExtractionLootProfileDefinition>())
            {
                // CollectIds has already reported null entries, so each loop below skips them.
                if (profile == null)
                {
                    continue;
                }

                string context = "Loot profile '" + profile.LootProfileId + "'";
                // Unlike maps, a profile must name a content tier; a blank id is reported as
                // missing.
                Require(tiers, profile.ContentTierId, context + " content tier", report);
                foreach (string regionId in profile.RegionIds ?? new List<string>())
                {
                    Require(regions, regionId, context + " region", report);
                }

                ExtractionRarityIntValues minimum = profile.MinimumGeneratedDropsByRarity;
                // The nested Math.Min finds the smallest of the six rarity counts, so a single
                // negative count is enough for an error.
                if (minimum != null && Math.Min(Math.Min(Math.Min(minimum.Common, minimum.Uncommon), Math.Min(minimum.Rare, minimum.Epic)), Math.Min(minimum.Legendary, minimum.Mythic)) < 0)
                {
                    report.AddError(context + " has a negative minimum drop count.");
                }

                // Pity may only raise weights: the per-miss increment must be zero or more, and
                // the cap must be at least 1. A cap of 0.5, for example, would shrink weights and
                // is rejected.
                if (profile.Pity != null && (profile.Pity.WeightMultiplierIncrementPerMiss < 0f || profile.Pity.MaximumWeightMultiplier < 1f))
                {
                    report.AddError(context + " pity must not lower weights.");
                }

                CheckRarityValues(profile.RevealTimes?.BaseRevealSeconds, context + " reveal time", report);
            }

            foreach (ExtractionLootRegionDefinition region in config.LootRegions ?? new List<ExtractionLootRegionDefinition>())
            {
                if (region == null)
                {
                    continue;
                }

                string context = "Loot region '" + region.RegionId + "'";
                CheckRarityValues(region.RarityWeightMultipliers, context, report);
                foreach (string containerId in region.AllowedContainerTypeIds ?? new List<string>())
                {
                    Require(containers, containerId, context + " container type", report);
                }

                foreach (string spawnId in region.ContainerSpawnIds ?? new List<string>())
                {
                    Require(spawns, spawnId, context + " container spawn", report);
                }

                // This is only a warning: a region with no spawn ids still validates.
                if (region.ContainerSpawnIds == null || region.ContainerSpawnIds.Count == 0)
                {
                    report.AddWarning(context + " has no container spawns.");
                }
            }

            foreach (ExtractionContainerDefinition container in config.ContainerDefinitions ?? new List<ExtractionContainerDefinition>())
            {
                if (container == null)
                {
                    continue;
                }

                string context = "Container '" + container.ContainerTypeId + "'";
                // Counts must satisfy 0 <= minimum <= maximum <= capacity, with capacity positive.
                // For example, capacity 4, minimum 1 and maximum 5 fails because 5 exceeds 4. Any
                // such failure gives one combined error.
                if (container.Capacity <= 0 || container.MinimumContentCount < 0 ||
                    container.MinimumContentCount > container.MaximumContentCount ||
                    container.MaximumContentCount > container.Capacity || container.SearchTimeMultiplier < 0f)
                {
                    report.AddError(context + " has an invalid capacity, content count or search time.");
                }

                foreach (string tableId in container.LootTableIds ?? new List<string>())
                {
                    Require(tables, tableId, context + " loot table", report);
                }

                // This is a warning, not an error: a container with no tables still validates.
                if (container.LootTableIds == null || container.LootTableIds.Count == 0)
                {
                    report.AddWarning(context + " has no loot tables.");
                }
            }

            foreach (ExtractionContainerSpawnDefinition spawn in config.ContainerSpawns ?? new List<ExtractionContainerSpawnDefinition>())
            {
                if (spawn == null)
                {
                    continue;
                }

                string context = "Container spawn '" + spawn.SpawnId + "'";
                Require(regions, spawn.RegionId, context + " region", report);
                // Chance is treated as a probability with inclusive bounds, so 0 and 1 both pass.
                if (spawn.Chance < 0f || spawn.Chance > 1f)
                {
                    report.AddError(context + " chance must lie in 0..1.");
                }

                int totalWeight = 0;
                foreach (ExtractionWeightedContainerCandidate candidate in spawn.Candidates ?? new List<ExtractionWeightedContainerCandidate>())
                {
                    // A null or negatively weighted candidate is reported and left out of the
                    // total, and its container id is not checked.
                    if (candidate == null || candidate.Weight < 0)
                    {
                        report.AddError(context + " has a null or negatively weighted candidate.");
                        continue;
                    }

                    Require(containers, candidate.ContainerTypeId, context + " candidate", report);
                    totalWeight += candidate.Weight;
                }

                // A zero total covers an empty or null candidate list as well as all-zero weights.
                // Weights 0 and 0 fail; weights 0 and 3 pass.
                if (totalWeight == 0)
                {
                    report.AddError(context + " has no weighted candidate.");
                }
            }

            foreach (ExtractionMapDefinition map in config.Maps ?? new List<ExtractionMapDefinition>())
            {
                if (map == null)
                {
                    continue;
                }

                string context = "Map '" + map.MapId + "'";
                // A map's tier and profile are optional; each is checked only when named.
                if (!string.IsNullOrEmpty(map.ContentTierId))
                {
                    Require(tiers, map.ContentTierId, context + " content tier", report);
                }

                if (!string.IsNullOrEmpty(map.LootProfileId))
                {
                    Require(profiles, map.LootProfileId, context + " loot profile", report);
                }
            }

            return report;
        }

        /// <summary>
        /// Gathers the ids of a list. checkEntries also reports null, blank and repeated entries;
        /// lists that the main validator already checks pass false.
        /// </summary>
        private static HashSet<string> CollectIds<T>(List<T> items, Func<T, string> id, string label, ExtractionLootContentValidationReport report, bool checkEntries) where T : class
        {
            // Ordinal comparison makes ids case-sensitive, so "Crate" and "crate" are distinct.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (T item in items ?? new List<T>())
            {
                string value = item == null ? null : id(item);
                // added is false for a null item, a blank id or a repeat. All three share the one
                // error message, and none of them enters the set.
                bool added = !string.IsNullOrWhiteSpace(value) && ids.Add(value);
                if (checkEntries && !added)
                {
                    report.AddError($"The {label} '{value}' is null, blank or duplicated.");
                }
            }

            return ids;
        }

        private static void Require(HashSet<string> ids, string id, string context, ExtractionLootContentValidationReport report)
        {
            // A blank reference counts as missing and is reported with the given context.
            if (string.IsNullOrWhiteSpace(id) || !ids.Contains(id))
            {
                report.AddError($"{context} '{id}' does not exist.");
            }
        }

        private static void CheckRarityValues(ExtractionRarityFloatValues values, string context, ExtractionLootContentValidationReport report)
        {
            if (values == null)
            {
                return;
            }

            // The six rarities are checked in order and the scan stops at the first bad value, so
            // each object gets at most one rarity error.
            foreach (float value in new[] { values.Common, values.Uncommon, values.Rare, values.Epic, values.Legendary, values.Mythic })
            {
                if (value < 0f || float.IsNaN(value) || float.IsInfinity(value))
                {
                    report.AddError(context + " has a negative or non-finite rarity value.");
                    return;
                }
            }
        }
    }
}
