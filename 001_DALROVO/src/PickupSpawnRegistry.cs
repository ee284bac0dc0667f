/*
 * Keeps an in-memory log of pooled item pickups from spawn until return or interaction, and by
 * default records only in the editor or in debug builds. RecordSpawn appends an entry and maps the
 * live GameObject to that entry's spawn id. RecordReturn and RecordInteraction look the id up,
 * update the entry in place and drop the mapping, which closes the entry for that object.
 * WithSource pushes a scoped fallback source that RecordSpawn uses when the caller passes none.
 * GetSnapshot filters the log and groups it into counts per prefab and source, while Clear and the
 * subsystem-registration hook wipe all shared static state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO
{
    public static class PickupSpawnRegistry
    {
        /// <summary>
        /// Every recorded spawn, in order of id. Entries stay after their object is returned or
        /// used and are removed only by Clear, so the log grows for the whole session.
        /// </summary>
        private static readonly List<MutableEntry> entries = new List<MutableEntry>();
        /// <summary>
        /// Maps each tracked live object to the id of its open entry. Recording the same object
        /// again before it is returned points the key at the new id, and the earlier entry keeps
        /// its Active status.
        /// </summary>
        private static readonly Dictionary<GameObject, long> activeSpawnIds = new Dictionary<GameObject, long>();
        /// <summary>
        /// Sources pushed by open WithSource scopes. The top one is the fallback for spawns that
        /// name no source.
        /// </summary>
        private static readonly Stack<PickupSpawnSource> sourceStack = new Stack<PickupSpawnSource>();
        /// <summary>
        /// Last id handed out. It is pre-incremented, so ids start at 1 after a reset and a return
        /// value of 0 can mean "not recorded".
        /// </summary>
        private static long nextSpawnId;

        /// <summary>
        /// Checked by the record methods. Turning it off stops new recording but leaves existing
        /// entries readable.
        /// </summary>
        public static bool Enabled { get; set; } = ShouldEnableByDefault();

        /// <summary>
        /// Runs at Unity's subsystem-registration step before the first scene loads, so statics
        /// left from a previous play session do not carry into the next one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetForSubsystemRegistration()
        {
            Enabled = ShouldEnableByDefault();
            Clear(PickupRegistryClearReason.SubsystemRegistration);
        }

        /// <summary>
        /// Dispose the returned scopes in reverse order of creation, because each one pops whatever
        /// is on top of the stack, not necessarily the source it pushed.
        /// </summary>
        public static IDisposable WithSource(PickupSpawnSource source)
        {
            return new SourceScope(source);
        }

        private static bool ShouldEnableByDefault()
        {
            return Application.isEditor || UnityEngine.Debug.isDebugBuild;
        }

        /// <summary>
        /// Returns the new spawn id, or 0 when recording is off, the object is null or the pool is
        /// not the item pool. PrefabKey falls back to the spawned object's name when no prefab is
        /// given, and any "(Clone)" suffix is stripped.
        /// </summary>
        public static long RecordSpawn(
            GameObject spawned,
            UnityEngine.Object prefab,
            Vector3 position,
            PoolType poolType,
            PickupSpawnSource source = default)
        {
            if (!Enabled || spawned == null || poolType != PoolType.Item)
                return 0L;

            long spawnId = ++nextSpawnId;
            PickupSpawnSource resolvedSource = ResolveSource(source);

            var entry = new MutableEntry
            {
                SpawnId = spawnId,
                PrefabKey = NormalizeName(prefab != null ? prefab.name : spawned.name),
                ObjectName = NormalizeName(spawned.name),
                PickupType = string.Empty,
                SourceKind = resolvedSource.Kind,
                SourceLabel = resolvedSource.Label,
                RoomName = string.Empty,
                RunLabel = string.Empty,
                SpawnFrame = Time.frameCount,
                SpawnTime = DALROVO.CoreSystem.GameplayClock.Realtime.Now,
                SpawnPosition = position,
                LastKnownPosition = spawned.transform.position,
                Status = PickupSpawnStatus.Active,
                DespawnReason = PickupDespawnReason.Unknown,
                InteractedBy = string.Empty,
                InteractionFrame = -1,
            };

            entries.Add(entry);
            activeSpawnIds[spawned] = spawnId;
            return spawnId;
        }

        /// <summary>
        /// Does nothing for objects with no open entry. A second return is therefore ignored, and
        /// returning a pickup after an interaction keeps its Interacted status.
        /// </summary>
        public static void RecordReturn(GameObject spawned, PickupDespawnReason reason = PickupDespawnReason.ReturnedToPool)
        {
            if (!Enabled || spawned == null || !activeSpawnIds.TryGetValue(spawned, out long spawnId))
                return;

            MutableEntry entry = FindMutable(spawnId);
            if (entry != null)
            {
                entry.LastKnownPosition = spawned.transform.position;
                entry.Status = PickupSpawnStatus.Returned;
                entry.DespawnReason = reason;
            }

            activeSpawnIds.Remove(spawned);
        }

        /// <summary>
        /// Failed interactions are ignored. A blank pickupType keeps the type recorded earlier,
        /// which is empty from spawn. Removing the mapping closes the entry, so a later
        /// RecordReturn on the same object leaves Status as Interacted.
        /// </summary>
        public static void RecordInteraction(GameObject pickupObject, string pickupType, Core actorCore, bool success)
        {
            if (!Enabled || !success || pickupObject == null
                || !activeSpawnIds.TryGetValue(pickupObject, out long spawnId))
            {
                return;
            }

            MutableEntry entry = FindMutable(spawnId);
            if (entry == null)
                return;

            entry.LastKnownPosition = pickupObject.transform.position;
            entry.PickupType = string.IsNullOrWhiteSpace(pickupType) ? entry.PickupType : pickupType;
            entry.Status = PickupSpawnStatus.Interacted;
            entry.DespawnReason = PickupDespawnReason.Interaction;
            entry.InteractedBy = ResolveActorName(actorCore);
            entry.InteractionFrame = Time.frameCount;
            activeSpawnIds.Remove(pickupObject);
        }

        /// <summary>
        /// The default filter includes every entry. Stats group entries by prefab key, source kind
        /// and source label, then count the total and each status. For example, three "Coin" spawns
        /// from one source, two still active and one picked up, give a group of 3 with 2 active, 0
        /// returned and 1 interacted. Groups are sorted by total in descending order, with ties
        /// broken by prefab key in ordinal order.
        /// </summary>
        public static PickupSpawnSnapshot GetSnapshot(PickupSpawnFilter filter = default)
        {
            PickupSpawnEntry[] filteredEntries = entries
                .Where(entry => Matches(entry, filter))
                .Select(entry => entry.ToEntry())
                .ToArray();

            PickupSpawnStatEntry[] stats = filteredEntries
                .GroupBy(entry => new { entry.PrefabKey, entry.SourceKind, entry.SourceLabel })
                .Select(group => new PickupSpawnStatEntry(
                    group.Key.PrefabKey,
                    group.Key.SourceKind,
                    group.Key.SourceLabel,
                    group.Count(),
                    group.Count(entry => entry.Status == PickupSpawnStatus.Active),
                    group.Count(entry => entry.Status == PickupSpawnStatus.Returned),
                    group.Count(entry => entry.Status == PickupSpawnStatus.Interacted)))
                .OrderByDescending(entry => entry.SpawnCount)
                .ThenBy(entry => entry.PrefabKey, StringComparer.Ordinal)
                .ToArray();

            return new PickupSpawnSnapshot(filteredEntries, stats);
        }

        /// <summary>
        /// Unlike the record methods, this ignores Enabled, so it still answers while recording is
        /// off as long as the entry is still Active.
        /// </summary>
        public static bool TryGetActiveEntry(GameObject spawned, out PickupSpawnEntry entry)
        {
            entry = default;
            if (spawned == null || !activeSpawnIds.TryGetValue(spawned, out long spawnId))
                return false;

            MutableEntry mutableEntry = FindMutable(spawnId);
            if (mutableEntry == null || mutableEntry.Status != PickupSpawnStatus.Active)
                return false;

            entry = mutableEntry.ToEntry();
            return true;
        }

        /// <summary>
        /// Also drops any open source scopes. Their later Dispose calls find an empty stack and do
        /// nothing.
        /// </summary>
        public static void Clear(PickupRegistryClearReason reason = PickupRegistryClearReason.Manual)
        {
            entries.Clear();
            activeSpawnIds.Clear();
            sourceStack.Clear();
            nextSpawnId = 0L;
        }

        /// <summary>
        /// An explicit source with Unknown kind and no label counts as "none given", so the
        /// innermost scope wins. Otherwise a valid explicit source is used; failing that, the
        /// innermost scope; and with no scopes, PoolItem.
        /// </summary>
        private static PickupSpawnSource ResolveSource(PickupSpawnSource explicitSource)
        {
            if (explicitSource.Kind == PickupSpawnSourceKind.Unknown
                && string.IsNullOrEmpty(explicitSource.Label)
                && sourceStack.Count > 0)
            {
                return sourceStack.Peek();
            }

            if (explicitSource.IsValid)
                return explicitSource;

            return sourceStack.Count > 0
                ? sourceStack.Peek()
                : PickupSpawnSource.PoolItem;
        }

        /// <summary>
        /// Scans from the newest entry back. The cost grows with the log length until Clear is
        /// called.
        /// </summary>
        private static MutableEntry FindMutable(long spawnId)
        {
            for (int i = entries.Count - 1; i >= 0; i--)
            {
                if (entries[i].SpawnId == spawnId)
                    return entries[i];
            }

            return null;
        }

        /// <summary>
        /// ActiveOnly is applied before the text test, and blank text matches everything. The text
        /// test is a case-insensitive substring check on prefab key, object name, pickup type,
        /// source label and the source kind's enum name, so "coin" matches prefab "GoldCoin".
        /// </summary>
        private static bool Matches(MutableEntry entry, PickupSpawnFilter filter)
        {
            if (filter.ActiveOnly && entry.Status != PickupSpawnStatus.Active)
                return false;

            if (string.IsNullOrWhiteSpace(filter.Text))
                return true;

            string query = filter.Text;
            return Contains(entry.PrefabKey, query)
                || Contains(entry.ObjectName, query)
                || Contains(entry.PickupType, query)
                || Contains(entry.SourceLabel, query)
                || Contains(entry.SourceKind.ToString(), query);
        }

        /// <summary>
        /// Null or empty values never match.
        /// </summary>
        private static bool Contains(string value, string text)
        {
            return !string.IsNullOrEmpty(value)
                && value.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Strips a trailing "(Clone)" only when written exactly so, e.g. "Coin(Clone)" becomes
        /// "Coin". Null or whitespace-only names become empty.
        /// </summary>
        private static string NormalizeName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return string.Empty;

            const string cloneSuffix = "(Clone)";
            return name.EndsWith(cloneSuffix, StringComparison.Ordinal)
                ? name.Substring(0, name.Length - cloneSuffix.Length)
                : name;
        }

        /// <summary>
        /// Prefers the name of the actor's Root object and falls back to the component's own object
        /// name. A null actor gives an empty string.
        /// </summary>
        private static string ResolveActorName(Core actorCore)
        {
            if (actorCore == null)
                return string.Empty;

            return actorCore.Root != null ? actorCore.Root.name : actorCore.name;
        }

        /// <summary>
        /// Record updated in place by the record methods. ToEntry copies its fields into a
        /// PickupSpawnEntry for snapshots and lookups.
        /// </summary>
        private sealed class MutableEntry
        {
            public long SpawnId;
            public string PrefabKey;
            public string ObjectName;
            public string PickupType;
            public PickupSpawnSourceKind SourceKind;
            public string SourceLabel;
            public string RoomName;
            public string RunLabel;
            public int SpawnFrame;
            public float SpawnTime;
            public Vector3 SpawnPosition;
            public Vector3 LastKnownPosition;
            public PickupSpawnStatus Status;
            public PickupDespawnReason DespawnReason;
            public string InteractedBy;
            public int InteractionFrame;

            public PickupSpawnEntry ToEntry()
            {
                return new PickupSpawnEntry(
                    SpawnId,
                    PrefabKey,
                    ObjectName,
                    PickupType,
                    SourceKind,
                    SourceLabel,
                    RoomName,
                    RunLabel,
                    SpawnFrame,
                    SpawnTime,
                    SpawnPosition,
                    LastKnownPosition,
                    Status,
                    DespawnReason,
                    InteractedBy,
                    InteractionFrame);
            }
        }

        /// <summary>
        /// Pushes on construction and pops at most once, so repeated Dispose calls are harmless.
        /// </summary>
        private sealed class SourceScope : IDisposable
        {
            private bool disposed;

            public SourceScope(PickupSpawnSource source)
            {
                // Invalid sources are pushed as Unknown. Spawns inside this scope then resolve to
                // Unknown rather than to an outer scope's source.
                sourceStack.Push(source.IsValid ? source : PickupSpawnSource.Unknown);
            }

            public void Dispose()
            {
                if (disposed)
                    return;

                disposed = true;
                if (sourceStack.Count > 0)
                    sourceStack.Pop();
            }
        }
    }
}
