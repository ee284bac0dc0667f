using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using DamageNumbersPro;
using DG.Tweening;
using DALROVO.Utilities;
using DALROVO.POBUtilities;
using UnityEngine;
using TALVOLIX;
using Random = UnityEngine.Random;

namespace DALROVO.AssetsSystem
{
    /// <summary>
    /// Central object pooling + spawn helper. Supports spawning by object
    /// (name-keyed queue) or by string key from an existing pool.
    /// </summary>
    [Manageable]
    public class AssetsManager : PersistentSingleton<AssetsManager>
    {
        // =============================================
        // Static Data
        // =============================================

        // Key = Pool key (string), Value = Queue of pooled object.
        private static readonly Dictionary<string, Queue<UnityEngine.Object>> objectPools = new();

        // Key = Actual spawned GameObject, Value = Info (original object
        // reference + key).
        private static readonly Dictionary<GameObject, ObjectInfo>
            activeObjects = new();

        private static readonly Dictionary<PoolType, Transform> pools = new();

        // Reused to avoid per-call list allocation while scanning activeObjects.
        private static readonly List<GameObject> _tmpKeys = new(128);

        // Discovering trails is a full hierarchy scan. Keep a weak per-instance registry so movement/effects can
        // clear prefab trail history without rescanning every child hierarchy on each bullet spawn.
        private static readonly ConditionalWeakTable<GameObject, List<TrailRenderer>> pooledTrails = new();

        // =============================================
        // LRU Pool Management System
        // =============================================

        /// <summary>
        /// LRU (Least Recently Used) pool management system.
        /// Manages maximum pool capacity and time-based eviction rules.
        /// </summary>
        public static class PoolLRU
        {
            // ---- Settings ----

            /// <summary>Maximum total pooled objects (runtime, initialized from LoadAssets).</summary>
            public static int MaxTotalPooled { get; set; } = 300;

            /// <summary>Number evicted per cleanup (runtime, initialized from LoadAssets).</summary>
            public static int EvictBatchSize { get; set; } = 3;

            /// <summary>Maximum eviction log entries to keep.</summary>
            public const int MaxLogCount = 20;

            // ---- Tracking Data ----

            // Stores the last-use time per pool key.
            private static readonly Dictionary<string, float> _lastUseTime = new();

            // Maps pool key → PoolType (since pool key differs from the PoolType enum).
            private static readonly Dictionary<string, PoolType> _poolKeyToType = new();

            // Stores eviction logs.
            public static readonly Queue<string> EvictionLogs = new();

            // ---- Debug ----

            public readonly struct PoolDebugEntry
            {
                public PoolDebugEntry(string key, PoolType poolType, int count, float lastUseAgeSeconds,
                    bool evictable)
                {
                    Key = key;
                    PoolType = poolType;
                    Count = count;
                    LastUseAgeSeconds = lastUseAgeSeconds;
                    Evictable = evictable;
                }

                public string Key { get; }
                public PoolType PoolType { get; }
                public int Count { get; }
                public float LastUseAgeSeconds { get; }
                public bool Evictable { get; }
            }

            /// <summary>Returns a read-only view of last-use times (for debugging).</summary>
            public static IReadOnlyDictionary<string, float> LastUseTimes => _lastUseTime;

            /// <summary>Total number of pooled objects.</summary>
            public static int TotalPooledCount => GetTotalPooledCount();

            /// <summary>Returns a read-only snapshot of pool metadata for debugging.</summary>
            public static IReadOnlyList<PoolDebugEntry> GetDebugEntries(int maxCount = 30)
            {
                LoadAssets loadConfig = ConfigLoadSingleton<LoadAssets>.Current;
                List<PoolDebugEntry> entries = new();
                float now = Time.time;

                foreach (KeyValuePair<string, Queue<UnityEngine.Object>> kvp in objectPools)
                {
                    _poolKeyToType.TryGetValue(kvp.Key, out PoolType poolType);
                    _lastUseTime.TryGetValue(kvp.Key, out float lastUse);
                    // Keys with no recorded use report an age of -1 instead of the current time,
                    // so a never-used pool does not look very old.
                    float age = lastUse > 0 ? now - lastUse : -1f;
                    bool evictable = loadConfig && loadConfig.IsPoolTypeEvictable(poolType);

                    entries.Add(new PoolDebugEntry(kvp.Key, poolType, kvp.Value.Count, age, evictable));
                }

                // Largest pools come first, so the maxCount cap keeps the biggest pools in the
                // result.
                entries.Sort(static (a, b) => b.Count.CompareTo(a.Count));

                if (maxCount > 0 && entries.Count > maxCount)
                    entries.RemoveRange(maxCount, entries.Count - maxCount);

                return entries;
            }

            // ---- Public API ----

            /// <summary>
            /// Call when an object is taken from the pool or spawned within the pool.
            /// Updates the pool key's last-use timestamp.
            /// </summary>
            /// <param name="poolKey">Pool key (name or Addressable key).</param>
            /// <param name="poolType">
            /// PoolType the object belongs to. Required so the TtL/eviction system knows
            /// which pool type this key belongs to. Pass <see cref="PoolType.None"/> when unknown.
            /// </param>
            public static void OnPoolUsed(string poolKey, PoolType poolType = PoolType.None)
            {
                if (string.IsNullOrEmpty(poolKey))
                    return;

                _lastUseTime[poolKey] = Time.time;
                _poolKeyToType[poolKey] = poolType;
            }

