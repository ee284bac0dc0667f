/*
 * Static helpers that preload, load or spawn entity prefabs through one shared EntityCache. Prefab
 * names go straight to the cache. Entity data names are first mapped to prefab names through the
 * current LoadAssets' AllEntityPrefabNames; unknown data names give false or null.
 */
using DALROVO.FSMSystem;
using System.Threading.Tasks;
using UnityEngine;

namespace DALROVO
{
    public static class EntityUtility
    {
        private const int DefaultEntityCacheSize = 8;
        /// <summary>
        /// The capacity is read once, when the class is first initialised. It comes from the
        /// current LoadAssets if Current tests true at that moment, and is 8 otherwise.
        /// </summary>
        public static readonly EntityCache Cache = new EntityCache(
            ConfigLoadSingleton<LoadAssets>.Current ? ConfigLoadSingleton<LoadAssets>.Current.EntityCacheSize : DefaultEntityCacheSize);

        public static void PreloadEntities(string prefabName)
        {
            // The returned task is discarded, so this returns before loading finishes.
            Cache.LoadAsync(prefabName);
        }

        /// <summary>
        /// 通过 Entity Data Name 预加载（解析 prefab 名称）
        /// </summary>
        public static bool TryPreloadEntityName(string dataName)
        {
            // Null, empty or whitespace names are rejected before the config lookup.
            if (string.IsNullOrWhiteSpace(dataName))
            {
                return false;
            }

            var entityConfigs = ConfigLoadSingleton<LoadAssets>.Current.AllEntityPrefabNames;
            if (!entityConfigs.TryGetValue(dataName, out var prefabName))
            {
                return false;
            }

            PreloadEntities(prefabName);
            return true;
        }

        public static async Task<EntityBase> SpawnFromPrefabNameAsync(string prefabName, Vector3 position)
        {
            // Spawns through the cache with pool type Entity.
            return await Cache.SpawnAsync(prefabName, position, PoolType.Entity);
        }

        public static async Task<EntityBase> LoadPrefabFromPrefabNameAsync(string prefabName)
        {
            return await Cache.LoadAsync(prefabName);
        }

        /// <summary>
        /// 异步生成实体，通过配置名称查找预制体并使用 EntityCache 生成
        /// </summary>
        /// <param name="dataName">实体配置名称（用于查找预制体）</param>
        /// <param name="position">生成位置</param>
        /// <returns>生成的实体实例，失败时返回 null</returns>
        public static async Task<EntityBase> SpawnFromEntityNameAsync(string dataName, Vector3 position)
        {
            var entityConfigs = ConfigLoadSingleton<LoadAssets>.Current.AllEntityPrefabNames;
            // An unknown data name only logs a warning and yields null.
            if (entityConfigs.TryGetValue(dataName, out var prefabName))
            {
                return await Cache.SpawnAsync(prefabName, position, PoolType.Entity);
            }

            Debug.LogWarning($"no prefab found for {dataName}");
            return null;
        }

        /// <summary>
        /// 异步加载实体prefab，通过配置名称查找预制体
        /// </summary>
        /// <param name="dataName">实体配置名称（用于查找预制体）</param>
        /// <returns>加载的prefab实例，失败时返回 null</returns>
        public static async Task<EntityBase> LoadPrefabFromEntityNameAsync(string dataName)
        {
            var entityConfigs = ConfigLoadSingleton<LoadAssets>.Current.AllEntityPrefabNames;
            if (entityConfigs.TryGetValue(dataName, out var prefabName))
            {
                // Unlike the spawn helpers, this returns the loaded prefab without creating an
                // instance.
                return await Cache.LoadAsync(prefabName);
            }

            Debug.LogWarning($"no prefab found for {dataName}");
            return null;
        }
    }
}
