/*
 * Memoizes route-query results keyed by target id plus player and target positions snapped to a
 * grid, so nearby positions share one entry. Set stamps each entry with Unity's frame count.
 * TryGet counts an entry as a hit only while its age is within the caller's limit, and Set evicts
 * the oldest-stamped entry once the count limit is reached. TryGet leaves stale entries in place;
 * they remain until evicted, overwritten or cleared.
 */
using System.Collections.Generic;
using UnityEngine;
using TelnoLio.Pathfinding2D;

namespace DALROVO
{
    public class PlayerAutoPilotRouteScoreCache
    {
        private readonly Dictionary<Key, Entry> entries = new Dictionary<Key, Entry>();

        public bool TryGet(
            int targetInstanceId,
            Vector2 playerPosition,
            Vector2 targetPosition,
            float gridSize,
            int maxAgeFrames,
            out PlatformRouteQueryResult result)
        {
            Key key = Key.Create(targetInstanceId, playerPosition, targetPosition, gridSize);
            // Example: an entry set at frame 100 with maxAgeFrames 20 hits through frame 120 and
            // misses from frame 121.
            if (entries.TryGetValue(key, out Entry entry)
                && Time.frameCount - entry.Frame <= maxAgeFrames)
            {
                result = entry.Result;
                return true;
            }

            result = default;
            return false;
        }

        public void Set(
            int targetInstanceId,
            Vector2 playerPosition,
            Vector2 targetPosition,
            float gridSize,
            PlatformRouteQueryResult result,
            int maxEntries)
        {
            // Eviction runs before the key is looked up, so overwriting an existing key at
            // capacity still removes one entry.
            if (entries.Count >= maxEntries)
            {
                RemoveOldest();
            }

            Key key = Key.Create(targetInstanceId, playerPosition, targetPosition, gridSize);
            entries[key] = new Entry(Time.frameCount, result);
        }

        public void Clear()
        {
            entries.Clear();
        }

        /// <summary>
        /// A linear scan over all entries; among equal frame stamps, the first one enumerated is
        /// removed.
        /// </summary>
        private void RemoveOldest()
        {
            bool found = false;
            Key oldestKey = default;
            int oldestFrame = int.MaxValue;

            foreach (KeyValuePair<Key, Entry> pair in entries)
            {
                if (!found || pair.Value.Frame < oldestFrame)
                {
                    found = true;
                    oldestKey = pair.Key;
                    oldestFrame = pair.Value.Frame;
                }
            }

            if (found)
            {
                entries.Remove(oldestKey);
            }
        }

        private readonly struct Entry
        {
            public readonly int Frame;
            public readonly PlatformRouteQueryResult Result;

            public Entry(int frame, PlatformRouteQueryResult result)
            {
                Frame = frame;
                Result = result;
            }
        }

        private readonly struct Key : System.IEquatable<Key>
        {
            private readonly int targetInstanceId;
            private readonly int playerX;
            private readonly int playerY;
            private readonly int targetX;
            private readonly int targetY;

            private Key(int targetInstanceId, int playerX, int playerY, int targetX, int targetY)
            {
                this.targetInstanceId = targetInstanceId;
                this.playerX = playerX;
                this.playerY = playerY;
                this.targetX = targetX;
                this.targetY = targetY;
            }

            public static Key Create(
                int targetInstanceId,
                Vector2 playerPosition,
                Vector2 targetPosition,
                float gridSize)
            {
                // The 0.1 floor keeps the division finite for zero or negative sizes. With grid 1,
                // x 3.4 and 3.6 map to cells 3 and 4; with grid 0, x 3.44 maps to cell 34.
                float safeGridSize = Mathf.Max(0.1f, gridSize);
                return new Key(
                    targetInstanceId,
                    Mathf.RoundToInt(playerPosition.x / safeGridSize),
                    Mathf.RoundToInt(playerPosition.y / safeGridSize),
                    Mathf.RoundToInt(targetPosition.x / safeGridSize),
                    Mathf.RoundToInt(targetPosition.y / safeGridSize));
            }

            public bool Equals(Key other)
            {
                return targetInstanceId == other.targetInstanceId
                    && playerX == other.playerX
                    && playerY == other.playerY
                    && targetX == other.targetX
                    && targetY == other.targetY;
            }

            public override bool Equals(object obj)
            {
                return obj is Key key && Equals(key);
            }

            public override int GetHashCode()
            {
                // Unchecked lets the multiply-and-xor mix wrap on overflow instead of throwing.
                unchecked
                {
                    int hash = targetInstanceId;
                    hash = (hash * 397) ^ playerX;
                    hash = (hash * 397) ^ playerY;
                    hash = (hash * 397) ^ targetX;
                    hash = (hash * 397) ^ targetY;
                    return hash;
                }
            }
        }
    }
}