            /// <summary>
            /// LRU eviction entry point — checks eviction conditions
            /// and runs eviction if needed. Call when an object is returned to the pool.
            /// </summary>
            public static void TryEvictOldest()
            {
                int totalObjects = GetTotalPooledCount();
                LoadAssets loadConfig = ConfigLoadSingleton<LoadAssets>.Current;
                bool isOverMax = totalObjects > MaxTotalPooled;
                float maxAgeBeforeEviction = loadConfig ? loadConfig.PoolMaxAgeBeforeEviction : float.MaxValue;

                // Skip if neither over max nor TtL enabled.
                if (!isOverMax && maxAgeBeforeEviction >= float.MaxValue)
                    return;

                Transform managerTransform = Instance ? Instance.transform : null;

                // Build lists of eviction-candidate keys and sort by oldest.
                List<(string key, float lastUsed)> candidates = new();
                foreach (KeyValuePair<string, float> pair in _lastUseTime)
                {
                    if (!objectPools.TryGetValue(pair.Key, out Queue<UnityEngine.Object> queue))
                        continue;

                    // Only pool types marked evictable in the config are eviction candidates.
                    if (!_poolKeyToType.TryGetValue(pair.Key, out PoolType poolType))
                        continue;

                    // Without a config no key is evictable, so nothing is evicted even when the
                    // pool is over MaxTotalPooled.
                    if (!loadConfig || !loadConfig.IsPoolTypeEvictable(poolType))
                        continue;

                    // Keys whose front pooled object no longer sits under the manager are skipped,
                    // so eviction never destroys objects that were parented elsewhere, for example
                    // under a room or a caller-supplied parent.
                    if (managerTransform && queue.Count > 0)
                    {
                        UnityEngine.Object front = queue.Peek();
                        if (!front)
                            continue;

                        GameObject frontGo = front is GameObject g ? g : (front as Component)?.gameObject;
                        if (!frontGo || !frontGo.transform.IsChildOf(managerTransform))
                            continue;
                    }

                    float age = Time.time - pair.Value;
                    // Keys used more recently than PoolMinAgeBeforeEviction are protected even
                    // when the pool is over the limit, so a pool that was just spawned from is not
                    // destroyed right away.
                    if (loadConfig && age < loadConfig.PoolMinAgeBeforeEviction)
                        continue;

                    candidates.Add((pair.Key, pair.Value));
                }

                // Sort by oldest (lastUsed ascending).
                candidates.Sort(static (a, b) => a.lastUsed.CompareTo(b.lastUsed));

                // Evict as many as EvictBatchSize.
                int evicted = 0;
                float now = Time.time;

                foreach ((string key, float lastUsed) in candidates)
                {
                    if (evicted >= EvictBatchSize)
                        break;

                    // Uses the lastUsed value captured while building candidates; no key is
                    // touched between the scan and this loop.
                    float age = now - lastUsed;
                    // Recounted on every pass because each DestroyFromPool empties a whole queue.
                    // For example, with a limit of 300, 310 pooled and a first evicted key holding
                    // 12 objects, the count drops to 298 and the next key is evicted only if it
                    // has expired.
                    bool evictByCount = GetTotalPooledCount() > MaxTotalPooled;
                    bool evictByTtl = age >= maxAgeBeforeEviction;

                    // No eviction needed if neither condition applies.
                    if (!evictByCount && !evictByTtl)
                        break;

                    LogEviction($"[PoolLRU] Evicting: {key} (Age: {age:F1}s, {(evictByTtl ? "Expired" : "OverLimit")})");

                    DestroyFromPool(key);
                    _lastUseTime.Remove(key);
                    _poolKeyToType.Remove(key);
                    evicted++;
                }
            }

            private static void LogEviction(string msg)
            {
                // Wall-clock time is used here only for display; the age checks use Time.time.
                EvictionLogs.Enqueue($"[{DateTime.Now:HH:mm:ss}] {msg}");
                if (EvictionLogs.Count > MaxLogCount)
                    EvictionLogs.Dequeue();
            }

            // ---- Debug / Internal Helpers ----

            /// <summary>
            /// Cleans up key entries remaining in _lastUseTime that have already been removed
            /// from the pool. Call periodically to prevent memory leaks.
            /// </summary>
            public static void CleanupStaleEntries()
            {
                List<string> staleKeys = new();
                // Removes entries only from _lastUseTime; stale keys in _poolKeyToType remain
                // until TryEvictOldest removes them.
                foreach (string key in _lastUseTime.Keys)
                    if (!objectPools.ContainsKey(key))
                        staleKeys.Add(key);

                foreach (string key in staleKeys)
                    _lastUseTime.Remove(key);
            }

            private static int GetTotalPooledCount()
            {
                int total = 0;
                foreach (Queue<UnityEngine.Object> queue in objectPools.Values)
                    total += queue.Count;

                return total;
            }
        }

        // =============================================
        // Events
        // =============================================
        public static event Action<GameObject> ObjectReturnedToPool;

