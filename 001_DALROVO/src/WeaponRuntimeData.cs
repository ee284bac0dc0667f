using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using DALROVO.CoreSystem;
using DALROVO.ItemData;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace DALROVO
{
    public static class WeaponModDataProvider
    {
        static readonly ModChannel<AffixCatalogEntry, AffixesDataSO> affixChannel = new ModChannel<AffixCatalogEntry, AffixesDataSO>(
            "affix",
            ResolveAffixEntry,
            entry => entry.HasValidAffixReference,
            entry => entry.ID,
            entry => entry.AffixDataReference.LoadAssetAsync<AffixesDataSO>(),
            LoadEditorAffixFallback);
        static readonly ModChannel<ForgeCatalogEntry, WeaponForgeDataSO> forgeChannel = new ModChannel<ForgeCatalogEntry, WeaponForgeDataSO>(
            "forge",
            ResolveForgeEntry,
            entry => entry.HasValidForgeReference,
            entry => entry.ID,
            entry => entry.ForgeDataReference.LoadAssetAsync<WeaponForgeDataSO>(),
            LoadEditorForgeFallback);

        public static IReadOnlyDictionary<string, AffixesDataSO> LoadedAffixes => affixChannel.Loaded;
        public static IReadOnlyDictionary<string, WeaponForgeDataSO> LoadedForges => forgeChannel.Loaded;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetForSubsystemRegistration()
        {
            ReleaseAll();
        }

        public static IEnumerable<AffixCatalogEntry> GetAffixCatalogEntries()
        {
            var config = ConfigInitSingleton<WeaponConfig>.Current;
            if (!config || config.AffixCatalog == null)
                return Enumerable.Empty<AffixCatalogEntry>();
            return config.AffixCatalog.Values.Where(entry => entry != null);
        }

        public static IEnumerable<ForgeCatalogEntry> GetForgeCatalogEntries()
        {
            var config = ConfigInitSingleton<WeaponConfig>.Current;
            if (!config || config.ForgeCatalog == null)
                return Enumerable.Empty<ForgeCatalogEntry>();
            return config.ForgeCatalog.Values.Where(entry => entry != null);
        }

        public static IEnumerable<string> GetAffixIds() => GetAffixCatalogEntries()
            .Select(entry => entry.ID)
            .Where(id => !string.IsNullOrWhiteSpace(id));

        public static IEnumerable<string> GetForgeIds() => GetForgeCatalogEntries()
            .Select(entry => entry.ID)
            .Where(id => !string.IsNullOrWhiteSpace(id));

        public static bool TryGetAffixEntry(string affixId, out AffixCatalogEntry entry)
        {
            entry = null;
            var config = ConfigInitSingleton<WeaponConfig>.Current;
            return !string.IsNullOrWhiteSpace(affixId) &&
                   config &&
                   config.AffixCatalog != null &&
                   config.AffixCatalog.TryGetValue(affixId, out entry) &&
                   entry != null;
        }

        public static bool TryGetForgeEntry(string forgeId, out ForgeCatalogEntry entry)
        {
            entry = null;
            var config = ConfigInitSingleton<WeaponConfig>.Current;
            return !string.IsNullOrWhiteSpace(forgeId) &&
                   config &&
                   config.ForgeCatalog != null &&
                   config.ForgeCatalog.TryGetValue(forgeId, out entry) &&
                   entry != null;
        }

        public static bool TryGetLoadedAffix(string affixId, out AffixesDataSO affix) => affixChannel.TryGetLoaded(affixId, out affix);

        public static bool TryGetLoadedForge(string forgeId, out WeaponForgeDataSO forge) => forgeChannel.TryGetLoaded(forgeId, out forge);

        public static async UniTask<AffixesDataSO> LoadAffixAsync(string affixId) => await affixChannel.LoadAsync(affixId);

        public static async UniTask<WeaponForgeDataSO> LoadForgeAsync(string forgeId) => await forgeChannel.LoadAsync(forgeId);

        public static async UniTask PreloadAffixesAsync(IEnumerable<string> affixIds) => await affixChannel.PreloadAsync(affixIds);

        public static async UniTask PreloadForgesAsync(IEnumerable<string> forgeIds) => await forgeChannel.PreloadAsync(forgeIds);

        public static UniTask PreloadWeaponModsAsync(WeaponModIdSet ids)
        {
            if (ids == null)
                return UniTask.CompletedTask;
            return UniTask.WhenAll(
                PreloadAffixesAsync(ids.AffixIds),
                PreloadForgesAsync(ids.ForgeIds));
        }

        public static async UniTask EnsureAffixPoolReadyAsync(WeaponSeries weaponSeries)
        {
            var config = ConfigInitSingleton<WeaponConfig>.Current;
            if (!config || config.AffixCatalog == null)
                return;
            var ids = GetAffixCatalogEntries()
                .Where(entry => entry.AppliesToSeries(weaponSeries))
                .Select(entry => entry.ID);
            await affixChannel.EnsureSeriesReadyAsync(weaponSeries, ids);
        }

        public static async UniTask EnsureForgePoolReadyAsync(WeaponSeries weaponSeries)
        {
            var config = ConfigInitSingleton<WeaponConfig>.Current;
            if (!config || config.ForgeCatalog == null)
                return;
            var ids = GetForgeCatalogEntries()
                .Where(entry => entry.AppliesToSeries(weaponSeries))
                .Select(entry => entry.ID);
            await forgeChannel.EnsureSeriesReadyAsync(weaponSeries, ids);
        }

        public static async UniTask EnsureAllAffixesReadyAsync()
        {
            var config = ConfigInitSingleton<WeaponConfig>.Current;
            if (!config || config.AffixCatalog == null)
                return;
            await affixChannel.EnsureAllReadyAsync(GetAffixIds());
        }

        public static async UniTask EnsureAllForgesReadyAsync()
        {
            var config = ConfigInitSingleton<WeaponConfig>.Current;
            if (!config || config.ForgeCatalog == null)
                return;
            await forgeChannel.EnsureAllReadyAsync(GetForgeIds());
        }

        public static UniTask PreloadSavedWeaponModsForCurrentSlotAsync()
        {
            var savedWeapons = SaveUtilities.LoadPermKey(
                SaveUtilities.WeaponKey,
                new List<SerializableWeaponDataStatus>());
            return PreloadWeaponModsAsync(WeaponModIdSet.FromSavedWeapons(savedWeapons));
        }

        public static IEnumerable<AffixesDataSO> GetLoadedAffixesForSeries(WeaponSeries weaponSeries) =>
            affixChannel.Loaded.Values.Where(affix =>
                affix && AppliesToSeries(affix, weaponSeries));

        public static IEnumerable<WeaponForgeDataSO> GetLoadedForgesForSeries(WeaponSeries weaponSeries) =>
            forgeChannel.Loaded.Values.Where(forge =>
                forge && AppliesToSeries(forge, weaponSeries));

        public static bool HasForgeCandidate(WeaponSeries weaponSeries, IEnumerable<string> excludedForgeIds)
        {
            var excluded = excludedForgeIds?
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToHashSet(StringComparer.Ordinal) ?? new HashSet<string>(StringComparer.Ordinal);
            return GetForgeCatalogEntries().Any(entry =>
                entry.AppliesToSeries(weaponSeries) && !excluded.Contains(entry.ID));
        }

        static bool AppliesToSeries(AffixesDataSO affix, WeaponSeries weaponSeries)
        {
            if (!TryGetAffixEntry(affix.ID, out AffixCatalogEntry entry))
                return affix.AppliesToSeries(weaponSeries);
            return entry.AppliesToSeries(weaponSeries);
        }

        static bool AppliesToSeries(WeaponForgeDataSO forge, WeaponSeries weaponSeries)
        {
            if (!TryGetForgeEntry(forge.ID, out ForgeCatalogEntry entry))
                return forge.AppliesToSeries(weaponSeries);
            return entry.AppliesToSeries(weaponSeries);
        }

        static AffixCatalogEntry ResolveAffixEntry(string affixId) => TryGetAffixEntry(affixId, out AffixCatalogEntry entry) ? entry : null;

        static ForgeCatalogEntry ResolveForgeEntry(string forgeId) => TryGetForgeEntry(forgeId, out ForgeCatalogEntry entry) ? entry : null;

        static void ReleaseAll()
        {
            affixChannel.ReleaseAll();
            forgeChannel.ReleaseAll();
        }

        static AffixesDataSO LoadEditorAffixFallback(AffixCatalogEntry entry) =>
#if UNITY_EDITOR
            UnityEditor.AssetDatabase.LoadAssetAtPath<AffixesDataSO>(UnityEditor.AssetDatabase.GUIDToAssetPath(entry.AffixDataReference.AssetGUID));
#else
            null;
#endif

        static WeaponForgeDataSO LoadEditorForgeFallback(ForgeCatalogEntry entry) =>
#if UNITY_EDITOR
            UnityEditor.AssetDatabase.LoadAssetAtPath<WeaponForgeDataSO>(UnityEditor.AssetDatabase.GUIDToAssetPath(entry.ForgeDataReference.AssetGUID));
#else
            null;
#endif

        sealed class ModChannel<TEntry, TAsset> where TEntry : class where TAsset : UnityEngine.Object
        {
            readonly string kind;
            readonly Func<string, TEntry> resolveEntry;
            readonly Func<TEntry, bool> hasValidReference;
            readonly Func<TEntry, string> getId;
            readonly Func<TEntry, AsyncOperationHandle<TAsset>> startLoad;
            readonly Func<TEntry, TAsset> loadEditorFallback;
            readonly Dictionary<string, TAsset> loaded = new Dictionary<string, TAsset>(StringComparer.Ordinal);
            readonly Dictionary<string, AsyncOperationHandle<TAsset>> handles = new Dictionary<string, AsyncOperationHandle<TAsset>>(StringComparer.Ordinal);
            readonly Dictionary<string, AsyncLazy<TAsset>> pendingLoads = new Dictionary<string, AsyncLazy<TAsset>>(StringComparer.Ordinal);
            readonly HashSet<WeaponSeries> readySeries = new HashSet<WeaponSeries>();
            bool allReady;
            int generation;

            internal ModChannel(
                string kind,
                Func<string, TEntry> resolveEntry,
                Func<TEntry, bool> hasValidReference,
                Func<TEntry, string> getId,
                Func<TEntry, AsyncOperationHandle<TAsset>> startLoad,
                Func<TEntry, TAsset> loadEditorFallback)
            {
                this.kind = kind;
                this.resolveEntry = resolveEntry;
                this.hasValidReference = hasValidReference;
                this.getId = getId;
                this.startLoad = startLoad;
                this.loadEditorFallback = loadEditorFallback;
            }

            internal IReadOnlyDictionary<string, TAsset> Loaded => loaded;

            internal bool TryGetLoaded(string id, out TAsset asset)
            {
                asset = null;
                return !string.IsNullOrWhiteSpace(id) &&
                       loaded.TryGetValue(id, out asset) &&
                       asset != null;
            }

            internal async UniTask<TAsset> LoadAsync(string id)
            {
                if (TryGetLoaded(id, out TAsset existing))
                    return existing;

                TEntry entry = resolveEntry(id);
                if (entry == null || !hasValidReference(entry))
                {
                    Debug.LogWarning($"[WeaponModDataProvider] Missing {kind} catalog entry: {id}");
                    return null;
                }

                if (pendingLoads.TryGetValue(id, out AsyncLazy<TAsset> pendingLoad))
                    return await pendingLoad;

                int loadGeneration = generation;
                pendingLoad = new AsyncLazy<TAsset>(() => LoadInternalAsync(entry, loadGeneration));
                pendingLoads[id] = pendingLoad;
                try
                {
                    return await pendingLoad;
                }
                finally
                {
                    if (pendingLoads.TryGetValue(id, out AsyncLazy<TAsset> current) && current == pendingLoad)
                        pendingLoads.Remove(id);
                }
            }

            internal async UniTask<bool> PreloadAsync(IEnumerable<string> ids)
            {
                if (ids == null)
                    return true;
                UniTask<TAsset>[] loadTasks = ids
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .Distinct(StringComparer.Ordinal)
                    .Select(LoadAsync)
                    .ToArray();
                if (loadTasks.Length == 0)
                    return true;
                var assets = await UniTask.WhenAll(loadTasks);
                return assets.All(asset => asset != null);
            }

            internal async UniTask EnsureSeriesReadyAsync(WeaponSeries series, IEnumerable<string> ids)
            {
                if (allReady || readySeries.Contains(series))
                    return;
                if (await PreloadAsync(ids))
                    readySeries.Add(series);
            }

            internal async UniTask EnsureAllReadyAsync(IEnumerable<string> ids)
            {
                if (allReady)
                    return;
                if (await PreloadAsync(ids))
                    allReady = true;
            }

            internal void RegisterLoaded(string id, TAsset asset) => loaded[id] = asset;

            internal void ReleaseAll()
            {
                generation++;
                foreach (var handle in handles.ToArray())
                    ReleaseHandle(handle.Key, handle.Value);
                loaded.Clear();
                pendingLoads.Clear();
                readySeries.Clear();
                allReady = false;
            }

            async UniTask<TAsset> LoadInternalAsync(
                TEntry entry,
                int loadGeneration)
            {
                string id = getId(entry);
                TAsset editorAsset = loadEditorFallback(entry);
                if (editorAsset != null)
                {
                    if (loadGeneration != generation)
                        return null;
                    loaded[id] = editorAsset;
                    return editorAsset;
                }

                AsyncOperationHandle<TAsset> handle;
                try
                {
                    handle = startLoad(entry);
                }
                catch (Exception exception)
                {
                    Debug.LogWarning(
                        $"[WeaponModDataProvider] Failed to start {kind} load: {id}, " +
                        $"error={exception.Message}");
                    return null;
                }
                if (handles.TryGetValue(id, out AsyncOperationHandle<TAsset> previousHandle))
                    ReleaseHandle(id, previousHandle);
                handles[id] = handle;
                try
                {
                    await handle.Task;
                }
                catch (Exception exception)
                {
                    ReleaseHandle(id, handle);
                    Debug.LogWarning(
                        $"[WeaponModDataProvider] Failed to load {kind}: {id}, " +
                        $"error={exception.Message}");
                    return null;
                }
                if (handle.Status != AsyncOperationStatus.Succeeded || handle.Result == null)
                {
                    ReleaseHandle(id, handle);
                    Debug.LogWarning($"[WeaponModDataProvider] Failed to load {kind}: {id}");
                    return null;
                }
                if (loadGeneration != generation)
                {
                    ReleaseHandle(id, handle);
                    return null;
                }
                loaded[id] = handle.Result;
                return handle.Result;
            }

            void ReleaseHandle(string id, AsyncOperationHandle<TAsset> handle)
            {
                if (handles.TryGetValue(id, out AsyncOperationHandle<TAsset> currentHandle) &&
                    currentHandle.Equals(handle))
                {
                    handles.Remove(id);
                }
                if (handle.IsValid())
                    Addressables.Release(handle);
            }
        }
    }

    public sealed class WeaponModIdSet
    {
        public IReadOnlyList<string> AffixIds { get; }
        public IReadOnlyList<string> ForgeIds { get; }

        public WeaponModIdSet(IEnumerable<string> affixIds, IEnumerable<string> forgeIds)
        {
            AffixIds = NormalizeIds(affixIds);
            ForgeIds = NormalizeIds(forgeIds);
        }

        public static WeaponModIdSet FromSavedWeapons(IEnumerable<SerializableWeaponDataStatus> savedWeapons)
        {
            if (savedWeapons == null)
                return new WeaponModIdSet(Array.Empty<string>(), Array.Empty<string>());
            return new WeaponModIdSet(
                savedWeapons.SelectMany(status => status?.AffixesIDs ?? new List<string>()),
                savedWeapons.SelectMany(status => status?.ForgeIDs ?? new List<string>()));
        }

        static IReadOnlyList<string> NormalizeIds(IEnumerable<string> ids)
        {
            return ids?
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(id => id, StringComparer.Ordinal)
                .ToArray() ?? Array.Empty<string>();
        }
    }
}
