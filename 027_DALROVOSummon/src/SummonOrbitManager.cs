using System;
using System.Collections.Generic;
using DALROVO.CoreSystem;

namespace DALROVO.Summon
{
    /// <summary>
    /// Orchestrates floating summon orbit positions per player and lane.
    /// Spreads the summons of each lane evenly around the owner in a full circle.
    /// </summary>
    public class SummonOrbitManager
    {
        private static SummonOrbitManager _instance;
        public static SummonOrbitManager Instance => _instance ??= new SummonOrbitManager();

        // Track floating summons per player and lane (key = (ownerInstanceId, laneId))
        private readonly Dictionary<(int ownerId, int laneId), List<SummonComponent>> _floatingSummonsByLane = new();
        
        // Cache for stable lookups when summon is disabled
        private readonly Dictionary<SummonComponent, (int ownerId, int laneId)> _cachedKeys = new();

        /// <summary>
        /// Register a floating summon. Called when summon spawns or lane changes.
        /// </summary>
        public void Register(SummonComponent summon)
        {
            if (summon == null || !summon.IsFloating || !summon.HasOwner)
                return;

            var key = (summon.OwnerCore!.GetInstanceID(), summon.OrbitLaneId);
            _cachedKeys[summon] = key;

            if (!_floatingSummonsByLane.TryGetValue(key, out var list))
            {
                list = new List<SummonComponent>();
                _floatingSummonsByLane[key] = list;
            }

            // Registering the same summon again only refreshes its cached key, and existing angles
            // are left unchanged.
            if (!list.Contains(summon))
            {
                list.Add(summon);
                ReassignOrbits(key);
            }
        }

        /// <summary>
        /// Unregister a floating summon. Called when summon returns to ground, dies, or lane changes.
        /// </summary>
        public void Unregister(SummonComponent summon)
        {
            if (summon == null)
                return;

            // Use the live key while the owner exists, otherwise fall back to the cached key
            (int ownerId, int laneId) key;
            // The cached key is used only once the owner is gone, so the summon can still be found
            // in its last lane.
            if (summon.HasOwner)
            {
                key = (summon.OwnerCore!.GetInstanceID(), summon.OrbitLaneId);
            }
            else if (!_cachedKeys.TryGetValue(summon, out key))
            {
                // No owner and no cached key, nothing to unregister
                return;
            }

            // The cache entry is dropped even when the lane list no longer holds the summon.
            _cachedKeys.Remove(summon);

            if (_floatingSummonsByLane.TryGetValue(key, out var list))
            {
                if (list.Remove(summon))
                {
                    ReassignOrbits(key);
                }

                // Empty lanes are removed so that counts and lookups never see a lane with no
                // summons.
                if (list.Count == 0)
                {
                    _floatingSummonsByLane.Remove(key);
                }
            }
        }

        /// <summary>
        /// Reassign orbit angles for all floating summons of a player and lane.
        /// </summary>
        private void ReassignOrbits((int ownerId, int laneId) key)
        {
            if (!_floatingSummonsByLane.TryGetValue(key, out var list))
                return;

            int count = list.Count;
            if (count == 0)
                return;

            // Angles are in degrees, in the range [0, 360). For example, 4 summons give a 90 step,
            // so the angles are 0, 90, 180 and 270.
            float angleStep = 360f / count;

            for (int i = 0; i < count; i++)
            {
                // The index follows registration order. Removing a summon shifts every later one
                // down by one and respaces the whole lane.
                list[i].OrbitIndex = i;
                list[i].OrbitAngle = angleStep * i;
            }
        }

        /// <summary>
        /// Get the number of floating summons the player has across all lanes.
        /// </summary>
        public int GetFloatingCount(Core owner)
        {
            if (owner == null)
                return 0;

            int ownerId = owner.GetInstanceID();
            int count = 0;
            foreach (var (key, list) in _floatingSummonsByLane)
            {
                if (key.ownerId == ownerId)
                    count += list.Count;
            }
            return count;
        }

        /// <summary>
        /// Get the number of floating summons the player has in a specific lane.
        /// </summary>
        public int GetFloatingCount(Core owner, int laneId)
        {
            if (owner == null)
                return 0;

            var key = (owner.GetInstanceID(), laneId);
            if (_floatingSummonsByLane.TryGetValue(key, out var list))
                return list.Count;
            return 0;
        }

        /// <summary>
        /// Get all floating summons belonging to a player (across all lanes).
        /// </summary>
        public IReadOnlyList<SummonComponent> GetFloatingSummons(Core owner)
        {
            if (owner == null)
                return Array.Empty<SummonComponent>();

            int ownerId = owner.GetInstanceID();
            var result = new List<SummonComponent>();
            foreach (var (key, list) in _floatingSummonsByLane)
            {
                if (key.ownerId == ownerId)
                    result.AddRange(list);
            }
            // The all-lanes result is a new list. An owner with no summons gets the shared empty
            // array instead.
            return result.Count > 0 ? result : Array.Empty<SummonComponent>();
        }

        /// <summary>
        /// Get all floating summons belonging to a player in a specific lane.
        /// </summary>
        public IReadOnlyList<SummonComponent> GetFloatingSummons(Core owner, int laneId)
        {
            if (owner == null)
                return Array.Empty<SummonComponent>();

            var key = (owner.GetInstanceID(), laneId);
            // This returns the tracked list itself, not a copy. It reflects later registrations,
            // so it must not be enumerated across calls that change this lane.
            return _floatingSummonsByLane.TryGetValue(key, out var list) ? list : Array.Empty<SummonComponent>();
        }

        /// <summary>
        /// Clean up any destroyed summons from tracking.
        /// </summary>
        public void Cleanup()
        {
            // Remove from cache if destroyed or disabled
            var toRemoveFromCache = new List<SummonComponent>();
            foreach (var kvp in _cachedKeys)
            {
                if (kvp.Key == null || !kvp.Key.isActiveAndEnabled)
                    toRemoveFromCache.Add(kvp.Key);
            }
            // Entries are collected first and removed here, since removing during the enumeration
            // above would throw.
            foreach (var summon in toRemoveFromCache)
                _cachedKeys.Remove(summon);

            // Remove from lane lists
            var keysToRemove = new List<(int, int)>();
            foreach (var (key, list) in _floatingSummonsByLane)
            {
                // Unity's overloaded == treats destroyed components as null, so this drops both
                // destroyed and disabled summons. Dictionary entries are only read during this
                // loop, so shrinking the lists here is allowed.
                list.RemoveAll(s => s == null || !s.isActiveAndEnabled);
                if (list.Count == 0)
                    keysToRemove.Add(key);
                else
                    ReassignOrbits(key);
            }
            // Empty lanes are removed after the loop because removing keys from a dictionary while
            // enumerating it throws.
            foreach (var key in keysToRemove)
                _floatingSummonsByLane.Remove(key);
        }
    }
}