        // =============================================
        // Awake / Initialize
        // =============================================
        private void Start()
        {
            // InitPools must run before any Spawn overload that indexes pools[poolType], because
            // that indexer throws for missing keys.
            InitPools();

            // Initialize LRU system settings from LoadAssets config.
            PoolLRU.MaxTotalPooled = ConfigLoadSingleton<LoadAssets>.Current.PoolMaxCount;
            PoolLRU.EvictBatchSize = ConfigLoadSingleton<LoadAssets>.Current.PoolEvictBatch;

            // Raises DOTween's tweener and sequence capacity up front, so many pooled effects can
            // tween at once without the tween pools growing at runtime.
            DOTween.SetTweensCapacity(2048, 1024);

            // Unhooked in OnDestroy so that a destroyed manager is not called on later room exits.
            POBSceneManager.OnExitRoom += ResetPool;

            BaseEvent<RestartGameEvent>.Register(HandleRestart);
        }

        private void OnDestroy()
        {
            POBSceneManager.OnExitRoom -= ResetPool;

            BaseEvent<RestartGameEvent>.Unregister(HandleRestart);
        }

        private static void InitPools()
        {
            // 1) Create the root "Pools" node.
            GameObject rootPool = new("Pools");
            rootPool.transform.SetParent(Instance.transform);

            // 2) Iterate through the PoolType enum and create sub-pools.
            foreach (PoolType poolType in Enum.GetValues(typeof(PoolType)))
            {
                GameObject poolObj = new(poolType + " Pool");
                poolObj.transform.SetParent(rootPool.transform);
                // TryAdd keeps the first Transform when the static dictionary already holds a
                // type, for example when a second manager instance starts, so later InitPools
                // calls do not replace existing roots.
                pools.TryAdd(poolType, poolObj.transform);
            }
        }

        // =============================================
        // Spawn (GameObject based)
        // =============================================
        [SuppressMessage("ReSharper", "SuspiciousTypeConversion.Global")]
        public static T Peek<T>(string key) where T : UnityEngine.Object
        {
            // Return the first object in the pool queue without dequeuing.
            if (!objectPools.TryGetValue(key, out Queue<UnityEngine.Object> queue) || queue.Count == 0)
                return null;
            return queue.Peek() as T;
        }

        //Add Random Rotation
        public static T Spawn<T>(T original, Vector3 spawnPosition, PoolType poolType = PoolType.None,
            bool randomRotation = false)
            where T : UnityEngine.Object
        {
            Quaternion rotation =
                randomRotation ? Quaternion.Euler(0, 0, Random.Range(0f, 360f)) : Quaternion.identity;
            return SpawnInternal(original, spawnPosition, rotation, pools[poolType]);
        }

        public static T Spawn<T>(T original, Vector3 spawnPosition, Quaternion spawnRotation,
            PoolType poolType = PoolType.None)
            where T : UnityEngine.Object
        {
            return SpawnInternal(original, spawnPosition, spawnRotation, pools[poolType]);
        }

        public static T Spawn<T>(T original, Vector3 spawnPosition, Quaternion spawnRotation,
            PoolType poolType, bool activateOnSpawn)
            where T : UnityEngine.Object
        {
            return SpawnInternal(original, spawnPosition, spawnRotation, pools[poolType], null, activateOnSpawn);
        }

        public static T Spawn<T>(T original, Transform parent) where T : UnityEngine.Object
        {
            Vector3 position = parent ? parent.position : Vector3.zero;
            return SpawnInternal(original, position, Quaternion.identity, parent, parent);
        }

        public static T Spawn<T>(T original, Transform parent, Vector3 offset, bool randomRotation = false,
            bool activateOnSpawn = true)
            where T : UnityEngine.Object
        {
            Quaternion rotation =
                randomRotation ? Quaternion.Euler(0, 0, Random.Range(0f, 360f)) : Quaternion.identity;
            Vector3 worldOffset = parent ? parent.TransformPoint(offset) : offset;
            return SpawnInternal(original, worldOffset, rotation, parent, parent, activateOnSpawn);
        }

        public static T Spawn<T>(string key, Transform parent) where T : UnityEngine.Object
        {
            Vector3 position = parent ? parent.position : Vector3.zero;
            return SpawnInternal<T>(key, position, parent);
        }

        public static T Spawn<T>(string key, Vector3 position, PoolType poolType = PoolType.None,
            bool activateOnSpawn = true) where T : UnityEngine.Object
        {
            Transform parentTransform = pools[poolType];
            return SpawnInternal<T>(key, position, parentTransform, activateOnSpawn);
        }

