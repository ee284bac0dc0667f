/*
 * Places seeded loot pickups in a room when a raid is active. SpawnRoomLoot reads the active
 * raid's map definition, seed and id from the runtime service. It narrows the map's loot tables
 * first by difficulty and then per spawn point, and picks one table per point from a hash of the
 * raid seed and spawn point id. That same hash seeds the table roll, and the resulting pickup
 * becomes a transient GameObject owned by the room's lifetime object. Every guard returns or skips
 * the point, so missing data yields fewer pickups rather than an error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DALROVO.Extraction
{
    public static class ExtractionRoomLootBridge
    {
        /// <summary>
        /// Returns without spawning anything when the feature is off, no raid map is active, or the
        /// map lists no spawn points or loot tables. Each later failure affects only the one spawn
        /// point being handled.
        /// </summary>
        public static void SpawnRoomLoot(ExtractionRuntimeService service, Transform roomRoot)
        {
            if (!ExtractionFeatureSwitch.Enabled || service == null || roomRoot == null)
            {
                return;
            }

            if (!service.TryGetActiveRaidMap(out ExtractionMapDefinition definition) || definition == null)
            {
                return;
            }

            if (definition.LootSpawnPointIds == null || definition.LootSpawnPointIds.Count == 0)
            {
                return;
            }

            if (definition.LootTableIds == null || definition.LootTableIds.Count == 0)
            {
                return;
            }

            if (!service.TryGetActiveRaidSeed(out int raidSeed))
            {
                return;
            }

            if (!service.TryGetActiveRaidId(out string raidId))
            {
                return;
            }

            // Resolved once per room: the difficulty filter applies to every point, and each point
            // then narrows this list further.
            List<string> lootTableIds = ResolveActiveLootTableIds(service, definition.LootTableIds);
            if (lootTableIds.Count == 0)
            {
                return;
            }

            // Passing false excludes inactive spawn point objects, so disabled points receive no
            // loot.
            ExtractionLootSpawnPointActor[] spawnPoints = roomRoot.GetComponentsInChildren<ExtractionLootSpawnPointActor>(false);
            for (int i = 0; i < spawnPoints.Length; i++)
            {
                ExtractionLootSpawnPointActor spawnPoint = spawnPoints[i];
                // Only spawn points that the map definition lists are used; any others under the
                // room are ignored.
                if (!definition.LootSpawnPointIds.Contains(spawnPoint.SpawnPointId))
                {
                    continue;
                }

                List<string> tableIds = ResolveLootTableIdsForSpawnPoint(
                    service,
                    definition,
                    spawnPoint.SpawnPointId,
                    lootTableIds);
                if (!TrySelectLootTableForSpawnPoint(
                    tableIds,
                    raidSeed,
                    spawnPoint.SpawnPointId,
                    out string tableId,
                    out int pointSeed))
                {
                    continue;
                }

                // The instance id combines spawn point and raid, so point "a" in raid "r1" gives
                // "loot-a-r1", one id per point per raid.
                string instanceId = BuildLootInstanceId(spawnPoint.SpawnPointId, raidId);
                if (!service.TryRollMapLootTable(tableId, instanceId, pointSeed, out ExtractionLootPickup pickup)
                    || pickup == null
                    || !pickup.IsValid)
                {
                    continue;
                }

                SpawnPickupActor(roomRoot, spawnPoint, pickup);
            }
        }

        /// <summary>
        /// When difficulty settings are unavailable or rare loot is allowed, the input list itself
        /// is returned. Otherwise tables known to be rare are dropped, and ids the service cannot
        /// resolve are kept. If every table is rare, the full list comes back, so a map made only
        /// of rare tables still spawns loot.
        /// </summary>
        internal static List<string> ResolveActiveLootTableIds(
            ExtractionRuntimeService service,
            List<string> lootTableIds)
        {
            if (!service.TryGetDifficultySettings(out ExtractionDifficultySettings difficultySettings)
                || !difficultySettings.RareLootDisabled)
            {
                return lootTableIds;
            }

            List<string> filtered = new List<string>();
            foreach (string lootTableId in lootTableIds)
            {
                if (!service.TryGetLootTable(lootTableId, out ExtractionLootTableDefinition lootTable)
                    || lootTable == null
                    || !lootTable.IsRare)
                {
                    filtered.Add(lootTableId);
                }
            }

            return filtered.Count > 0 ? filtered : lootTableIds;
        }

        /// <summary>
        /// Spawn points listed as rare on the map draw only from the rare tables among the active
        /// ones. If rare loot is disabled, ResolveActiveLootTableIds has usually removed those
        /// tables, so such a point falls back to the whole active list.
        /// </summary>
        internal static List<string> ResolveLootTableIdsForSpawnPoint(
            ExtractionRuntimeService service,
            ExtractionMapDefinition map,
            string spawnPointId,
            List<string> activeLootTableIds)
        {
            if (map.RareLootSpawnPointIds == null || !map.RareLootSpawnPointIds.Contains(spawnPointId))
            {
                return activeLootTableIds;
            }

            List<string> rareTableIds = new List<string>();
            foreach (string lootTableId in activeLootTableIds)
            {
                if (service.TryGetLootTable(lootTableId, out ExtractionLootTableDefinition lootTable)
                    && lootTable != null
                    && lootTable.IsRare)
                {
                    rareTableIds.Add(lootTableId);
                }
            }

            return rareTableIds.Count > 0 ? rareTableIds : activeLootTableIds;
        }

        internal static bool TrySelectLootTableForSpawnPoint(
            List<string> lootTableIds,
            int raidSeed,
            string spawnPointId,
            out string tableId,
            out int pointSeed)
        {
            // pointSeed is assigned before the empty-list check, so the out value is always set.
            // SpawnRoomLoot reuses the same value to seed TryRollMapLootTable.
            pointSeed = ExtractionStableHash.ComputeInt32(
                "loot.spawn-point",
                raidSeed.ToString(CultureInfo.InvariantCulture),
                spawnPointId);
            tableId = null;
            if (lootTableIds == null || lootTableIds.Count == 0)
            {
                return false;
            }

            // The index depends only on pointSeed and the list size: with three tables and
            // pointSeed 7, 7 % 3 gives index 1.
            int index = NormalizeIndex(pointSeed, lootTableIds.Count);
            tableId = lootTableIds[index];
            return !string.IsNullOrEmpty(tableId);
        }

        internal static string BuildLootInstanceId(string spawnPointId, string raidId)
        {
            return "loot-" + spawnPointId + "-" + raidId;
        }

        /// <summary>
        /// Nothing spawns if the room has no ExtractionRoomLifetime or it returns no object. Any
        /// exception is logged and swallowed, so one bad spawn point does not stop the loop in
        /// SpawnRoomLoot.
        /// </summary>
        private static void SpawnPickupActor(
            Transform roomRoot,
            ExtractionLootSpawnPointActor spawnPoint,
            ExtractionLootPickup pickup)
        {
            try
            {
                ExtractionRoomLifetime lifetime = ExtractionRoomLifetime.Find(roomRoot);
                GameObject go = lifetime?.CreateTransient("LootPickup_" + spawnPoint.SpawnPointId);
                if (!go)
                {
                    return;
                }

                // The position is set before the actor is added and configured with the pickup,
                // its source kind and the spawn point id.
                go.transform.position = spawnPoint.SpawnTransform.position;
                ExtractionLootPickupActor actor = go.AddComponent<ExtractionLootPickupActor>();
                actor.Configure(pickup, "LootSpawnPoint", spawnPoint.SpawnPointId);
            }
            catch (Exception error)
            {
                Debug.LogException(error);
            }
        }

        /// <summary>
        /// C# % keeps the sign of the dividend, so negative hashes are shifted up: seed -7 with
        /// count 3 gives -1, then 2. Count must be positive, and the caller rejects empty lists
        /// first.
        /// </summary>
        private static int NormalizeIndex(int seed, int count)
        {
            int value = seed % count;
            return value >= 0 ? value : value + count;
        }
    }
}
