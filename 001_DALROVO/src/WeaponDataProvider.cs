/*
 * Serves weapon data assets by weapon id. It merges the WeaponConfig catalog with weapons
 * registered at runtime by owners, and loads catalog weapons asynchronously through an
 * Addressables LRU cache. Concurrent requests for one id share a single load. Assets reported as
 * held by any registered IWeaponDataHolder are kept when the cache is under pressure. Every holder
 * change schedules a single cache trim at the end of the frame. When the cache unloads an asset,
 * the asset is removed from the loaded map and from the config's compatibility registration, which
 * keeps the two in step. All static state is cleared at subsystem registration, so each play
 * session starts empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using DALROVO.CoreSystem;
using DALROVO.ItemData;
using DALROVO.Weapons;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Object = UnityEngine.Object;

namespace DALROVO
{
    /// <summary>
    /// Keeps the set of live weapon data holders. The cache asks this set whether an asset may be
    /// evicted, and every real change to it requests a trim.
    /// </summary>
    internal static class WeaponDataHolderRegistry
    {
        /// <summary>
        /// Uses reference identity, so two holders that compare equal by their own Equals are still
        /// tracked separately, and a holder is removed only by passing the same instance.
        /// </summary>
        private sealed class HolderReferenceComparer : IEqualityComparer<IWeaponDataHolder>
        {
            internal static readonly HolderReferenceComparer Instance = new();

            public bool Equals(IWeaponDataHolder x, IWeaponDataHolder y) => ReferenceEquals(x, y);
            public int GetHashCode(IWeaponDataHolder obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }

        private static readonly HashSet<IWeaponDataHolder> holders = new(HolderReferenceComparer.Instance);

        internal static int HolderCount => holders.Count;

        /// <summary>
        /// Clears holders left over from a previous play session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetForSubsystemRegistration()
        {
            holders.Clear();
        }

        internal static void Register(IWeaponDataHolder holder)
        {
            // Null and duplicate registrations return before a trim is requested.
            if (holder == null || !holders.Add(holder))
                return;

            WeaponDataProvider.RequestTrimAfterHolderChange();
        }

        internal static void Unregister(IWeaponDataHolder holder)
        {
            if (holder == null || !holders.Remove(holder))
                return;

            WeaponDataProvider.RequestTrimAfterHolderChange();
        }

        internal static void NotifyChanged()
        {
            WeaponDataProvider.RequestTrimAfterHolderChange();
        }

        /// <summary>
        /// Scans every holder linearly. It returns true as soon as one holder reports the asset,
        /// and false for a null candidate.
        /// </summary>
        internal static bool IsHeld(WeaponDataSO candidate)
        {
            if (candidate == null)
                return false;

            foreach (var holder in holders)
            {
                if (holder != null && holder.HoldsWeaponData(candidate))
                    return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Entry point for catalog queries, weapon loading and runtime weapon registration. Its
    /// dictionaries are keyed by weapon id with ordinal comparison.
    /// </summary>
    public static class WeaponDataProvider
    {
        /// <summary>
        /// Maximum size passed to the LRU cache base class.
        /// </summary>
        private const int DefaultWeaponDataCacheSize = 64;
        private static readonly WeaponDataCache cache = new(DefaultWeaponDataCacheSize);
        /// <summary>
        /// Weapon id to asset, for both cache-loaded and runtime weapons once they have been
        /// requested.
        /// </summary>
        private static readonly Dictionary<string, WeaponDataSO> loadedWeaponData =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Loads in flight, so a second caller for the same id awaits the first load instead of
        /// starting another.
        /// </summary>
        private static readonly Dictionary<string, AsyncLazy<WeaponDataSO>> pendingLoads =
            new(StringComparer.Ordinal);
        private static readonly Dictionary<string, RuntimeWeaponEntry> runtimeEntries =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Ids registered by each owner, used to remove exactly that owner's weapons on dispose.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> runtimeIdsByOwner =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Set while a trim is pending, which collapses many holder changes into one trim.
        /// </summary>
        private static bool trimScheduled;

        public static IReadOnlyDictionary<string, WeaponDataSO> LoadedWeaponData => loadedWeaponData;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetForSubsystemRegistration()
        {
            loadedWeaponData.Clear();
            pendingLoads.Clear();
            runtimeEntries.Clear();
            runtimeIdsByOwner.Clear();
            trimScheduled = false;
            // Drops all cached entries along with the maps above.
            cache.ClearAll(false);
        }

        /// <summary>
        /// Returns non-null config catalog entries followed by runtime entries, sorted by id with
        /// ordinal comparison. Registration rejects ids already in the config, so a runtime weapon
        /// does not duplicate a config entry that existed at that time.
        /// </summary>
        public static IEnumerable<WeaponCatalogEntry> GetCatalogEntries()
        {
            var config = ConfigInitSingleton<WeaponConfig>.Current;
            IEnumerable<WeaponCatalogEntry> staticCatalog = config != null && config.WeaponCatalog != null
                ? config.WeaponCatalog.Values.Where(entry => entry != null)
                : Enumerable.Empty<WeaponCatalogEntry>();
            IEnumerable<WeaponCatalogEntry> overrideCatalog = Enumerable.Empty<WeaponCatalogEntry>();
            return staticCatalog
                .Concat(runtimeEntries.Values.Select(entry => entry.CatalogEntry))
                .Concat(overrideCatalog)
                .OrderBy(entry => entry.ID, StringComparer.Ordinal);
        }

        /// <summary>
        /// The config catalog is checked before runtime entries. A blank id returns false.
        /// </summary>
        public static bool TryGetEntry(string weaponId, out WeaponCatalogEntry entry)
        {
            entry = null;
            if (string.IsNullOrWhiteSpace(weaponId))
                return false;

            var config = ConfigInitSingleton<WeaponConfig>.Current;
            if (config != null && config.TryGetCatalogEntry(weaponId, out entry))
                return true;

            if (runtimeEntries.TryGetValue(weaponId, out var runtimeEntry))
            {
                entry = runtimeEntry.CatalogEntry;
                return true;
            }

            return false;
        }

        /// <summary>
        /// A loaded entry counts only while its asset is still a live Unity object. A runtime
        /// weapon is found even if it has not yet been copied into loadedWeaponData.
        /// </summary>
        public static bool TryGetLoaded(string weaponId, out WeaponDataSO weaponData)
        {
            weaponData = null;
            if (string.IsNullOrWhiteSpace(weaponId))
                return false;

            if (loadedWeaponData.TryGetValue(weaponId, out weaponData) && weaponData)
                return true;

            if (runtimeEntries.TryGetValue(weaponId, out var runtimeEntry) && runtimeEntry.WeaponData)
            {
                weaponData = runtimeEntry.WeaponData;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Order: return an already loaded asset, fail without a catalog entry, return runtime
        /// weapons directly, fail without an asset reference, join a pending load, or start a new
        /// one.
        /// </summary>
        public static async UniTask<WeaponDataSO> LoadWeaponAsync(string weaponId)
        {
            if (TryGetLoaded(weaponId, out var existing))
            {
                // Marks the cached asset as recently used so the LRU keeps it longer. This happens
                // only when the entry has a usable asset reference.
                if (TryGetEntry(weaponId, out var existingEntry) && existingEntry.HasValidWeaponReference)
                    cache.TryTouchLoaded(existingEntry.WeaponDataReference.AssetGUID);
                return existing;
            }

            if (!TryGetEntry(weaponId, out var entry))
            {
                Debug.LogWarning($"[WeaponDataProvider] Missing weapon catalog entry: {weaponId}");
                return null;
            }

            // Runtime weapons bypass the cache. They are recorded as loaded and registered with
            // the config as soon as they are first requested.
            if (runtimeEntries.TryGetValue(weaponId, out var runtimeEntry))
            {
                loadedWeaponData[weaponId] = runtimeEntry.WeaponData;
                ConfigInitSingleton<WeaponConfig>.Current?.RegisterLoadedWeaponDataForCompatibility(runtimeEntry.WeaponData);
                return runtimeEntry.WeaponData;
            }

            if (!entry.HasValidWeaponReference)
            {
                Debug.LogWarning($"[WeaponDataProvider] Missing WeaponData reference for: {weaponId}");
                return null;
            }

            if (pendingLoads.TryGetValue(weaponId, out var pending))
                return await pending;

            // AsyncLazy runs the factory once for all awaiters. The finally block removes the
            // pending entry after success or failure, so a failed load can be retried later.
            var loadTask = new AsyncLazy<WeaponDataSO>(() => LoadWeaponInternalAsync(entry));
            pendingLoads[weaponId] = loadTask;
            try
            {
                return await loadTask;
            }
            finally
            {
                pendingLoads.Remove(weaponId);
            }
        }

        /// <summary>
        /// Ignores blank ids and duplicates, then loads the rest concurrently. A weapon that fails
        /// to load is skipped rather than stopping the others.
        /// </summary>
        public static async UniTask PreloadWeaponsAsync(IEnumerable<string> weaponIds)
        {
            if (weaponIds == null)
                return;

            await UniTask.WhenAll(
                weaponIds
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .Distinct(StringComparer.Ordinal)
                    .Select(LoadWeaponAsync));
        }

        /// <summary>
        /// Reads the saved weapon statuses from the permanent weapon save key, with an empty list
        /// as the default, and preloads their weapon ids.
        /// </summary>
        public static UniTask PreloadSavedWeaponsForCurrentSlotAsync()
        {
            var savedWeapons = SaveUtilities.LoadPermKey<List<SerializableWeaponDataStatus>>(
                SaveUtilities.WeaponKey,
                new List<SerializableWeaponDataStatus>());
            return PreloadWeaponsAsync(
                savedWeapons?
                    .Select(status => status?.WeaponID)
                    .Where(id => !string.IsNullOrWhiteSpace(id)));
        }

        /// <summary>
        /// Every weapon is validated before anything is stored, so a thrown exception leaves no
        /// partial registration. For example, two weapons sharing an id throw before either is
        /// added. Null or destroyed weapons are dropped first.
        /// </summary>
        public static IDisposable RegisterRuntimeWeapons(
            string ownerId,
            IEnumerable<WeaponDataSO> weapons)
        {
            if (string.IsNullOrWhiteSpace(ownerId))
                throw new ArgumentException("Runtime weapon owner id is required.", nameof(ownerId));
            if (runtimeIdsByOwner.ContainsKey(ownerId))
                throw new InvalidOperationException($"Runtime weapon owner is already registered: {ownerId}");

            var weaponArray = (weapons ?? Enumerable.Empty<WeaponDataSO>())
                .Where(weapon => weapon)
                .ToArray();
            var ownerIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var weapon in weaponArray)
            {
                if (string.IsNullOrWhiteSpace(weapon.ID) || !ownerIds.Add(weapon.ID))
                    throw new InvalidOperationException("Runtime weapons must have unique non-empty ids.");
                // An id clashes if it is already a runtime weapon or an entry in the current
                // config catalog.
                if (runtimeEntries.ContainsKey(weapon.ID) ||
                    (ConfigInitSingleton<WeaponConfig>.Current &&
                     ConfigInitSingleton<WeaponConfig>.Current.TryGetCatalogEntry(weapon.ID, out _)))
                {
                    throw new InvalidOperationException($"Weapon catalog id already exists: {weapon.ID}");
                }
            }

            foreach (var weapon in weaponArray)
            {
                // The catalog entry is built from the weapon asset's own fields. These entries go
                // into runtimeEntries, not into the config catalog.
                var entry = new WeaponCatalogEntry(
                    weapon.ID, weapon.WeaponType, weapon.WeaponSeries, weapon.InitLocked,
                    weapon.Rarity, weapon.UpgradeWeaponId, weapon.TransformWeaponId,
                    true, string.Empty, weapon.NegativeTypes,
                    CatalogStatModifierEntry.FromDictionary(weapon.StatModifiers), null);
                runtimeEntries.Add(weapon.ID, new RuntimeWeaponEntry(entry, weapon));
            }

            // The owner is recorded even with an empty weapon list, so the same owner id cannot
            // register again until the returned handle is disposed.
            runtimeIdsByOwner.Add(ownerId, ownerIds);
            WeaponUnlockState.InvalidateWeaponList();
            return new RuntimeWeaponRegistration(ownerId);
        }

        public static int RuntimeWeaponCount => runtimeEntries.Count;

        /// <summary>
        /// Extra calls while a trim is pending return immediately.
        /// </summary>
        internal static void RequestTrimAfterHolderChange()
        {
            if (trimScheduled)
                return;
            trimScheduled = true;
            TrimAfterHolderChangeAsync().Forget();
        }

        private static async UniTask TrimAfterHolderChangeAsync()
        {
            // Waits until the end of the current frame's player loop. The flag is cleared before
            // trimming, so a request made during the trim schedules a new one.
            await UniTask.Yield(PlayerLoopTiming.LastPostLateUpdate);
            trimScheduled = false;
            cache.TrimToBudget();
        }

        /// <summary>
        /// A null or empty type or rarity filter matches everything. Only pickup candidates that
        /// are currently unlocked are returned.
        /// </summary>
        public static IEnumerable<WeaponCatalogEntry> GetPickupCandidates(
            IReadOnlyCollection<WeaponType> requestedTypes,
            IEnumerable<ItemRarity> requestedRarities)
        {
            var types = requestedTypes ?? Array.Empty<WeaponType>();
            var rarities = requestedRarities?.ToHashSet() ?? new HashSet<ItemRarity>();
            return GetCatalogEntries()
                .Where(entry => entry.PickupCandidate)
                .Where(WeaponUnlockState.IsUnlocked)
                .Where(entry => types.Count == 0 || types.Contains(entry.WeaponType))
                .Where(entry => rarities.Count == 0 || rarities.Contains(entry.Rarity));
        }

        private static async UniTask<WeaponDataSO> LoadWeaponInternalAsync(WeaponCatalogEntry entry)
        {
            // A null or destroyed result is not recorded, and the caller receives null.
            var weaponData = await cache.LoadAsync(entry.WeaponDataReference);
            if (!weaponData)
                return null;

            loadedWeaponData[entry.ID] = weaponData;
            ConfigInitSingleton<WeaponConfig>.Current?.RegisterLoadedWeaponDataForCompatibility(weaponData);
            return weaponData;
        }

        /// <summary>
        /// Called when the cache unloads an asset. Assets without an id are ignored.
        /// </summary>
        private static void UnregisterLoadedWeaponData(WeaponDataSO weaponData)
        {
            if (!weaponData || string.IsNullOrWhiteSpace(weaponData.ID))
                return;

            loadedWeaponData.Remove(weaponData.ID);
            ConfigInitSingleton<WeaponConfig>.Current?.UnregisterLoadedWeaponDataForCompatibility(weaponData.ID);
        }

        /// <summary>
        /// Unknown owners are ignored. Each owned id is removed from every map, including pending
        /// loads, and from the config's compatibility registration. The unlock list is then
        /// invalidated.
        /// </summary>
        private static void UnregisterRuntimeOwner(string ownerId)
        {
            if (!runtimeIdsByOwner.TryGetValue(ownerId, out var ids))
                return;

            foreach (var id in ids)
            {
                runtimeEntries.Remove(id);
                loadedWeaponData.Remove(id);
                pendingLoads.Remove(id);
                ConfigInitSingleton<WeaponConfig>.Current?.UnregisterLoadedWeaponDataForCompatibility(id);
            }

            runtimeIdsByOwner.Remove(ownerId);
            WeaponUnlockState.InvalidateWeaponList();
        }

        private sealed class RuntimeWeaponEntry
        {
            public RuntimeWeaponEntry(WeaponCatalogEntry catalogEntry, WeaponDataSO weaponData)
            {
                CatalogEntry = catalogEntry;
                WeaponData = weaponData;
            }

            public WeaponCatalogEntry CatalogEntry { get; }
            public WeaponDataSO WeaponData { get; }
        }

        /// <summary>
        /// Disposing this handle removes the owner's weapons. Nulling the id makes further Dispose
        /// calls do nothing.
        /// </summary>
        private sealed class RuntimeWeaponRegistration : IDisposable
        {
            private string ownerId;

            public RuntimeWeaponRegistration(string ownerId)
            {
                this.ownerId = ownerId;
            }

            public void Dispose()
            {
                if (ownerId == null)
                    return;

                UnregisterRuntimeOwner(ownerId);
                ownerId = null;
            }
        }

        /// <summary>
        /// Connects the generic LRU cache to this provider. It casts raw assets to WeaponDataSO,
        /// clears provider state on unload, and keeps any asset a registered holder reports.
        /// </summary>
        private sealed class WeaponDataCache : AddressableLRUCache<WeaponDataSO>
        {
            public WeaponDataCache(int maxCacheSize) : base(maxCacheSize)
            {
            }

            protected override bool TryExtract(Object raw, out WeaponDataSO typed)
            {
                typed = raw as WeaponDataSO;
                return typed != null;
            }

            protected override void OnUnload(string key, WeaponDataSO obj)
            {
                UnregisterLoadedWeaponData(obj);
            }

            protected override bool ShouldKeepLoadedUnderCachePressure(WeaponDataSO obj)
            {
                return WeaponDataHolderRegistry.IsHeld(obj);
            }

            /// <summary>
            /// Logs the cache count, maximum, protected count and holder count, which helps tell
            /// whether holders are keeping assets pinned.
            /// </summary>
            protected override void OnCachePressureBlocked(int cacheCount, int maxCacheSize, int protectedCount)
            {
                Debug.LogWarning(
                    $"[WeaponDataProvider] Cache soft limit reached: count={cacheCount}, max={maxCacheSize}, " +
                    $"protected={protectedCount}, holders={WeaponDataHolderRegistry.HolderCount}");
            }
        }
    }
}