        private static T SpawnInternal<T>(string key, Vector3 position, Transform parent,
            bool activateOnSpawn = true)
            where T : UnityEngine.Object
        {
            if (string.IsNullOrEmpty(key))
            {
                Debug.LogWarning($"[{nameof(AssetsManager)}] Spawn key is null or empty.");
                return null;
            }

            // Creates an empty queue for an unknown key, so that later returns under this name are
            // enqueued and not destroyed.
            Queue<UnityEngine.Object> queue = GetOrCreatePool(key);

            // Get from pool or assign null (null if no pooled object exists).
            UnityEngine.Object spawnedObj = queue.Count > 0
                ? queue.Dequeue()
                : null;

            if (!spawnedObj)
                return null; // Nothing pooled under this key.

            // Grab the GameObject — either it is one, or extract it from a Component.
            GameObject spawnedInstance = spawnedObj as GameObject ?? (spawnedObj as Component)?.gameObject;
            if (!spawnedInstance)
            {
                Debug.LogWarning($"[{nameof(AssetsManager)}] Object in pool is not a GameObject: {spawnedObj}");
                return null;
            }

            // Reset and position transform.
            // rotation defaults to identity (Quaternion.identity) rather than the prefab's rotation.
            Quaternion rotation = Quaternion.identity;
            AdjustTransform(spawnedInstance, position, rotation, parent);
            ClearTrailHistory(spawnedInstance);

            // Track spawnedInstance → ObjectInfo(originalObj, key).
            activeObjects.TryAdd(spawnedInstance, new ObjectInfo(spawnedObj, (spawnedObj).name));

            // Record last-used timestamp for the LRU system.
            // Do not evict immediately after spawn, because LRU trimming on the return path
            // can otherwise remove the pool preload queue from empty again.
            PoolType poolType = GetPoolTypeFromParent(parent);
            PoolLRU.OnPoolUsed(key, poolType);
            // Key-based spawns record the pooled object, not a prefab, as the source.
            PickupSpawnRegistry.RecordSpawn(spawnedInstance, spawnedObj, position, poolType);

            if (activateOnSpawn)
            {
                // If it was pooled (inactive), reactivate it.
                if (!spawnedInstance.activeSelf)
                    spawnedInstance.SetActive(true);
            }
            else if (spawnedInstance.activeSelf)
            {
                spawnedInstance.SetActive(false);
            }

            if (spawnedObj is T typed)
                return typed;

            // If casting fails → log a warning and return null.
            Debug.LogWarning(
                $"[{nameof(AssetsManager)}] Object type mismatch. Expected: {typeof(T)}, got: {spawnedObj.GetType()}");
            return null;
        }

        private static T SpawnInternal<T>(
            T original,
            Vector3 position,
            Quaternion rotation,
            Transform parent,
            Transform overrideParent = null,
            bool activateOnSpawn = true)
            where T : UnityEngine.Object
        {
            // Uses the overloaded UnityEngine.Object equality, so an original that has already
            // been destroyed also returns null here.
            if (original == null)
                return null;

            // Load or get the pool queue for this original name.
            Queue<UnityEngine.Object> queue = GetOrCreatePool(original.name);

            UnityEngine.Object spawnedObj = queue.Count > 0
                ? queue.Dequeue()
                : null;

            if (!spawnedObj)
            {
                // Newly created instances are parented directly under the target, because
                // AdjustTransform skips parenting when the target is inactive.
                spawnedObj = InstantiateWithInitialActive(original, position, rotation,
                    overrideParent ? overrideParent : parent, activateOnSpawn);
            }

            GameObject spawnedInstance = spawnedObj as GameObject ?? (spawnedObj as Component)?.gameObject;
            if (!spawnedInstance)
            {
                Debug.LogWarning(
                    $"Object type mismatch. Expected: {typeof(T)}, got: {spawnedObj.GetType()}");
                return null;
            }

            // Repositions dequeued instances. If the parent is null or inactive, the object keeps
            // its old parent and position.
            AdjustTransform(spawnedInstance, position, rotation, overrideParent ? overrideParent : parent);
            ClearTrailHistory(spawnedInstance);

            // Map the spawned instance to its belonged original object/key.
            activeObjects.TryAdd(spawnedInstance, new ObjectInfo(spawnedObj, spawnedObj.name));

            // Record last-used timestamp for the LRU system.
            // Do not evict immediately after spawn, because LRU trimming on the return path
            // can otherwise remove the pool preload queue from empty again.
            PoolType poolType = GetPoolTypeFromParent(parent);
            PoolLRU.OnPoolUsed(original.name, poolType);
            PickupSpawnRegistry.RecordSpawn(spawnedInstance, original, position, poolType);

            if (activateOnSpawn)
            {
                // Ensure it's active.
                if (!spawnedInstance.activeSelf)
                    spawnedInstance.SetActive(true);
            }
            else if (spawnedInstance.activeSelf)
            {
                spawnedInstance.SetActive(false);
            }

            if (spawnedObj is T typed)
                return typed;

            Debug.LogWarning(
                $"Object type mismatch. Expected: {typeof(T)}, got: {spawnedObj.GetType()}");
            return null;
        }

        private static UnityEngine.Object InstantiateWithInitialActive<T>(
            T original,
            Vector3 position,
            Quaternion rotation,
            Transform parent,
            bool activateOnSpawn)
            where T : UnityEngine.Object
        {
            if (activateOnSpawn)
                return Instantiate(original, position, rotation, parent);

            GameObject originalGo = original as GameObject ?? (original as Component)?.gameObject;
            if (!originalGo)
                return Instantiate(original, position, rotation, parent);

            // The prefab is briefly deactivated so the clone starts inactive and its Awake or
            // OnEnable does not run at creation. The finally block restores the prefab even if
            // Instantiate throws.
            bool shouldRestoreOriginal = originalGo.activeSelf;
            try
            {
                if (shouldRestoreOriginal)
                    originalGo.SetActive(false);

                return Instantiate(original, position, rotation, parent);
            }
            finally
            {
                if (shouldRestoreOriginal)
                    originalGo.SetActive(true);
            }
        }

