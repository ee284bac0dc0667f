/*
 * Inspector-authored asset that pairs canonical achievement ids with one platform's ids and
 * answers lookups in both directions. On the first lookup the serialized entries are turned into
 * two dictionaries, which are reused for every later lookup.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO
{
    [CreateAssetMenu(fileName = "Achievement Id Map", menuName = "POB/Achievement/Platform Id Map")]
    public sealed class POBAchievementIdMapSO : ScriptableObject
    {
        [SerializeField] string platformName;
        /// <summary>
        /// Serialized pairs; each pair fills both directions of the cache.
        /// </summary>
        [SerializeField] List<Entry> entries = new List<Entry>();

        Dictionary<string, string> platformByCanonical;
        Dictionary<string, string> canonicalByPlatform;

        public string PlatformName => platformName;
        public IReadOnlyList<Entry> Entries => entries;

        public bool TryGetPlatformId(string canonicalId, out string platformId)
        {
            EnsureCache();
            return platformByCanonical.TryGetValue(canonicalId, out platformId);
        }

        public bool TryGetCanonicalId(string platformId, out string canonicalId)
        {
            EnsureCache();
            return canonicalByPlatform.TryGetValue(platformId, out canonicalId);
        }

        void EnsureCache()
        {
            // The two caches are always built together, so once both exist they are reused, and
            // later changes to entries are not read again.
            if (platformByCanonical != null && canonicalByPlatform != null)
                return;

            platformByCanonical = new Dictionary<string, string>(StringComparer.Ordinal);
            canonicalByPlatform = new Dictionary<string, string>(StringComparer.Ordinal);
            // With no list, both caches stay empty and every lookup returns false.
            if (entries == null)
                return;

            foreach (var entry in entries)
            {
                // Pairs with either side empty are skipped in both directions.
                if (string.IsNullOrEmpty(entry.CanonicalId) || string.IsNullOrEmpty(entry.PlatformId))
                    continue;

                // When ids repeat, the later entry wins in that direction. For example, two
                // canonical ids sharing one platform id leave the reverse lookup pointing at the
                // second canonical id.
                platformByCanonical[entry.CanonicalId] = entry.PlatformId;
                canonicalByPlatform[entry.PlatformId] = entry.CanonicalId;
            }
        }

        /// <summary>
        /// Marked Serializable so Unity can show and save it inside the entries list.
        /// </summary>
        [Serializable]
        public struct Entry
        {
            public string CanonicalId;
            public string PlatformId;

            public Entry(string canonicalId, string platformId)
            {
                CanonicalId = canonicalId;
                PlatformId = platformId;
            }
        }
    }
}
