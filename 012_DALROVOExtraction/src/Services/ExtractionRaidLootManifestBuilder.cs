/*
 * Build walks the loot profile's regions and each region's spawn ids in order. For every spawn it
 * makes its own Random, seeded from the raid seed and the spawn id. That Random drives, in
 * sequence, the chance roll, the container pick in PickContainer and the contents in Fill, so
 * reordering those draws changes every roll after them. The finished manifest holds one container
 * manifest per spawn that appeared.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Rolls the containers of a raid from the map's loot profile: each region's container spawns
    /// appear always or by chance, take a container type by weight (up to the raid's difficulty)
    /// and are filled from the type's loot tables. Rare tables are skipped when rare loot is off.
    /// Spawns of a bonus group start inactive until a gate unlocks the group. Everything is drawn
    /// from the raid seed, so the same raid always holds the same loot.
    /// </summary>
    internal static class ExtractionRaidLootManifestBuilder
    {
        public static ExtractionRaidLootManifest Build(ExtractionPlayableConfig config, ExtractionMapDefinition map, int seed, int difficultyLevel, bool rareLootDisabled)
        {
            var manifest = new ExtractionRaidLootManifest { LootProfileId = map.LootProfileId };
            // With no config or no matching loot profile, the manifest returns holding only the
            // loot profile id and no containers.
            ExtractionLootProfileDefinition profile = config?.LootProfiles.Find(p => p != null && p.LootProfileId == map.LootProfileId);
            if (profile?.RegionIds == null)
            {
                return manifest;
            }

            foreach (string regionId in profile.RegionIds)
            {
                ExtractionLootRegionDefinition region = config.LootRegions.Find(r => r != null && r.RegionId == regionId);
                foreach (string spawnId in region?.ContainerSpawnIds ?? new List<string>())
                {
                    ExtractionContainerSpawnDefinition spawn = config.ContainerSpawns.Find(s => s != null && s.SpawnId == spawnId);
                    // Seeding per spawn rather than once per raid keeps each spawn's outcome
                    // independent of how many spawns were rolled before it. A spawn marked Always
                    // skips the chance draw, so its later draws start one step earlier than they
                    // would otherwise.
                    var random = new Random(ExtractionStableHash.ComputeInt32("loot.container", seed.ToString(), spawnId));
                    // A spawn id listed in two regions is rolled only for the first region that
                    // reaches it. Later listings are skipped because the manifest already holds
                    // that id.
                    if (spawn == null || manifest.TryGetContainer(spawnId, out _) || (!spawn.Always && random.NextDouble() >= spawn.Chance))
                    {
                        continue;
                    }

                    ExtractionContainerDefinition container = PickContainer(config, region, spawn, difficultyLevel, random);
                    if (container != null)
                    {
                        manifest.Containers.Add(Fill(config, spawn, container, regionId, rareLootDisabled, random));
                    }
                }
            }

            return manifest;
        }

        private static ExtractionContainerDefinition PickContainer(ExtractionPlayableConfig config, ExtractionLootRegionDefinition region, ExtractionContainerSpawnDefinition spawn, int difficultyLevel, Random random)
        {
            var candidates = new List<(ExtractionContainerDefinition Definition, int Weight)>();
            long total = 0;
            foreach (ExtractionWeightedContainerCandidate candidate in spawn.Candidates ?? new List<ExtractionWeightedContainerCandidate>())
            {
                ExtractionContainerDefinition definition = candidate == null ? null : config.ContainerDefinitions.Find(c => c != null && c.ContainerTypeId == candidate.ContainerTypeId);
                // A region with no allowed-type list, or an empty one, accepts every container
                // type the spawn offers.
                if (definition != null && candidate.Weight > 0 && candidate.DifficultyLevel <= difficultyLevel &&
                    (region.AllowedContainerTypeIds == null || region.AllowedContainerTypeIds.Count == 0 || region.AllowedContainerTypeIds.Contains(definition.ContainerTypeId)))
                {
                    candidates.Add((definition, candidate.Weight));
                    total += candidate.Weight;
                }
            }

            // The roll is a point in the total weight, walked down by each weight in turn. For
            // weights 3 and 1 the total is 4, and the roll is 0 to 3. Rolls 0, 1 and 2 end on the
            // first container; roll 3 ends on the second. With no candidates the roll is -1 and
            // the loop has nothing to visit.
            long roll = total > 0 ? (long)(random.NextDouble() * total) : -1;
            foreach ((ExtractionContainerDefinition definition, int weight) in candidates)
            {
                roll -= weight;
                if (roll < 0)
                {
                    return definition;
                }
            }

            // The roll is always below the total, so with candidates the loop has already
            // returned. This line gives null when no candidate qualified.
            return candidates.Count > 0 ? candidates[candidates.Count - 1].Definition : null;
        }

        private static ExtractionRaidContainerManifest Fill(ExtractionPlayableConfig config, ExtractionContainerSpawnDefinition spawn, ExtractionContainerDefinition container, string regionId, bool rareLootDisabled, Random random)
        {
            // Only spawns without a bonus group start active. A multiplier of zero or less falls
            // back to 1.
            var manifest = new ExtractionRaidContainerManifest
            {
                SpawnId = spawn.SpawnId,
                ContainerTypeId = container.ContainerTypeId,
                RegionId = regionId,
                BonusGroupId = spawn.BonusGroupId,
                Active = string.IsNullOrEmpty(spawn.BonusGroupId),
                SearchTimeMultiplier = container.SearchTimeMultiplier > 0f ? container.SearchTimeMultiplier : 1f
            };
            var tables = new List<ExtractionLootTableDefinition>();
            foreach (string tableId in container.LootTableIds ?? new List<string>())
            {
                if (config.TryGetLootTable(tableId, out ExtractionLootTableDefinition table) && !(rareLootDisabled && table.IsRare))
                {
                    tables.Add(table);
                }
            }

            // Worked example: minimum 2, maximum 5, capacity 4. Next(2, 6) gives 2 to 5, and the
            // result is capped at 4. When the maximum is below the minimum it is raised to the
            // minimum, so the count is exactly the minimum. A negative capacity gives 0.
            int minimum = Math.Max(0, container.MinimumContentCount);
            int count = Math.Min(Math.Max(0, container.Capacity), random.Next(minimum, Math.Max(minimum, container.MaximumContentCount) + 1));
            for (int i = 0; i < count && tables.Count > 0; i++)
            {
                // Each entry draws a table uniformly from the filtered list. If every table was
                // filtered out, no entries are made.
                ExtractionLootTableDefinition table = tables[random.Next(tables.Count)];
                string entryId = spawn.SpawnId + "#" + i;
                // A pickup roll can fail, which leaves a gap in the "#i" entry ids. RevealOrder
                // follows the entry count, so it stays contiguous from 0.
                if (ExtractionLootRollService.TryRollPickup(table, config, entryId, random.Next(), out ExtractionLootPickup pickup))
                {
                    manifest.Entries.Add(new ExtractionContainerLootEntry
                    {
                        EntryId = entryId,
                        DefinitionId = pickup.Item.DefinitionId,
                        Quantity = pickup.Item.Quantity,
                        Rarity = pickup.Definition.Rarity,
                        RevealOrder = manifest.Entries.Count,
                        CanEnterSecureContainer = pickup.CanEnterSecureContainer,
                        State = ExtractionContainerLootEntryState.Hidden
                    });
                }
            }

            // A container that rolled no entries starts as already searched.
            manifest.SearchState.Completed = manifest.Entries.Count == 0;
            return manifest;
        }
    }
}