        private static void AdjustTransform(
            GameObject go,
            Vector3 position,
            Quaternion rotation,
            Transform parent)
        {
            if (!parent)
            {
                Debug.LogWarning(
                    $"[{nameof(AssetsManager)}] AdjustTransform: parent is null/destroyed for '{go?.name}'.\n{System.Environment.StackTrace}");
                return;
            }

            // Under an inactive parent nothing is changed, including the position.
            if (!parent.gameObject.activeSelf)
                return;

            // worldPositionStays is false, but the world position and rotation are set explicitly
            // right after, so only scale follows the new parent.
            go.transform.SetParent(parent, false);
            Rigidbody2D rb = go.GetComponent<Rigidbody2D>();
            if (rb != null)
            {
                // 2D environment
                rb.position = position;
                // A 2D body keeps only the Z rotation; any X or Y rotation is applied to the
                // Transform alone.
                rb.rotation = rotation.eulerAngles.z;
                go.transform.position = position;
                go.transform.rotation = rotation;
            }
            else
            {
                // Fallback to Transform (3D or other)
                go.transform.position = position;
                go.transform.rotation = rotation;
            }
        }

        // Some prefabs keep TrailRenderers but do not opt into pooled trail recycling.
        // Clearing prevents a reused bullet from drawing its previous trajectory back to
        // the pool/muzzle position for one frame or longer.
        public static void ClearTrailHistory(GameObject obj, bool refreshTargets = false)
        {
            if (!obj)
                return;

            // The trail list is cached per instance and is dropped automatically once the
            // GameObject is collected. It is rescanned only when refreshTargets is set, as on the
            // return path.
            if (!pooledTrails.TryGetValue(obj, out List<TrailRenderer> trails))
            {
                trails = new List<TrailRenderer>();
                obj.GetComponentsInChildren(includeInactive: true, trails);
                pooledTrails.Add(obj, trails);
            }
            else if (refreshTargets)
            {
                obj.GetComponentsInChildren(includeInactive: true, trails);
            }

            Transform root = obj.transform;
            foreach (TrailRenderer trail in trails)
            {
                // Trails that were reparented away from this object stay in the cached list but
                // are not cleared.
                if (trail && trail.transform.IsChildOf(root))
                    trail.Clear();
            }
        }

        // =============================================
        // Private Helper Methods
        // =============================================

        private static Queue<UnityEngine.Object> GetOrCreatePool(string key)
        {
            if (objectPools.TryGetValue(key, out Queue<UnityEngine.Object> existing))
                return existing;

            Queue<UnityEngine.Object> newQueue = new();
            objectPools[key] = newQueue;
            return newQueue;
        }

        /// <summary>
        /// Returns the number of spare instances currently queued under the given pool key. Used by callers that
        /// want to skip prewarm-style spawns when the pool is already full enough.
        /// </summary>
        public static int GetPoolCount(string key)
        {
            if (string.IsNullOrEmpty(key))
                return 0;
            return objectPools.TryGetValue(key, out Queue<UnityEngine.Object> queue) ? queue.Count : 0;
        }

        /// <summary>
        /// Instantiates and returns <paramref name="original"/> to its original pool until the pool
        /// holds at least <paramref name="count"/> spare instances. No-op if the pool is already full,
        /// the reference is null, or the AssetsManager hasn't initialized. Returns the number of
        /// instances actually added to the pool.
        /// </summary>
        public static int Prewarm<T>(
            T original,
            int count = 1,
            PoolType poolType = PoolType.Generic)
            where T : UnityEngine.Object
        {
            if (!Instance || !original || count <= 0)
                return 0;
            // When the pool type has no root, no objects are created at all.
            if (!pools.TryGetValue(poolType, out Transform poolTransform))
                return 0;

            Queue<UnityEngine.Object> queue = GetOrCreatePool(original.name);
            int added = 0;
            // Counts only the spares already queued. For example, count 5 with 2 queued creates 3.
            int toCreate = Mathf.Max(0, count - queue.Count);
            for (int i = 0; i < toCreate; i++)
            {
                UnityEngine.Object spawnedObj = InstantiateWithInitialActive(
                    original,
                    Vector3.zero,
                    Quaternion.identity,
                    poolTransform,
                    activateOnSpawn: false);

                GameObject spawnedInstance = spawnedObj as GameObject
                                             ?? (spawnedObj as Component)?.gameObject;
                if (!spawnedInstance)
                {
                    if (spawnedObj)
                        Destroy(spawnedObj);
                    continue;
                }

                // The object is registered as active before it is returned, because
                // ReturnObjectToPool only enqueues tracked objects.
                activeObjects.TryAdd(spawnedInstance, new ObjectInfo(spawnedObj, spawnedObj.name));
                PoolLRU.OnPoolUsed(original.name, poolType);
                // allowInactive is needed because the prewarmed instances are created inactive.
                // setParentToPool is false, so they stay under poolTransform.
                ReturnObjectToPool(spawnedInstance, false, true);
                added++;
            }
            return added;
        }

        /// <summary>
        /// Prewarms the DamageNumbersPro text pool using the same pool key/parent DN uses internally.
        /// Call during loading screens before players see language-specific damage numbers.
        /// </summary>
        public static bool PrewarmDamageNumberPool()
        {
            DamageNumberMesh damageNumberPrefab = POBAssets.PrefabConfig?.DamageNumber;
            if (!damageNumberPrefab)
                return false;

            damageNumberPrefab.PrewarmPool();
            return true;
        }

