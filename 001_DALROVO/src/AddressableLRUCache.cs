/*
 * Keeps Addressables-loaded assets in a size-bounded least-recently-used cache and spawns
 * instances of them through AssetsManager pools. Loads by address string or AssetReference share
 * one flow: a hit touches the LRU order, a load already running is awaited, and otherwise a single
 * shared AsyncLazy load is registered, stored with its handle, and then the cache is trimmed.
 * Eviction always starts from the oldest key. It skips the protected key, keys still loading, keys
 * delivered this frame, and keys that a subclass chooses to keep. Unloading kills tweens on the
 * asset, releases its handle and may destroy its pool. The subclasses at the end of the file
 * supply type extraction and pool policy for rooms, entities and audio clips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using DG.Tweening;
using DALROVO.AssetsSystem;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace DALROVO
{
    /// <summary>
    /// 基于 Addressables 的泛型 LRU 缓存
    /// </summary>
    /// <typeparam name="T">缓存资源类型</typeparam>
    public abstract class AddressableLRUCache<T> where T : UnityEngine.Object
    {
        private int _maxCacheSize;
        private readonly bool _destroyPoolOnUnload;
        /// <summary>
        /// Holds the Addressables handle next to the asset so that Unload can release exactly the
        /// handle that loaded it; the reference overload stores entries under the AssetGUID rather
        /// than an address.
        /// </summary>
        private readonly Dictionary<string, (AsyncOperationHandle handle, T asset)> _cache = new();
        /// <summary>
        /// Keys ordered from least recently used (First) to most recently used (Last); it holds the
        /// same key set as _cache.
        /// </summary>
        private readonly LinkedList<string> _usageOrder = new();
        /// <summary>
        /// Loads in flight, so concurrent requests for one key await a single AsyncLazy instead of
        /// starting duplicate Addressables loads.
        /// </summary>
        private readonly Dictionary<string, AsyncLazy<T>> _loadingTasks = new();
        /// <summary>
        /// Delivery pins: a key present here is skipped by eviction until its pending release runs;
        /// the value is the delivery version that owns the pin.
        /// </summary>
        private readonly Dictionary<string, int> _recentDeliveryVersions = new();
        private string _protectedKey;
        private int _deliveryVersion;
        /// <summary>
        /// Makes OnCachePressureBlocked fire once per blocked episode; it is cleared only when the
        /// count falls back within the budget.
        /// </summary>
        private bool _pressureBlocked;
        
        /// <summary>
        /// Converts the raw loaded object to T; returning false makes the key load release its
        /// handle and yield null.
        /// </summary>
        protected abstract bool TryExtract(UnityEngine.Object raw, out T typed);
        
        public int CacheCount => _cache.Count;
        public int MaxCacheSize  => _maxCacheSize;

        protected AddressableLRUCache(int maxCacheSize, bool destroyPoolOnUnload = false)
        {
            _maxCacheSize = maxCacheSize;
            _destroyPoolOnUnload = destroyPoolOnUnload;
        }

        /// <summary>
        /// Returns an array snapshot, so callers can keep it while the cache changes underneath.
        /// </summary>
        public IReadOnlyList<AddressableCacheDebugEntry<T>> GetDebugEntries()
        {
            return _cache
                .Select(kv => new AddressableCacheDebugEntry<T>(kv.Key, kv.Value.asset))
                .ToArray();
        }

        /// <summary>
        /// 动态调整缓存容量。
        /// </summary>
        public void SetMaxCacheSize(int newSize)
        {
            // Shrinking evicts at once, subject to the same protections as normal trimming;
            // growing only raises the limit.
            _maxCacheSize = newSize;
            ManageCacheSize();
        }

        /// <summary>
        /// 无索引 owner 回收后由上层显式释放积压资源。默认配额保持不变。
        /// </summary>
        public void TrimToBudget()
        {
            ManageCacheSize();
        }

        /// <summary>
        /// 仅命中已加载资源并更新 LRU。正在加载的 key 不在这里暴露部分句柄。
        /// </summary>
        public bool TryTouchLoaded(string key)
        {
            // A key that is still loading is not yet in _cache, so it reports false here.
            if (string.IsNullOrEmpty(key) || !_cache.ContainsKey(key))
                return false;
            Touch(key);
            MarkDelivered(key);
            return true;
        }

        public void SetProtectedKey(string key)
        {
            _protectedKey = key;
        }

        /// <summary>
        /// 只能生成一个实例。小于0需要在各独立模块各自写Spawn和SpawnAsync重载。
        /// </summary>
        public async UniTask<T> SpawnAsync(string key, Transform parent, string fallBackKey = null)
        {
            if (string.IsNullOrEmpty(key) && string.IsNullOrEmpty(fallBackKey))
            {
                Debug.LogWarning("[AddressableLRUCache] Key is null or empty.");
                return null;
            }

            // A pool hit spawns by key without touching this cache, so the LRU order is not
            // refreshed on this path.
            if (AssetsManager.Peek<T>(key))
                return AssetsManager.Spawn<T>(key, parent);

            // The fallback is tried only when the primary load yields nothing, including a failed
            // load.
            T asset = await LoadAsync(key);
            if (!asset)
                asset = await LoadAsync(fallBackKey);

            if (asset)
                return AssetsManager.Spawn<T>(asset, parent);
            
            Debug.LogWarning("[AddressableLRUCache] Key: " + key + "and :" + fallBackKey + " not found.");
            return null;
        }
        
        /// <summary>
        /// 生成多个实例的流程：
        /// 1. 强制加载 Prefab（不生成）。
        /// 2. 手动执行池初始化逻辑（如果存在且未初始化）。
        /// 3. 从池中生成实例（此时池已就绪，且生成的是真实子物体，而非伪影）。
        /// </summary>
        public async UniTask<T> SpawnAsync(string key, Vector3 position, PoolType poolType = PoolType.None, string fallBackKey = null)
        {
            // 参数校验
            if (string.IsNullOrEmpty(key) && string.IsNullOrEmpty(fallBackKey))
            {
                Debug.LogWarning("[AddressableLRUCache] Key is null or empty.");
                return null;
            }

            // 如果资源已在缓存且有效，直接走快速路径（不涉及 Prefab 实例化问题，因为已在池里）
            if (!string.IsNullOrEmpty(key) && AssetsManager.Peek<T>(key))
                return AssetsManager.Spawn<T>(key, position, poolType, true);

            // 资源未加载，执行加载
            T asset = null;

            // 优先加载主 Key
            if (!string.IsNullOrEmpty(key))
                asset = await LoadAsync(key);
        
            // 如果主 Key 失败，加载备用 Key
            if (!asset && !string.IsNullOrEmpty(fallBackKey))
            {
                // The fallback is checked in the pool before loading, matching the fast path used
                // for the primary key.
                if(AssetsManager.Peek<T>(fallBackKey))
                    return AssetsManager.Spawn<T>(fallBackKey, position, poolType, true); // 如果 Fallback 已在池里，直接生成
                
                asset = await LoadAsync(fallBackKey);
            }

            // 加载成功后，由 AssetsManager 负责池初始化逻辑(禁止保存了，由池的Clone出来的Object保存key然后根据这个key加载)
            if (asset != null)
              return AssetsManager.Spawn<T>(asset, position, poolType, false);

            Debug.LogError($"[AddressableLRUCache] Failed to load prefab for key '{key}' or fallback '{fallBackKey}'.");
            return null;
        }
        
        public async UniTask<T> LoadAsync(AssetReferenceT<T> reference)
        {
            if (reference == null || !reference.RuntimeKeyIsValid())
            {
                Debug.LogWarning("[AddressableLRUCache] Invalid AssetReference.");
                return null;
            }

            // The GUID becomes the cache key, so this overload shares entries with the string
            // overload only when the same string is used.
            var key = reference.AssetGUID;
            
            // 如果已加载
            if (_cache.TryGetValue(key, out var cached))
            {
                Touch(key);
                MarkDelivered(key);
                return cached.asset;
            }

            // 如果正在加载
            if (_loadingTasks.TryGetValue(key, out var loadingTask))
            {
                // A load that failed resolves to null; MarkDelivered then does nothing because the
                // key never entered _cache.
                var asset = await loadingTask;
                MarkDelivered(key);
                return asset;
            }

            // 创建加载任务
            loadingTask = new AsyncLazy<T>(() => InternalLoadAsync(reference));
            // Registered before the await, so callers arriving during the load find it and join
            // the same task.
            _loadingTasks[key] = loadingTask;

            var result = await loadingTask;
            // Removed only after completion; while InternalLoadAsync trims, the new key is still
            // listed here and is therefore not evicted.
            _loadingTasks.Remove(key);
            // Pins the result until the end of the frame, so another caller's miss cannot evict it
            // before this caller uses it.
            MarkDelivered(key);
            return result;
        }

        private async UniTask<T> InternalLoadAsync(AssetReferenceT<T> reference)
        {
            AsyncOperationHandle<T> handle;
            try
            {
                // A synchronous throw from starting the load is treated as a miss, and no handle
                // exists to release.
                handle = reference.LoadAssetAsync<T>();
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Cache] Failed to load AssetReference: {reference.AssetGUID}, error={e.Message}");
                return null;
            }

            try
            {
                // An exception during the wait releases the handle before returning null, so the
                // failed operation is not kept.
                await handle.Task;
            }
            catch (Exception e)
            {
                var status = handle.Status;
                Addressables.Release(handle);
                Debug.LogWarning($"[Cache] Failed to load AssetReference: {reference.AssetGUID}, status={status}, error={e.Message}");
                return null;
            }

            // A load that completes without success is also released and reported as a miss.
            if (handle.Status != AsyncOperationStatus.Succeeded)
            {
                var status = handle.Status;
                var errorMessage = handle.OperationException?.Message;
                Addressables.Release(handle);
                Debug.LogWarning($"[Cache] Failed to load AssetReference: {reference.AssetGUID}, status={status}, error={errorMessage}");
                return null;
            }

            T raw = handle.Result;

            _cache[reference.AssetGUID] = (handle, raw);
            _usageOrder.AddLast(reference.AssetGUID);

            // Trimming may evict other entries. This key is protected while it is still in
            // _loadingTasks.
            ManageCacheSize();
            return raw;
        }

        /// <summary>
        /// 按 Key 异步加载资源
        /// </summary>
        public async UniTask<T> LoadAsync(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                Debug.LogWarning("[AddressableLRUCache] Key is null or empty");
                return null;
            }

            // 如果已加载
            if (_cache.TryGetValue(key, out var cached))
            {
                Touch(key);
                MarkDelivered(key);
                return cached.asset;
            }

            // 如果正在加载
            if (_loadingTasks.TryGetValue(key, out var loadingTask))
            {
                var asset = await loadingTask;

                MarkDelivered(key);

                return asset;
            }

            // 创建加载任务
            loadingTask = new AsyncLazy<T>(() => InternalLoadAsync(key));
            _loadingTasks[key] = loadingTask;

            var result = await loadingTask;
            _loadingTasks.Remove(key);
            
            MarkDelivered(key);

            return result;
        }

        private async UniTask<T> InternalLoadAsync(string key)
        {
            // Loads as UnityEngine.Object so TryExtract can pull a component off a GameObject
            // prefab; the kept handle holds the asset while cached.
            var handle = Addressables.LoadAssetAsync<UnityEngine.Object>(key);
            await handle.Task;

            if (handle.Status != AsyncOperationStatus.Succeeded)
            {
                var status = handle.Status;
                var errorMessage = handle.OperationException?.Message;
                Addressables.Release(handle);
                Debug.LogWarning($"[AddressableCache] 资源加载失败: key={key}, status={status}, error={errorMessage}");
                return null;
            }

            // For example, RoomCache returns false for a prefab without a Room component, and the
            // handle is released.
            if (!TryExtract(handle.Result, out var raw))
            {
                Debug.LogError($"[Cache] '{key}' cannot be cast to expected type {typeof(T)}");
                Addressables.Release(handle);
                return null;
            }
            
            // 存入缓存
            _cache[key] = (handle, raw);
            _usageOrder.AddLast(key);

            ManageCacheSize();
            return raw;
        }

        /// <summary>
        /// Scans from the oldest key, evicts the first unprotected one, and repeats until within
        /// budget. Example: max 2, order A (pinned), B, C evicts B and stops at count 2. If every
        /// key is protected, it reports once and stops over budget.
        /// </summary>
        private void ManageCacheSize()
        {
            while (_cache.Count > _maxCacheSize)
            {
                string keyToRemove = null;
                // Counts the keys skipped in the current scan; the hook receives the count from
                // the scan that found nothing to evict.
                var protectedCount = 0;
                for (var node = _usageOrder.First; node != null; node = node.Next)
                {
                    var key = node.Value;
                    if (key == _protectedKey ||
                        _loadingTasks.ContainsKey(key) ||
                        _recentDeliveryVersions.ContainsKey(key))
                    {
                        protectedCount++;
                        continue;
                    }

                    // The subclass predicate is checked only after the cheap key-based
                    // protections, and only for keys that are present in _cache.
                    if (_cache.TryGetValue(key, out var entry) &&
                        ShouldKeepLoadedUnderCachePressure(entry.asset))
                    {
                        protectedCount++;
                        continue;
                    }

                    keyToRemove = key;
                    break;
                }

                if (keyToRemove == null)
                {
                    if (!_pressureBlocked)
                    {
                        _pressureBlocked = true;
                        OnCachePressureBlocked(_cache.Count, _maxCacheSize, protectedCount);
                    }
                    break;
                }

                // Unload removes the key from both _cache and _usageOrder, so each pass shrinks
                // the count or breaks, and the loop ends.
                Unload(keyToRemove, _destroyPoolOnUnload);
            }

            if (_cache.Count <= _maxCacheSize)
                _pressureBlocked = false;
        }
    
        /// <summary>
        /// 卸载指定 Key
        /// </summary>
        /// <param name="key">资源 Key</param>
        /// <param name="destroyPoolOverride">是否强制销毁对应实例化池</param>
        public void Unload(string key, bool destroyPoolOverride)
        {
            // Unknown keys are ignored, so repeated or stale unloads do nothing.
            if (!_cache.TryGetValue(key, out var value))
                return;

            var asset = value.asset;

            // The pattern test plus Unity's bool conversion skips destroyed objects before their
            // transforms are walked.
            var assetGameObject = asset as GameObject;
            if (assetGameObject is not null && assetGameObject)
            {
                KillAllTweensRecursive(assetGameObject.transform);
            }
            else
            {
                // For non-GameObject assets (like Room component), check for GameObject component
                var component = asset as Component;
                // Component assets such as Room have their tweens killed from the component's own
                // transform.
                if (component != null && component)
                {
                    KillAllTweensRecursive(component.transform);
                }
            }

            // The pool is keyed by the asset name; if the asset is already destroyed, the cache
            // key is used instead.
            var poolKey = asset ? asset.name : key;

            // The hook runs while the entry and asset are still loaded and the handle is not yet
            // released.
            OnUnload(key, asset);

            // The pool decision reads the asset, so it is made before the handle is released.
            var destroyPool = destroyPoolOverride || _destroyPoolOnUnload || ShouldDestroyPool(asset);

            // The IsValid check keeps an already-invalid handle from being released again.
            if (value.handle.IsValid())
                Addressables.Release(value.handle);

            _cache.Remove(key);
            _usageOrder.Remove(key);
            // Dropping the pin makes any pending ReleaseDeliveryPinAsync for this key find no
            // entry and return.
            _recentDeliveryVersions.Remove(key);

            // 决策是否销毁池
            // 如果调用方强制指定，或者 子类配置 _destroyPoolOnUnload 为 true
            if (destroyPool)
            {
                AssetsManager.DestroyFromPool(poolKey);
                LogCache(() => $"[AddressableLRUCache] Destroying Pool: {poolKey}");
            }
            else
            {
                LogCache(() => $"[AddressableLRUCache] Preserving Pool (Whitelist): {poolKey}");
            }
        }
        
        /// <summary>
        /// Kills tweens targeting any component or any GameObject in the hierarchy, inactive ones
        /// included, since DOTween targets can be either.
        /// </summary>
        private static void KillAllTweensRecursive(Transform root)
        {
            if (!root) return;

            foreach (var comp in root.GetComponentsInChildren<Component>(true))
            {
                if (comp) DOTween.Kill(comp);
            }
            foreach (var tr in root.GetComponentsInChildren<Transform>(true))
            {
                if (tr && tr.gameObject) DOTween.Kill(tr.gameObject);
            }
        }

        private static void LogCache(Func<string> messageFactory)
        {
            _ = AddressableCacheDebug.Enabled;
        }

        /// <summary>
        /// 卸载满足条件的所有资源
        /// </summary>
        public void Unload(Func<T, bool> predicate, bool destroyPool = false)
        {
            // Keys are materialized first because Unload mutates _cache during the loop.
            var keysToUnload = _cache.Where(kv => predicate(kv.Value.asset))
                .Select(kv => kv.Key)
                .ToList();

            foreach (var key in keysToUnload)
                Unload(key, destroyPool);
        }

        /// <summary>
        /// 卸载所有资源
        /// </summary>
        public void ClearAll(bool destroyPool = false)
        {
            // Each key goes through Unload so handles are released and pools are handled the same
            // way as in single unloads.
            foreach (var key in _cache.Keys.ToList())
                Unload(key, destroyPool);

            _cache.Clear();
            _usageOrder.Clear();
            _recentDeliveryVersions.Clear();
            // Resetting the counter is possible because every pin was just removed, so no pending
            // release can match an old version.
            _deliveryVersion = 0;
            _pressureBlocked = false;
        }

        // --- 内部工具 ---

        private void Touch(string key)
        {
            // LinkedList.Remove(value) is a linear search from the front, so each touch costs O(n)
            // in the cache size.
            _usageOrder.Remove(key);
            _usageOrder.AddLast(key);
        }

        /// <summary>
        /// 为同帧传递窗口创建独立短钉。即使接收方只复制字段，也不能让一次
        /// 竞争 miss 驱逐要交付给其他等待者的资产或其引用到的实例。
        /// </summary>
        private void MarkDelivered(string key)
        {
            // Only cached keys are pinned; a failed load leaves nothing to protect.
            if (string.IsNullOrEmpty(key) || !_cache.ContainsKey(key))
                return;

            // Each delivery gets a new version that overwrites the pin. Example: deliveries 5 and
            // 6 in one frame leave 6 stored, so the task holding 5 returns without effect and the
            // task holding 6 removes the pin.
            var version = ++_deliveryVersion;
            _recentDeliveryVersions[key] = version;
            ReleaseDeliveryPinAsync(key, version).Forget();
        }

        private async UniTask ReleaseDeliveryPinAsync(string key, int version)
        {
            // Waits until the last player-loop phase of the frame, which gives same-frame
            // receivers time to use the asset.
            await UniTask.Yield(PlayerLoopTiming.LastPostLateUpdate);
            if (!_recentDeliveryVersions.TryGetValue(key, out var current) || current != version)
                return;

            _recentDeliveryVersions.Remove(key);
            // Removing a pin may unblock an over-budget cache, so trimming runs again.
            ManageCacheSize();
        }

        /// <summary>
        /// 子类可覆盖，指定某资源是否强制销毁对应池
        /// </summary>
        protected virtual bool ShouldDestroyPool(T obj)
        {
            // The default keeps the pool; the constructor flag or the caller's override can still
            // force it to be destroyed.
            return false; // 默认保守策略，不销毁池
        }

        /// <summary>
        /// 子类可把任意当前运行代活跃资源作为临时 LRU 护栏。
        /// 它不写 AssetIdentity，也不影响下一次加载决策。
        /// </summary>
        protected virtual bool ShouldKeepLoadedUnderCachePressure(T obj)
        {
            // The default leaves eviction to the key-based protections only.
            return false;
        }

        /// <summary>
        /// Called when a trim pass finds every cached key protected while the cache is still over
        /// budget.
        /// </summary>
        protected virtual void OnCachePressureBlocked(int cacheCount, int maxCacheSize, int protectedCount)
        {
        }

        /// <summary>
        /// 子类可覆盖，实现资源卸载时的额外逻辑
        /// </summary>
        protected virtual void OnUnload(string key, T obj)
        {
        }
    }

    /// <summary>
    /// A global switch that LogCache reads.
    /// </summary>
    public static class AddressableCacheDebug
    {
        public static bool Enabled { get; set; }
    }

    /// <summary>
    /// An immutable key and asset pair returned by GetDebugEntries.
    /// </summary>
    public readonly struct AddressableCacheDebugEntry<T> where T : UnityEngine.Object
    {
        public AddressableCacheDebugEntry(string key, T asset)
        {
            Key = key;
            Asset = asset;
        }

        public string Key { get; }
        public T Asset { get; }
    }

    // --- 以下为具体实现：保持原有类名 ---

    /// <summary>
    /// 房间缓存具体实现
    /// </summary>
    public class RoomCache : AddressableLRUCache<Room>
    {
        /// <summary>
        /// Passing true means every room unload destroys its pool, whatever the caller passes.
        /// </summary>
        public RoomCache(int maxSize) : base(maxSize, destroyPoolOnUnload: true)
        {
        }

        protected override bool TryExtract(UnityEngine.Object raw, out Room typed)
        {
            // Room entries are the Room component of a loaded GameObject prefab.
            typed = (raw as GameObject)?.GetComponent<Room>();
            return typed != null;
        }

        protected override bool ShouldKeepLoadedUnderCachePressure(Room room)
        {
            // A room stays under pressure if its config asks for it or LoadAssets lists its room
            // type; a missing room or config is not kept.
            var roomConfig = room ? room.RoomConfig : null;
            return roomConfig && (roomConfig.KeepInPoolOnUnload ||
                                  ConfigLoadSingleton<LoadAssets>.Current.ShouldKeepInPool(roomConfig.RoomType));
        }

        /// <summary>
        /// 临时实例常驻池、预热池会打断 OnDisable，导致敌人/陷阱仍发光和发声。
        /// Room 最后一个逻辑引用释放后必须彻底销毁整个 Room 池，但
        /// Room.OnDestroy 只清理由该 Room 持有的实体。
        /// </summary>
        protected override bool ShouldDestroyPool(Room room)
        {
            return true;
        }
    }

    /// <summary>
    /// 实体缓存具体实现
    /// </summary>
    public class EntityCache : AddressableLRUCache<DALROVO.FSMSystem.EntityBase>
    {
        /// <summary>
        /// The flag defaults to false, so pool destruction is decided per entity by
        /// ShouldDestroyPool.
        /// </summary>
        public EntityCache(int maxSize) : base(maxSize)
        {
        }

        protected override bool TryExtract(UnityEngine.Object raw, out DALROVO.FSMSystem.EntityBase typed)
        {
            typed = (raw as GameObject)?.GetComponent<DALROVO.FSMSystem.EntityBase>();
            return typed != null;
        }

        /// <summary>
        /// The pool is kept when the prefab's entityData sets KeepInPool or LoadAssets keeps the
        /// entity type; otherwise it is destroyed on unload.
        /// </summary>
        protected override bool ShouldDestroyPool(DALROVO.FSMSystem.EntityBase entity)
        {
            // 优先检查资源自身的配置 (Prefab 属性)
            if (entity.entityData != null && entity.entityData.KeepInPool)
                return false;

            // 检查 LoadAssets 维护的保留名单 (根据实体类型)
            return !ConfigLoadSingleton<LoadAssets>.Current.ShouldKeepEntityInPool(entity.Core.EntityType);
        }
    }

    /// <summary>
    /// 音频片段 (AudioClip) 缓存实现
    /// </summary>
    public class AudioCache : AddressableLRUCache<AudioClip>
    {
        /// <summary>
        /// Clips never force pool destruction, because the flag is false and ShouldDestroyPool is
        /// not overridden.
        /// </summary>
        public AudioCache(int maxSize) : base(maxSize, destroyPoolOnUnload: false) 
        {
        }

        protected override bool TryExtract(UnityEngine.Object raw, out AudioClip typed)
        {
            // Only an AudioClip is accepted; any other asset type becomes a failed load.
            typed = raw as AudioClip;
            return typed != null;
        }
    }
}
