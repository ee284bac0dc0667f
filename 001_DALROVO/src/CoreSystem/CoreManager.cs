/*
 * Keeps two static registries of live cores: a flat set of active cores, and an index from spawn
 * point to entity type to core set that supports per-spawn-point and global counts.
 * AddActiveEntity files a core under its current spawn point and type. RemoveActiveEntity looks it
 * up by the spawn point and type recorded on the core, so removal still finds the entry after
 * those fields change. Empty containers are pruned on removal, and destroyed spawn points are
 * dropped during global counts.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO.CoreSystem
{
    public static class CoreManager
    {
        public static HashSet<Core> ActiveCores { get; } = new();


        // outer: spawn point; mid: entity type; inner: cores — enables fast per-type counting
        public static Dictionary<Transform, Dictionary<EntityType, HashSet<Core>>> ActiveEntities { get; private set; } = new();

        public static void AddActiveCore(Core core)
        {
            // Unity's bool conversion filters out null and destroyed cores, so they never enter
            // the set.
            if (core)
                ActiveCores.Add(core);
        }

        public static void RemoveActiveCore(Core core)
        {
            if (core)
                ActiveCores.Remove(core);
        }


        public static int CheckActiveEntities(Transform parent, EntityType type = EntityType.Enemy)
        {
            // Returns 0 when either the spawn point or the type has no entry, for example a spawn
            // point whose last enemy was removed and pruned.
            return ActiveEntities.TryGetValue(parent, out var byType) && byType.TryGetValue(type, out var set) ? set.Count : 0;
        }

        public static int CheckActiveEntities(EntityType type)
        {
            int count = 0;
            List<Transform> staleKeys = null;
            foreach (var kvp in ActiveEntities)
            {
                // Unity's overloaded == makes destroyed Transforms equal null; such keys are
                // removed only after the loop so the dictionary is not modified while it is being
                // enumerated.
                if (kvp.Key == null)
                {
                    (staleKeys ??= new List<Transform>()).Add(kvp.Key);
                    continue;
                }

                if (kvp.Value.TryGetValue(type, out var set))
                    count += set.Count;
            }

            if (staleKeys != null)
            {
                foreach (var k in staleKeys)
                    ActiveEntities.Remove(k);
            }

            return count;
        }



        public static void AddActiveEntity(Core core, bool recordHostileSpawn = true)
        {
            if (!core.SpawnPoint)
                return;

            if (!ActiveEntities.TryGetValue(core.SpawnPoint, out var byType))
            {
                byType = new Dictionary<EntityType, HashSet<Core>>();
                ActiveEntities[core.SpawnPoint] = byType;
            }

            if (!byType.TryGetValue(core.EntityType, out var set))
            {
                set = new HashSet<Core>();
                byType[core.EntityType] = set;
            }

            // 新登记且需要记录时上报 hostile 生成
            if (set.Add(core) & recordHostileSpawn)
            {
                // The condition uses non-short-circuit &, so the core is added even when
                // recordHostileSpawn is false; analytics fire only for a first registration with
                // recording on.
                POBRunAnalyticsTracker.RecordHostileSpawned(core, core.EntityType);
            }
        }

        public static void RemoveActiveEntity(Core core)
        {
            // 使用 AddActiveEntity 时登记的 key（而非"当前" core.SpawnPoint），SpawnPoint 在登记之后可能被改写。
            var registeredSpawnPoint = core.RegisteredSpawnPoint;
            var registeredEntityType = core.RegisteredEntityType;
            if (registeredSpawnPoint == null)
                return;

            if (!ActiveEntities.TryGetValue(registeredSpawnPoint, out var byType) || !byType.TryGetValue(registeredEntityType, out var set))
            {
                Debug.LogWarning($"[CoreManager] RemoveActiveEntity 失败: {core.Root.name}, " +
                                 $"Registered=({registeredSpawnPoint.name}, {registeredEntityType}), " +
                                 $"Current=({core.SpawnPoint?.name}, {core.EntityType})");
                return;
            }

            set.Remove(core);
            // Clearing the registered spawn point makes a second RemoveActiveEntity call return
            // early instead of logging a warning.
            core.RegisteredSpawnPoint = null;
            if (set.Count != 0)
                return;

            // Prunes the empty type set, then the spawn-point entry once it has no types left, so
            // counts never meet empty containers.
            byType.Remove(registeredEntityType);
            if (byType.Count == 0)
                ActiveEntities.Remove(registeredSpawnPoint);
        }
    }
}
