/*
 * Supplies lists of entity prefab names and talent ids, read from the current LoadAssets config
 * singleton, and keeps a revision number. ClearCache only increments CacheRevision, so readers of
 * the number can tell when cached results are out of date.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Searchable 可搜索提供器, 禁止迁移到POB.Rendering
    /// </summary>
    public static class SearchableProvider
    {
        public static int CacheRevision { get; private set; }

        public static void ClearCache()
        {
            ++CacheRevision;
        }

        public static System.Collections.Generic.IEnumerable<string> GetAllEntityNames()
        {
            var loadAssets = ConfigLoadSingleton<LoadAssets>.Current;
            // The null-conditional check covers both a missing singleton and a missing table, and
            // both return an empty sequence.
            if (loadAssets?.AllEntityPrefabNames == null)
            {
                return Array.Empty<string>();
            }
            // Builds a new list from the keys, so the caller gets a copy of the names as they are
            // at this moment.
            return new List<string>(loadAssets.AllEntityPrefabNames.Keys);
        }

        public static System.Collections.Generic.IEnumerable<string> GetAllTalentID()
        {
            var loadAssets = ConfigLoadSingleton<LoadAssets>.Current;
            if (loadAssets?.AllTalentID == null)
            {
                return Array.Empty<string>();
            }
            // Returns a new list with the talent ids as they are at this moment.
            return new List<string>(loadAssets.AllTalentID);
        }
    }
}
