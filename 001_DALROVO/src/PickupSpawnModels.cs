/*
 * Defines the immutable value types that describe, filter and summarize pickup spawns: a spawn
 * source, one record per spawned pickup, per-prefab counts, and a snapshot bundling both lists.
 * Constructors replace null strings with empty ones, and the source and filter also empty
 * whitespace-only text, so consumers can read the strings without null checks. The snapshot
 * derives its totals from the entry list once, when it is built.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DALROVO
{
    /// <summary>来源标识 / Generic spawn-source descriptor.</summary>
    public readonly struct PickupSpawnSource
    {
        public PickupSpawnSource(PickupSpawnSourceKind kind, string label)
        {
            Kind = kind;
            // Whitespace-only labels become empty, so IsValid treats them as absent.
            Label = string.IsNullOrWhiteSpace(label) ? string.Empty : label;
        }

        public PickupSpawnSourceKind Kind { get; }

        public string Label { get; }

        /// <summary>
        /// False only for an Unknown kind with no label; any other kind is valid even without a
        /// label.
        /// </summary>
        public bool IsValid => Kind != PickupSpawnSourceKind.Unknown || !string.IsNullOrEmpty(Label);

        /// <summary>
        /// Expression-bodied, so each access constructs a new value.
        /// </summary>
        public static PickupSpawnSource Unknown => new PickupSpawnSource(
            PickupSpawnSourceKind.Unknown,
            string.Empty);

        public static PickupSpawnSource PoolItem => new PickupSpawnSource(
            PickupSpawnSourceKind.PoolItem,
            string.Empty);

        /// <summary>
        /// Same result as calling the constructor directly.
        /// </summary>
        public static PickupSpawnSource Named(PickupSpawnSourceKind kind, string label)
        {
            return new PickupSpawnSource(kind, label);
        }
    }

    /// <summary>筛选 / Pickup log filter.</summary>
    public readonly struct PickupSpawnFilter
    {
        public PickupSpawnFilter(string text, bool activeOnly = false)
        {
            // Whitespace-only search text is stored as empty.
            Text = string.IsNullOrWhiteSpace(text) ? string.Empty : text;
            ActiveOnly = activeOnly;
        }

        public string Text { get; }

        public bool ActiveOnly { get; }
    }

    /// <summary>记录 / One pickup spawn record.</summary>
    public readonly struct PickupSpawnEntry
    {
        /// <summary>
        /// Stores each argument as given, except that null strings become empty; positions, frames,
        /// time and status are not checked. A default(PickupSpawnEntry) skips this constructor and
        /// keeps null strings.
        /// </summary>
        public PickupSpawnEntry(
            long spawnId,
            string prefabKey,
            string objectName,
            string pickupType,
            PickupSpawnSourceKind sourceKind,
            string sourceLabel,
            string roomName,
            string runLabel,
            int spawnFrame,
            float spawnTime,
            Vector3 spawnPosition,
            Vector3 lastKnownPosition,
            PickupSpawnStatus status,
            PickupDespawnReason despawnReason,
            string interactedBy,
            int interactionFrame)
        {
            SpawnId = spawnId;
            PrefabKey = prefabKey ?? string.Empty;
            ObjectName = objectName ?? string.Empty;
            PickupType = pickupType ?? string.Empty;
            SourceKind = sourceKind;
            SourceLabel = sourceLabel ?? string.Empty;
            RoomName = roomName ?? string.Empty;
            RunLabel = runLabel ?? string.Empty;
            SpawnFrame = spawnFrame;
            SpawnTime = spawnTime;
            SpawnPosition = spawnPosition;
            LastKnownPosition = lastKnownPosition;
            Status = status;
            DespawnReason = despawnReason;
            InteractedBy = interactedBy ?? string.Empty;
            InteractionFrame = interactionFrame;
        }

        public long SpawnId { get; }

        public string PrefabKey { get; }

        public string ObjectName { get; }

        public string PickupType { get; }

        public PickupSpawnSourceKind SourceKind { get; }

        public string SourceLabel { get; }

        public string RoomName { get; }

        public string RunLabel { get; }

        public int SpawnFrame { get; }

        public float SpawnTime { get; }

        public Vector3 SpawnPosition { get; }

        public Vector3 LastKnownPosition { get; }

        public PickupSpawnStatus Status { get; }

        public PickupDespawnReason DespawnReason { get; }

        public string InteractedBy { get; }

        public int InteractionFrame { get; }
    }

    /// <summary>统计 / Aggregated statistics for one pickup prefab.</summary>
    public readonly struct PickupSpawnStatEntry
    {
        /// <summary>
        /// Counts are stored as passed; the constructor does not check them against each other or
        /// against any entry list.
        /// </summary>
        public PickupSpawnStatEntry(
            string prefabKey,
            PickupSpawnSourceKind sourceKind,
            string sourceLabel,
            int spawnCount,
            int activeCount,
            int returnedCount,
            int interactedCount)
        {
            PrefabKey = prefabKey ?? string.Empty;
            SourceKind = sourceKind;
            SourceLabel = sourceLabel ?? string.Empty;
            SpawnCount = spawnCount;
            ActiveCount = activeCount;
            ReturnedCount = returnedCount;
            InteractedCount = interactedCount;
        }

        public string PrefabKey { get; }

        public PickupSpawnSourceKind SourceKind { get; }

        public string SourceLabel { get; }

        public int SpawnCount { get; }

        public int ActiveCount { get; }

        public int ReturnedCount { get; }

        public int InteractedCount { get; }
    }

    /// <summary>快照 / Immutable pickup log snapshot.</summary>
    public sealed class PickupSpawnSnapshot
    {
        /// <summary>
        /// Null lists become empty arrays. The lists are stored without copying, so the totals
        /// below describe the entries as they were at construction.
        /// </summary>
        public PickupSpawnSnapshot(
            IReadOnlyList<PickupSpawnEntry> entries,
            IReadOnlyList<PickupSpawnStatEntry> stats)
        {
            Entries = entries ?? System.Array.Empty<PickupSpawnEntry>();
            Stats = stats ?? System.Array.Empty<PickupSpawnStatEntry>();
            // Entries whose status is not Active, Returned or Interacted count toward TotalSpawned
            // only, so the three status counts can sum to less than it; Stats feeds no total.
            TotalSpawned = Entries.Count;
            ActiveCount = Entries.Count(entry => entry.Status == PickupSpawnStatus.Active);
            ReturnedCount = Entries.Count(entry => entry.Status == PickupSpawnStatus.Returned);
            InteractedCount = Entries.Count(entry => entry.Status == PickupSpawnStatus.Interacted);
        }

        public IReadOnlyList<PickupSpawnEntry> Entries { get; }

        public IReadOnlyList<PickupSpawnStatEntry> Stats { get; }

        public int TotalSpawned { get; }

        public int ActiveCount { get; }

        public int ReturnedCount { get; }

        public int InteractedCount { get; }
    }
}