        private static PoolType GetPoolTypeFromParent(Transform parent)
        {
            if (!parent) return PoolType.None;
            foreach (KeyValuePair<PoolType, Transform> kvp in pools)
                if (kvp.Value == parent)
                    return kvp.Key;
            return PoolType.None;
        }

        // -----------------------------------------
        // Global Helpers: Prefab spawn w/ offsets
        // -----------------------------------------
        public static void SpawnRandom(
            GameObject objectToSpawn,
            Vector3 spawnPosition,
            PoolType poolType = PoolType.None)
        {
            Spawn(objectToSpawn, spawnPosition,
                Quaternion.Euler(0, 0, Random.Range(0f, 360f)), poolType);
        }

        public static void SpawnRandom(
            GameObject objectToSpawn,
            Vector3 spawnPosition,
            Vector3 offset,
            int offsetDir,
            PoolType poolType = PoolType.None)
        {
            SpawnRandom(objectToSpawn,
                VectorUtilities.PosFromOffSet(spawnPosition, offset, offsetDir),
                poolType);
        }

        public static GameObject SpawnWithYFlip(
            GameObject objectToSpawn,
            Vector3 spawnPosition,
            int rotationDir,
            PoolType poolType = PoolType.None)
        {
            return Spawn(objectToSpawn, spawnPosition,
                Quaternion.Euler(0, rotationDir == 1 ? 0 : 180, 0),
                poolType);
        }

        // Overload for Vector3 offset (individual x,y,z).
        public static GameObject SpawnWithZFlip(
            GameObject objectToSpawn,
            Vector3 spawnPosition,
            Vector3 offset,
            int facingDirection,
            PoolType poolType = PoolType.None)
        {
            Vector3 finalPos =
                VectorUtilities.PosFromOffSet(spawnPosition, offset, facingDirection);

            // Rotate 180 on Z if facing is -1.
            Quaternion spawnRot = Quaternion.Euler(0, 0, facingDirection == -1 ? 180 : 0);
            return Spawn(objectToSpawn, finalPos, spawnRot, poolType);
        }

        // Generic flip that keeps the origin's X rotation and flips on Y by facing direction.
        public static T SpawnWithFlip<T>(
            T objectToSpawn,
            Vector3 spawnPosition,
            Vector3 offset,
            int facingDir,
            Quaternion originRotation,
            PoolType poolType = PoolType.None)
            where T : UnityEngine.Object
        {
            Vector3 finalPos = VectorUtilities.PosFromOffSet(spawnPosition, offset, facingDir);
            float xFlip = originRotation.eulerAngles.x;
            float zFlip = 0f;

            // If facingDir == -1, rotate 180 on Y.
            if (facingDir == -1)
                zFlip = 180f;
            Quaternion spawnRot = Quaternion.Euler(xFlip, zFlip, 0);

            return Spawn(objectToSpawn, finalPos, spawnRot, poolType);
        }

        // Overload for axis + offset usage without random rotation. The final offset is inversed by
        // direction.
        public static GameObject Spawn(
            GameObject objectToSpawn,
            Vector3 spawnPosition,
            Vector3 offset,
            int offsetDir,
            PoolType poolType = PoolType.None)
        {
            return Spawn(objectToSpawn,
                VectorUtilities.PosFromOffSet(spawnPosition, offset, offsetDir), poolType,
                false);
        }

        // -----------------------------------------
        // Return to pool
        // -----------------------------------------
        public static void ReturnObjectToPool(List<GameObject> objects)
        {
            foreach (GameObject obj in objects)
                ReturnObjectToPool(obj);
        }

        public static bool IsObjectTracked(GameObject obj)
        {
            return obj && activeObjects.ContainsKey(obj);
        }

        public static void ReturnObjectToPool(
            GameObject obj,
            bool setParentToPool = false,
            bool allowInactive = false,
            bool notify = true)
        {
            // Inactive objects are ignored by default, so an object already returned, and
            // therefore deactivated, is not enqueued twice.
            if (!obj || (!obj.activeSelf && !allowInactive))
                return;

            PickupSpawnRegistry.RecordReturn(obj, PickupDespawnReason.ReturnedToPool);

            bool endlessDiagnosticsEnabled = EndlessCardCountDiagnostics.Enabled;
            EndlessCardCountDiagnosticContext diagnosticContext = endlessDiagnosticsEnabled
                ? EndlessCardCountDiagnostics.CaptureRuntimeContext()
                : EndlessCardCountDiagnosticContext.Empty;

            if (endlessDiagnosticsEnabled)
                RecordPoolReturnContext(obj, diagnosticContext);

            // Deactivate the object first.
            if (obj.activeSelf)
            {
                if (endlessDiagnosticsEnabled)
                {
                    using EndlessCardCountDiagnostics.DiagnosticScope stage =
                        EndlessCardCountDiagnostics.MeasureScope(
                            EndlessCardCountDiagnosticRoute.PoolReturnSetActive,
                            diagnosticContext);
                    obj.SetActive(false);
                }
                else
                {
                    obj.SetActive(false);
                }
            }

            // Kill all tweens on the object and its children.
            if (endlessDiagnosticsEnabled)
            {
                using EndlessCardCountDiagnostics.DiagnosticScope stage =
                    EndlessCardCountDiagnostics.MeasureScope(
                        EndlessCardCountDiagnosticRoute.PoolReturnKillTweens,
                        diagnosticContext);
                KillAllTweensRecursive(obj.transform);
            }
            else
            {
                KillAllTweensRecursive(obj.transform);
            }

            // Finally, return the object to its pool queue.
            // Clear continuity markers so the next spawn starts fresh.
            ClearTrailHistory(obj, true);

            if (activeObjects.TryGetValue(obj, out ObjectInfo objInfo))
            {
                // setParentToPool is applied after Return, so an object destroyed by
                // RegisterReturnedObject is still reparented in the same frame, since Destroy is
                // deferred.
                Return(obj, objInfo.Object, endlessDiagnosticsEnabled, diagnosticContext, notify);
                if (setParentToPool)
                    SetParentToPool(obj);
            }
            else
            {
                Debug.LogWarning("Trying to return an untracked object to pool: " + obj.name);
            }
        }

