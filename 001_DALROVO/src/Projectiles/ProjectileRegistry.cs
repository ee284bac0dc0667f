/*
 * Keeps a static list of registered projectiles per owning Core, so callers can pick one by spawn
 * order or distance, count an owner's entries, or recall matching projectiles. Each entry stores
 * the projectile's SpawnGeneration at registration; when the projectile's current generation
 * differs, the entry is stale, Select prunes it and Recall skips it. Select can also scan the
 * Cores of the owner's summons. The static state is cleared at subsystem registration, so each
 * play session starts empty.
 */
using System.Collections.Generic;
using DALROVO.CoreSystem;
using DALROVO.Summon;
using UnityEngine;

namespace DALROVO.Projectiles
{
    public static class ProjectileRegistry
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _entries.Clear();
            _nextSpawnOrder = 0;
        }

        /// <summary>
        /// Owners whose list becomes empty are removed, so a missing key means zero entries.
        /// </summary>
        static readonly Dictionary<Core, List<ProjectileEntry>> _entries = new();
        /// <summary>
        /// One counter across all owners, pre-incremented so the first entry gets 1; this lets
        /// Select compare spawn order across the owner's and summons' lists.
        /// </summary>
        static int _nextSpawnOrder;

        public static void Register(Projectile projectile)
        {
            // Lookups use the projectile's current Core, so Unregister only finds the entry if
            // Core has not changed since Register.
            if (projectile == null || projectile.Core == null) return;
            var core = projectile.Core;
            if (!_entries.TryGetValue(core, out var list))
            {
                list = new List<ProjectileEntry>(8);
                _entries[core] = list;
            }

            // Nothing checks for an existing entry, so registering the same projectile twice adds
            // two entries.
            list.Add(new ProjectileEntry
            {
                Projectile = projectile,
                SpawnGeneration = projectile.SpawnGeneration,
                SpawnOrder = ++_nextSpawnOrder
            });
        }

        public static void Unregister(Projectile projectile)
        {
            if (projectile == null || projectile.Core == null) return;
            var core = projectile.Core;
            if (!_entries.TryGetValue(core, out var list)) return;
            // Removes only the most recently added matching entry.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (list[i].Projectile == projectile)
                {
                    list.RemoveAt(i);
                    break;
                }
            }

            if (list.Count == 0)
                _entries.Remove(core);
        }

        public static Projectile Select(
            Core owner,
            ProjectileSelectionStrategy strategy,
            ProjectileOwnerScope scope = ProjectileOwnerScope.Self,
            Vector3 referencePosition = default,
            ProjectileDataSO[] filterData = null)
        {
            if (owner == null) return null;
            Projectile best = null;
            // Minimizing strategies start at float.MaxValue and maximizing ones at float.MinValue,
            // so the first candidate always beats the start value. An unknown strategy leaves best
            // null.
            float bestValue = strategy == ProjectileSelectionStrategy.Nearest
                              || strategy == ProjectileSelectionStrategy.Oldest
                              ? float.MaxValue
                              : float.MinValue;

            // Summons are scanned before the owner; because ties never replace best, on equal
            // values an earlier-scanned projectile is kept.
            if (scope == ProjectileOwnerScope.AllAllied && SummonRuntime.IsReady)
            {
                var summons = SummonRuntime.GetSummons(owner);
                foreach (var summon in summons)
                {
                    if (summon == null || summon.Core == null) continue;
                    EvaluateEntries(summon.Core, strategy, referencePosition, filterData, ref best, ref bestValue);
                }
            }

            EvaluateEntries(owner, strategy, referencePosition, filterData, ref best, ref bestValue);
            return best;
        }

        public static int GetActiveCount(Core owner)
        {
            if (owner == null) return 0;
            if (!_entries.TryGetValue(owner, out var list)) return 0;
            // Counts stale entries too, until a Select on this owner prunes them.
            return list.Count;
        }

        public static int Recall(Core owner, string group, ProjectileDataSO[] filterData = null)
        {
            if (!owner || !_entries.TryGetValue(owner, out var list)) return 0;

            // Iterating a copy keeps the loop valid if recalling removes entries from the list.
            var snapshot = list.ToArray();
            int recalled = 0;
            foreach (var entry in snapshot)
            {
                var projectile = entry.Projectile;
                if (!projectile || projectile.isDisable) continue;
                if (!projectile.gameObject.activeInHierarchy) continue;
                if (projectile.Core != owner) continue;
                // A reused projectile is skipped here but its stale entry is not removed.
                if (projectile.SpawnGeneration != entry.SpawnGeneration) continue;
                if (filterData != null && filterData.Length > 0 && System.Array.IndexOf(filterData, projectile.ProjectileData) < 0)
                    continue;
                var recallable = projectile.GetComponent<IRecallableProjectile>();
                if (recallable == null) continue;
                // A null or empty group recalls projectiles of any group.
                if (!string.IsNullOrEmpty(group) && recallable.RecallGroup != group) continue;
                if (!recallable.TryRecall()) continue;
                recalled++;
            }

            return recalled;
        }

        static void EvaluateEntries(
            Core core,
            ProjectileSelectionStrategy strategy,
            Vector3 referencePosition,
            ProjectileDataSO[] filterData,
            ref Projectile best,
            ref float bestValue)
        {
            if (!_entries.TryGetValue(core, out var list)) return;
            // Walking backwards lets RemoveAt run without skipping entries.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var entry = list[i];
                // Destroyed or regenerated projectiles are pruned as they are met.
                if (entry.Projectile == null || entry.SpawnGeneration != entry.Projectile.SpawnGeneration)
                {
                    list.RemoveAt(i);
                    continue;
                }

                var projectile = entry.Projectile;
                if (!projectile.gameObject.activeInHierarchy) continue;
                if (filterData != null && filterData.Length > 0 && System.Array.IndexOf(filterData, projectile.ProjectileData) < 0) continue;

                float value;
                switch (strategy)
                {
                    case ProjectileSelectionStrategy.Newest:
                        // Example: entries with spawn orders 3, 7 and 5 give 7 for Newest and 3
                        // for Oldest.
                        value = entry.SpawnOrder;
                        if (value <= bestValue) continue;
                        bestValue = value;
                        best = projectile;
                        break;
                    case ProjectileSelectionStrategy.Oldest:
                        value = entry.SpawnOrder;
                        if (value >= bestValue) continue;
                        bestValue = value;
                        best = projectile;
                        break;
                    case ProjectileSelectionStrategy.Nearest:
                        // Squared distance keeps the same ordering as distance without a square
                        // root.
                        value = (projectile.transform.position - referencePosition).sqrMagnitude;
                        if (value >= bestValue) continue;
                        bestValue = value;
                        best = projectile;
                        break;
                    case ProjectileSelectionStrategy.Farthest:
                        value = (projectile.transform.position - referencePosition).sqrMagnitude;
                        if (value <= bestValue) continue;
                        bestValue = value;
                        best = projectile;
                        break;
                }
            }

            if (list.Count == 0)
                _entries.Remove(core);
        }

        /// <summary>
        /// A struct, so entries are stored by value in the lists.
        /// </summary>
        struct ProjectileEntry
        {
            public Projectile Projectile;
            public int SpawnGeneration;
            public int SpawnOrder;
        }
    }
}