        public static void SetParentToPool(GameObject obj, PoolType poolType = PoolType.None)
        {
            // Defaults to the None pool root, not to the root of the pool the object was spawned
            // from.
            obj.transform.SetParent(pools[poolType]);
        }

        // =============================================
        // Return / Recycle
        // =============================================
        private static void Return(
            GameObject obj,
            UnityEngine.Object originalObject,
            bool diagnosticsEnabled,
            EndlessCardCountDiagnosticContext diagnosticContext,
            bool notify)
        {
            // Strip "(Clone)" from the instance name to get the queue key.
            string objectName = obj.name.EndsWith("(Clone)")
                ? obj.name[..^7] // Length - 7 equals substring from 0 to length - 7
                : obj.name;

            // An object with an empty name leaves Return at this point and stays tracked in
            // activeObjects.
            if (string.IsNullOrEmpty(objectName))
                return;

            bool returned = false;
            if (diagnosticsEnabled)
            {
                using EndlessCardCountDiagnostics.DiagnosticScope stage =
                    EndlessCardCountDiagnostics.MeasureScope(
                        EndlessCardCountDiagnosticRoute.PoolReturnRegister,
                        diagnosticContext);
                returned = RegisterReturnedObject(obj, originalObject, objectName, notify);
            }
            else
            {
                returned = RegisterReturnedObject(obj, originalObject, objectName, notify);
            }

            // Eviction runs only after a successful enqueue, never right after a spawn, so a pool
            // that has just been taken from is not trimmed while it is empty.
            if (returned)
            {
                if (diagnosticsEnabled)
                {
                    using EndlessCardCountDiagnostics.DiagnosticScope stage =
                        EndlessCardCountDiagnostics.MeasureScope(
                            EndlessCardCountDiagnosticRoute.PoolReturnLru,
                            diagnosticContext);
                    PoolLRU.TryEvictOldest();
                }
                else
                {
                    PoolLRU.TryEvictOldest();
                }
            }
        }

        private static bool RegisterReturnedObject(
            GameObject obj,
            UnityEngine.Object originalObject,
            string objName,
            bool notify)
        {
            // Tracking is removed before the pool lookup, so an object whose key has been evicted
            // is destroyed and also untracked.
            activeObjects.Remove(obj);
            // notify false returns the object without raising ObjectReturnedToPool.
            if (notify)
                NotifyObjectReturnedToPool(obj);

            if (objectPools.TryGetValue(objName, out Queue<UnityEngine.Object> queue))
            {
                // The stored original object, which may be a Component, is enqueued, so later
                // Spawn<T> calls for that component type still cast.
                queue.Enqueue(originalObject);
                return true;
            }

            if (obj)
            {
                Destroy(obj);
            }

            return false;
        }

        private static void NotifyObjectReturnedToPool(GameObject obj)
        {
            if (ObjectReturnedToPool == null)
                return;

            // Each handler is invoked separately so one throwing subscriber does not stop the rest
            // or break the return.
            foreach (Action<GameObject> handler in ObjectReturnedToPool.GetInvocationList())
            {
                try
                {
                    handler(obj);
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }
        }

        private static void RecordPoolReturnContext(
            GameObject obj,
            EndlessCardCountDiagnosticContext diagnosticContext)
        {
            string details = $"{obj.name};activeObjects={activeObjects.Count};poolKeys={objectPools.Count};" +
                             $"pooled={PoolLRU.TotalPooledCount};activeTweens={GetActiveTweenCountForDiagnostics()}";

            using EndlessCardCountDiagnostics.DiagnosticScope contextScope =
                EndlessCardCountDiagnostics.MeasureScope(
                    EndlessCardCountDiagnosticRoute.PoolReturnContext,
                    details,
                    diagnosticContext);
        }

        private static int GetActiveTweenCountForDiagnostics()
        {
            try
            {
                return DOTween.TotalActiveTweens();
            }
            catch
            {
                return -1;
            }
        }

        public static void DestroyFromPool(string key)
        {
            if (string.IsNullOrEmpty(key))
                return;

            if (!objectPools.TryGetValue(key, out Queue<UnityEngine.Object> queue))
                return;

            // Guard against accidentally destroying pooled objects outside this pool root.
            Transform rootTransform = Instance ? Instance.transform : null;

            // Destroy all pooled (original) objects
            while (queue.Count > 0)
            {
                // Dequeue each object first.
                UnityEngine.Object poolObj = queue.Dequeue();
                if (!poolObj) continue; // Missing/destroyed reference → skip.

                // Branch based on type — GameObject, Component, or something else.
                switch (poolObj)
                {
                    case GameObject go:
                    {
                        if (!go)
                            break;
                        // Objects outside the manager hierarchy are dequeued but not destroyed.
                        // The key is still removed, so those objects are no longer pooled.
                        if (rootTransform && !go.transform.IsChildOf(rootTransform))
                            break;
                        KillAllTweensRecursive(go.transform);
                        Destroy(go);
                        break;
                    }
                    case Component comp:
                    {
                        if (!comp || !comp.gameObject)
                            break;
                        if (rootTransform && !comp.transform.IsChildOf(rootTransform))
                            break;
                        KillAllTweensRecursive(comp.transform);
                        Destroy(comp.gameObject);
                        break;
                    }
                    default:
                    {
                        // Not a GameObject or Component — destroy directly.
                        Destroy(poolObj);
                        break;
                    }
                }
            }

            // Finally, remove the key from the dictionary.
            objectPools.Remove(key);
        }

        private static void KillAllTweensRecursive(Transform root)
        {
            if (!root) return;

            // Handle all components first.
            foreach (Component comp in root.GetComponentsInChildren<Component>(true))
            {
                if (comp)
                    DOTween.Kill(comp, false);
            }

            // Handle the GameObjects belonging to each Transform (targetId = GameObject instanceID).
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t && t.gameObject)
                {
                    // Kill the GameObject itself (targetId = GameObject instanceID).
                    DOTween.Kill(t.gameObject, false);
                }
            }
        }

        private static void HandleRestart()
        {
            PickupSpawnRegistry.Clear(PickupRegistryClearReason.RestartGame);

            // Capture the room name before MoveAllToPool runs.
            // MoveAllToPool → ReturnObjectToPool's TryEvictOldest could
            // prematurely trigger deletion of the CurrentRoom pool.
            string currentRoomName = POBSceneManager.CurrentRoom ? POBSceneManager.CurrentRoom.name : null;

            MoveAllToPool();

            // Explicitly destroy the room's pool.
            // (Re-preloading will restore it later during EnterRoom.)
            if (!string.IsNullOrEmpty(currentRoomName))
                DestroyFromPool(currentRoomName);
        }

        private static void ResetPool()
        {
            MoveAllToPool(false);
            // Active damage numbers are cleared on room exit, since they are not handled by these
            // pools.
            if (DamageNumber.activeInstances != null) DamageNumber.ClearActive();
        }

        public static void ClearPool(PoolType poolType)
        {
            if (!pools.TryGetValue(poolType, out Transform poolRoot))
                return;

            // Snapshots the objects first because ReturnObjectToPool removes entries from
            // activeObjects, which would invalidate the enumeration.
            _tmpKeys.Clear();
            foreach (KeyValuePair<GameObject, ObjectInfo> kvp in activeObjects)
            {
                GameObject go = kvp.Key;
                if (!go || !go.activeInHierarchy || !go.transform.IsChildOf(poolRoot))
                    continue;
                _tmpKeys.Add(go);
            }

            // Sharing _tmpKeys with MoveAllToPool is safe only because neither method is called
            // while the other is iterating.
            foreach (GameObject go in _tmpKeys)
                ReturnObjectToPool(go);
        }

        private static void MoveAllToPool(bool returnAll = true)
        {
            if (returnAll)
                PickupSpawnRegistry.Clear(PickupRegistryClearReason.MenuReturn);

            // Capacity is raised ahead so the snapshot does not reallocate while copying.
            if (_tmpKeys.Capacity < activeObjects.Count)
                _tmpKeys.Capacity = activeObjects.Count;
            _tmpKeys.Clear();

            Transform manager = Instance.transform;

            LoadAssets loadConfig = ConfigLoadSingleton<LoadAssets>.Current;
            foreach (KeyValuePair<GameObject, ObjectInfo> kvp in activeObjects)
            {
                GameObject go = kvp.Key;
                // On a room reset only active objects under the manager are collected. A full
                // return also collects inactive objects and objects outside the manager, but
                // ReturnObjectToPool skips the inactive ones.
                if (!returnAll && (!go ||
                                   !go.activeInHierarchy ||
                                   !go.transform.IsChildOf(manager)))
                {
                    continue;
                }

                if (!returnAll && loadConfig)
                {
                    PoolType poolType = GetPoolTypeFromParent(go.transform.parent);
                    // On a room reset, pool types marked as reset-excluded in the config keep
                    // their active objects.
                    if (loadConfig.IsPoolTypeResetExcluded(poolType))
                        continue;
                }

                _tmpKeys.Add(go);
            }

            // Spawners empty their own spawned sets before their host is returned, so children are
            // requeued while their hosts are still tracked.
            ReturnSpawnedAssetsBeforePoolReturn();

            foreach (GameObject go in _tmpKeys)
                ReturnObjectToPool(go);
        }

        private static void ReturnSpawnedAssetsBeforePoolReturn()
        {
            foreach (GameObject gameObject in _tmpKeys)
            {
                if (!gameObject)
                    continue;

                foreach (PooledAssetSpawner spawner in gameObject.GetComponentsInChildren<PooledAssetSpawner>(true))
                {
                    if (spawner)
                        spawner.ReturnAllSpawned();
                }
            }
        }
    }
}
