/*
 * Loads, caches and exposes the game's Addressables content: a type-keyed asset cache filled by
 * label, derived buff and talent lookups, config assets, and instantiated manager, player and
 * vision prefabs. Startup is split into stages, each wrapped in an AsyncLazy so its core method
 * runs once and every caller awaits the same task. Stages await their prerequisites first: player
 * runtime waits on run-start data, which waits on gameplay configs, which wait on the
 * menu-critical stage. Menu-critical steps run under a per-step timeout and turn failures into
 * MenuStartupDegraded instead of throwing, while later stages let exceptions reach their awaiters.
 * Individual configs are also deduplicated by key, so overlapping stages load each one only once.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using Cysharp.Threading.Tasks;
using DALROVO.BuffSystem;
using DALROVO.Item;
using System.Threading;

namespace DALROVO
{
    /// <summary>
    /// All state is static and shared for the whole process; ClearAll and Clear&lt;T&gt; only empty
    /// the type-keyed cache, not the buff, talent or config-task dictionaries.
    /// </summary>
    public static class POBAssets
    {
        /// <summary>
        /// The outer key is the generic T used when an asset was loaded or registered, and the
        /// inner key is the prefixed name from GetAssetKey, so lookups must use that same T.
        /// </summary>
        static readonly Dictionary<Type, Dictionary<string, UnityEngine.Object>> _cache = new();
        /// <summary>
        /// Filled only by LoadBuffs; the first BuffData seen for a BuffType wins and later ones are
        /// only logged.
        /// </summary>
        static readonly Dictionary<BuffType, BuffData> buffByType = new();
        /// <summary>
        /// Filled only by LoadTalents, with the same first-wins rule on talent ID.
        /// </summary>
        static readonly Dictionary<string, TalentDataSO> talentById = new();
        /// <summary>
        /// Applied separately to each step by RunMenuStartupStepAsync using a realtime delay, so
        /// the game's time scale does not stretch it.
        /// </summary>
        static float menuStartupStepTimeoutSeconds = 30f;
        /// <summary>
        /// Becomes true when any menu startup step or startup component init fails or times out;
        /// nothing in this class sets it back to false.
        /// </summary>
        public static bool MenuStartupDegraded { get; private set; }

        /// <summary>
        /// Each AsyncLazy starts its core method the first time its Task is read and hands the same
        /// task to every later caller, so a stage runs at most once no matter how many entry points
        /// request it.
        /// </summary>
        static readonly AsyncLazy menuCriticalLoad = new AsyncLazy(LoadMenuCriticalCoreAsync);
        static readonly AsyncLazy deferredStartupConfigsLoad = new AsyncLazy(LoadDeferredStartupConfigsCoreAsync);
        static readonly AsyncLazy deferredStartupLoad = new AsyncLazy(LoadDeferredStartupCoreAsync);
        static readonly AsyncLazy weaponCatalogLoad = new AsyncLazy(LoadWeaponCatalogCoreAsync);
        static readonly AsyncLazy gameplayConfigDataLoad = new AsyncLazy(LoadGameplayConfigDataCoreAsync);
        static readonly AsyncLazy runStartDataLoad = new AsyncLazy(LoadRunStartDataCoreAsync);
        static readonly AsyncLazy playerRuntimeLoad = new AsyncLazy(LoadPlayerRuntimeCoreAsync);
        static readonly AsyncLazy runStartRuntimeLoad = new AsyncLazy(LoadRunStartRuntimeCoreAsync);
        static readonly AsyncLazy gameplayDataLoad = new AsyncLazy(LoadGameplayDataCoreAsync);
        static readonly AsyncLazy gameplayRuntimeLoad = new AsyncLazy(LoadGameplayRuntimeCoreAsync);
        static readonly AsyncLazy catBarItemAssetsLoad = new AsyncLazy(LoadCatBarItemAssetsCoreAsync);
        static readonly AsyncLazy catBarAssetsLoad = new AsyncLazy(LoadCatBarAssetsCoreAsync);

        #region Base methods

        /// <summary>
        /// Read-only only at the outer level; the inner dictionaries are the live instances that
        /// loads keep writing into.
        /// </summary>
        public static IReadOnlyDictionary<Type, Dictionary<string, UnityEngine.Object>> Cache => _cache;

        /// <summary>
        /// Resolves the label to resource locations, loads them all in one batch, and stores each
        /// non-null result under its prefixed key.
        /// </summary>
        public static async UniTask LoadAssetsDirectByLabel<T>(string label) where T : UnityEngine.Object
        {
            Type type = typeof(T);

            // The dictionary for this type is created before the first await, so concurrent loads
            // of the same T write into one shared dictionary.
            if (!_cache.TryGetValue(type, out var mainDict))
            {
                mainDict = new Dictionary<string, UnityEngine.Object>();
                _cache[type] = mainDict;
            }

            // Locations are filtered by typeof(T), so a label shared by several asset types, as
            // the cat bar label is for items and recipes, yields only the T assets on each call.
            var locationsHandle = Addressables.LoadResourceLocationsAsync(label, typeof(T));
            await locationsHandle.Task;

            var locations = locationsHandle.Result;

            var loadHandle = Addressables.LoadAssetsAsync<T>(locations, null, true);
            await loadHandle.Task;

            // Results are read by index, relying on the loaded list lining up with the location
            // list.
            for (int i = 0; i < locations.Count; i++)
            {
                T asset = loadHandle.Result[i];
                if (asset == null) continue;

                // Example: an asset named "Poison" loaded as BuffData is stored under
                // "BuffData_Poison".
                string assetKey = GetAssetKey<T>(asset.name);

                // Duplicate names for the same T, within or across labels, overwrite: the last one
                // written stays, after a warning.
                if (mainDict.ContainsKey(assetKey))
                {
                    Debug.LogWarning($"[LoadAssetsDirectByLabel] Duplicate asset name '{assetKey}' detected.");
                }

                mainDict[assetKey] = asset;
            }
        }

        /// <summary>
        /// Manual insertion into the cache that label loads use, with the same key prefix and the
        /// same overwrite-with-warning rule, so a registered asset is visible to GetAll&lt;T&gt;
        /// and TryGet.
        /// </summary>
        public static void RegisterAsset<T>(string rawName, T asset) where T : UnityEngine.Object
        {
            Type type = typeof(T);
            string key = GetAssetKey<T>(rawName);

            if (!_cache.TryGetValue(type, out var dict))
            {
                dict = new Dictionary<string, UnityEngine.Object>();
                _cache[type] = dict;
            }

            if (dict.ContainsKey(key))
            {
                Debug.LogWarning($"[RegisterAsset] Duplicate asset key '{key}' detected. Overwriting.");
            }

            dict[key] = asset;

        }

        /// <summary>
        /// Returns an empty sequence if T was never loaded or registered; otherwise a lazy cast
        /// over the live dictionary, which reflects whatever entries exist when it is enumerated.
        /// </summary>
        public static IEnumerable<T> GetAll<T>() where T : UnityEngine.Object
        {
            if (_cache.TryGetValue(typeof(T), out var dict))
            {
                return dict.Values.Cast<T>();
            }

            return Enumerable.Empty<T>();
        }


        /// <summary>
        /// Each failure path (no dictionary for T, no such key, wrong runtime type) logs a warning
        /// and returns false with asset left null.
        /// </summary>
        static bool TryGet<T>(string rawName, out T asset) where T : UnityEngine.Object
        {
            string assetKey = GetAssetKey<T>(rawName);
            asset = default;

            if (!_cache.TryGetValue(typeof(T), out var dict))
            {
                Debug.LogWarning($"[LoadAssets] No cache for type {typeof(T).Name}");
                return false;
            }

            if (!dict.TryGetValue(assetKey, out var boxedAsset))
            {
                Debug.LogWarning($"[LoadAssets] No asset found with key {assetKey}");
                return false;
            }

            if (boxedAsset is not T typedAsset)
            {
                Debug.LogWarning($"[LoadAssets] Asset with key {assetKey} is not of type {typeof(T).Name}");
                return false;
            }

            asset = typedAsset;
            return true;
        }


        /// <summary>
        /// Example: T = CatBarItem with rawName "Milk" gives "CatBarItem_Milk"; callers pass the
        /// bare asset name and this adds the prefix.
        /// </summary>
        static string GetAssetKey<T>(string rawName) where T : UnityEngine.Object
        {
            return $"{typeof(T).Name}_{rawName}";
        }

        /// <summary>
        /// Dropping a type's dictionary leaves buffByType, buffBySeries and talentById intact, and
        /// the stage AsyncLazies will not load it again.
        /// </summary>
        public static void Clear<T>() where T : UnityEngine.Object
        {
            _cache.Remove(typeof(T));
        }

        public static void ClearAll() => _cache.Clear();

        public static IEnumerable<CatBarItem> GetAllCatBarItems() => GetAll<CatBarItem>();
        public static IEnumerable<CatBarRecipe> GetAllCatBarRecipes() => GetAll<CatBarRecipe>();

        public static bool TryGetCatBarItem(string rawName, out CatBarItem catBarItem) => TryGet(rawName, out catBarItem);

        #endregion

        #region Configs

        /// <summary>
        /// Resolved on every access; every stage reads its labels, references and prefab lists from
        /// this object.
        /// </summary>
        static LoadAssets loadAssets => ConfigLoadSingleton<LoadAssets>.Current;

        public static WeaponConfig WeaponConfig => WeaponConfig.Current;

        public static CardConfig CardConfig => CardConfig.Current;

        public static RelicConfig RelicConfig => RelicConfig.Current;

        public static DroneConfig DroneConfig => DroneConfig.Current;

        public static POBPrefabConfig PrefabConfig => POBPrefabConfig.Current;

        public static PickupConfig PickupConfig => PickupConfig.Current;

        public static ButtonUIConfig ButtonUIConfig => ButtonUIConfig.Current;

        public static SelectorConfig SelectorConfig => SelectorConfig.Current;

        public static StatForgeConfig StatForgeConfig => StatForgeConfig.Current;

        public static TextConfig TextConfig => TextConfig.Current;

        /// <summary>
        /// Set by LoadPrefabs from the loaded start-scene asset; it stays null until the
        /// menu-critical stage reaches that step, and also if that step fails.
        /// </summary>
        public static Room StartScreenRoom { get; private set; }

        public static bool NewVersionAvailable { get; private set; }

        public static IReadOnlyDictionary<BuffType, BuffData> BuffByType => buffByType;

        /// <summary>
        /// Each BuffData is appended once for each series it declares, so one buff can appear in
        /// several lists.
        /// </summary>
        static readonly Dictionary<BuffSeries, List<BuffData>> buffBySeries = new();

        public static IReadOnlyDictionary<BuffSeries, List<BuffData>> BuffBySeries => buffBySeries;

        public static IReadOnlyDictionary<string, TalentDataSO> TalentById => talentById;

        public static void SetNewVersion(bool newVersion)
        {
            NewVersionAvailable = newVersion;
        }

        #region Multi Instance Load

        /// <summary>
        /// The external cancellation lets the menu-step timeout abandon the wait, and the explicit
        /// check keeps StartScreenRoom from being set after cancellation.
        /// </summary>
        static async UniTask LoadPrefabs(CancellationToken cancellationToken = default)
        {
            await ProfileTask(loadAssets.StartScene, async () =>
            {
                var startSceneRoomTask = loadAssets.StartScene.LoadAssetAsync().Task;
                await startSceneRoomTask.AsUniTask().AttachExternalCancellation(cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                // Takes the first Room in the loaded asset's hierarchy; if there is none,
                // GetComponentInChildren returns null and StartScreenRoom stays null without an
                // error.
                StartScreenRoom = startSceneRoomTask.Result.GetComponentInChildren<Room>();
            });
        }

        /// <summary>
        /// Used by the gameplay data stage; going through the cat bar AsyncLazy means it shares
        /// work with direct EnsureCatBarAssetsReadyAsync callers.
        /// </summary>
        static UniTask LoadCatBarAssets()
        {
            return EnsureCatBarAssetsReadyAsync();
        }

        static UniTask LoadCatBarItemAssetsCoreAsync()
        {
            return LoadAssetsDirectByLabel<CatBarItem>(loadAssets.CatBarAssetsLabel);
        }

        /// <summary>
        /// Items go through their own lazy, so an earlier EnsureCatBarItemAssetsReadyAsync call is
        /// reused, while recipes load in parallel from the same label under their own type key.
        /// </summary>
        static async UniTask LoadCatBarAssetsCoreAsync()
        {
            await UniTask.WhenAll(
                EnsureCatBarItemAssetsReadyAsync(),
                LoadAssetsDirectByLabel<CatBarRecipe>(loadAssets.CatBarAssetsLabel));
        }

        /// <summary>
        /// Reached only through the run-start AsyncLazy, which matters because buffBySeries lists
        /// are appended to here, not rebuilt.
        /// </summary>
        static async UniTask LoadBuffs()
        {

            await LoadAssetsDirectByLabel<BuffData>(loadAssets.BuffLabel);
            // GetAll reads the whole BuffData cache, so buffs added earlier through RegisterAsset
            // are indexed too.
            var allBuffs = GetAll<BuffData>();
            foreach (var buff in allBuffs)
            {
                if (!buffByType.TryAdd(buff.BuffType, buff))
                {
                    Debug.LogWarning($"Duplicate BuffType: {buff.BuffType}  in {buff.name}");
                }

                // A null series array is treated as empty, so such a buff is indexed by type only.
                BuffSeries[] series = buff.BuffSeries ?? Array.Empty<BuffSeries>();

                foreach (var t in series)
                {
                    if (!buffBySeries.TryGetValue(t, out var list))
                        buffBySeries[t] = list = new List<BuffData>(8);

                    list.Add(buff);
                }

                // InitMod is called on every loaded buff, including ones whose BuffType was a
                // duplicate.
                buff.InitMod();
            }
        }

        /// <summary>
        /// Same pattern as LoadBuffs, keyed by talent ID; on a duplicate ID the first talent is
        /// kept and the rest are logged.
        /// </summary>
        static async UniTask LoadTalents()
        {

            await LoadAssetsDirectByLabel<TalentDataSO>(loadAssets.TalentLabel);
            var allTalents = GetAll<TalentDataSO>();
            foreach (var talent in allTalents)
            {
                if (!talentById.TryAdd(talent.ID, talent))
                {
                    Debug.LogWarning($"Duplicate TalentID: {talent.ID} in {talent.name}");
                }
            }
        }


        /// <summary>
        /// Full sequential load: menu-critical, then deferred startup, then gameplay runtime, which
        /// pulls in gameplay configs, run-start data, gameplay data and the player in dependency
        /// order.
        /// </summary>
        public static async UniTask LoadConfigs()
        {
            await LoadMenuCriticalAsync();
            await LoadDeferredStartupAsync();
            await EnsureGameplayRuntimeReadyAsync();

        }

        /// <summary>
        /// Fire-and-forget entry; Forget leaves the caller nothing to await, so the core method
        /// catches and logs any exception itself.
        /// </summary>
        public static void WarmGameplayDataInBackground()
        {
            WarmGameplayDataInBackgroundCoreAsync().Forget();
        }

        static async UniTaskVoid WarmGameplayDataInBackgroundCoreAsync()
        {
            try
            {
                await EnsureGameplayDataReadyAsync();
            }
            catch (Exception e)
            {
                Debug.LogError($"[Assets] Background gameplay data load failed: {e.Message}\n{e.StackTrace}");
            }
        }

        public static void WarmRunStartDataInBackground()
        {
            WarmRunStartDataInBackgroundCoreAsync().Forget();
        }

        /// <summary>
        /// Deferred startup configs are awaited before run-start data, so both config groups are in
        /// place when this finishes; failures are only logged.
        /// </summary>
        static async UniTaskVoid WarmRunStartDataInBackgroundCoreAsync()
        {
            try
            {
                await StartupLoadingProfiler.ProfileAsync("RunStartWarmupBackground", async () =>
                {
                    await LoadDeferredStartupConfigsAsync();
                    await EnsureRunStartDataReadyAsync();
                });
            }
            catch (Exception e)
            {
                Debug.LogError($"[Assets] Background run start data warmup failed: {e.Message}\n{e.StackTrace}");
            }
        }

        /// <summary>
        /// These Load and Ensure methods only return the shared lazy task; awaiting any of them
        /// starts that stage and its prerequisites if they have not started yet.
        /// </summary>
        public static UniTask LoadMenuCriticalAsync()
        {
            return menuCriticalLoad.Task;
        }

        public static UniTask LoadDeferredStartupConfigsAsync()
        {
            return deferredStartupConfigsLoad.Task;
        }

        public static UniTask LoadDeferredStartupAsync()
        {
            return deferredStartupLoad.Task;
        }

        public static UniTask EnsureWeaponCatalogReadyAsync()
        {
            return weaponCatalogLoad.Task;
        }

        public static UniTask EnsureGameplayConfigDataReadyAsync()
        {
            return gameplayConfigDataLoad.Task;
        }

        public static UniTask EnsureRunStartDataReadyAsync()
        {
            return runStartDataLoad.Task;
        }

        public static UniTask EnsurePlayerRuntimeReadyAsync()
        {
            return playerRuntimeLoad.Task;
        }

        public static UniTask EnsureRunStartRuntimeReadyAsync()
        {
            return runStartRuntimeLoad.Task;
        }

        public static UniTask EnsureGameplayDataReadyAsync()
        {
            return gameplayDataLoad.Task;
        }

        public static UniTask EnsureGameplayRuntimeReadyAsync()
        {
            return gameplayRuntimeLoad.Task;
        }

        public static UniTask EnsureCatBarItemAssetsReadyAsync()
        {
            return catBarItemAssetsLoad.Task;
        }

        public static UniTask EnsureCatBarAssetsReadyAsync()
        {
            return catBarAssetsLoad.Task;
        }


        /// <summary>
        /// Order matters: menu-critical configs load first, then the start scene and managers in
        /// parallel, then vision prefabs. Every item is wrapped in RunMenuStartupStepAsync, so an
        /// item that fails or hangs marks startup degraded and the stage still completes.
        /// </summary>
        static async UniTask LoadMenuCriticalCoreAsync()
        {
            await StartupLoadingProfiler.ProfileAsync("MenuCritical", async () =>
            {
                // Base configs are filtered to the menu-critical group, and each step is labelled
                // by its config's GUID for logging.
                await StartupLoadingProfiler.ProfileAsync("BaseConfigs", () =>
                {
                    return UniTask.WhenAll(
                        loadAssets.BaseConfigs
                            .Where(IsMenuCriticalConfig)
                            .Select(reference => RunMenuStartupStepAsync(reference.AssetGUID, ct => LoadAndInitConfig(reference, ct))));
                });

                await UniTask.WhenAll(
                    StartupLoadingProfiler.ProfileAsync("StartScene", () => RunMenuStartupStepAsync("StartScene", LoadPrefabs)),
                    StartupLoadingProfiler.ProfileAsync("Managers", LoadMenuCriticalManagersAsync));

                await StartupLoadingProfiler.ProfileAsync("Vision", () =>
                {
                    return UniTask.WhenAll(
                        loadAssets.Vision.Select(info => RunMenuStartupStepAsync(info.AssetGUID, ct => LoadAndInstantiateAsync(info, null, ct))));
                });
            });
            // Runs after the profiled block whether or not any step degraded, because step
            // failures never surface as exceptions here.
            RuntimeUserSettings.ApplyLocalizationWhenReady();
            StartupLoadingProfiler.MarkOnce("MenuCriticalReady");
        }

        /// <summary>
        /// Each call gets its own token source that cancels after menuStartupStepTimeoutSeconds of
        /// real time. AttachExternalCancellation ends the await on timeout even if the action
        /// ignores the token. Any exception, including that cancellation, sets MenuStartupDegraded,
        /// is logged with the stage label, and is not rethrown.
        /// </summary>
        static async UniTask RunMenuStartupStepAsync(string stage, Func<CancellationToken, UniTask> action)
        {
            using var timeout = new CancellationTokenSource();
            // Disposing the returned timer when the step ends stops the pending cancellation.
            using var timer = timeout.CancelAfterSlim(TimeSpan.FromSeconds(menuStartupStepTimeoutSeconds), DelayType.Realtime);
            try
            {
                await action(timeout.Token).AttachExternalCancellation(timeout.Token);
            }
            catch (Exception e)
            {
                MenuStartupDegraded = true;
                Debug.LogError($"[Startup] {stage} failed or timed out; keeping main menu available: {e}");
            }
        }

        /// <summary>
        /// Loads only the config that matches a fixed GUID or is named UIPanelConfig. It bypasses
        /// the stage lazies but still uses the per-config task map, so a config a stage has already
        /// loaded is not loaded again.
        /// </summary>
        public static UniTask EnsureFeedbackConfigAsync()
        {
            return LoadBaseConfigsAsync(reference =>
                string.Equals(reference.AssetGUID, "608e5a867aa47fc45a3d98af100f0ee6", StringComparison.Ordinal) ||
                string.Equals(GetConfigName(reference), "UIPanelConfig", StringComparison.Ordinal));
        }

        /// <summary>
        /// Waits for menu-critical first, so calling this before anything else still loads the menu
        /// stage first.
        /// </summary>
        static async UniTask LoadDeferredStartupCoreAsync()
        {
            await LoadMenuCriticalAsync();
            await StartupLoadingProfiler.ProfileAsync("DeferredStartup", LoadDeferredStartupInternalAsync);
            StartupLoadingProfiler.MarkOnce("DeferredStartupReady");
        }

        /// <summary>
        /// Loads every base config not classed as menu-critical or gameplay.
        /// </summary>
        static async UniTask LoadDeferredStartupConfigsCoreAsync()
        {
            await LoadMenuCriticalAsync();
            await LoadBaseConfigsAsync(IsDeferredStartupConfig);
        }

        /// <summary>
        /// Loads only the weapon config. That config is also in the gameplay group, but the shared
        /// config task map means whichever stage asks first does the actual load.
        /// </summary>
        static async UniTask LoadWeaponCatalogCoreAsync()
        {
            await LoadMenuCriticalAsync();
            await LoadBaseConfigsAsync(IsWeaponCatalogConfig);
        }

        /// <summary>
        /// Requires run-start data, so talents and buffs are indexed before cat bar assets, quests
        /// and mods load.
        /// </summary>
        static async UniTask LoadGameplayDataCoreAsync()
        {
            await EnsureRunStartDataReadyAsync();
            await StartupLoadingProfiler.ProfileAsync("GameplayData", LoadGameplayDataInternalAsync);
            StartupLoadingProfiler.MarkOnce("GameplayDataReady");
        }

        /// <summary>
        /// Gameplay data is awaited before the player stage, though another caller may already have
        /// started the player stage.
        /// </summary>
        static async UniTask LoadGameplayRuntimeCoreAsync()
        {
            await EnsureGameplayDataReadyAsync();
            await EnsurePlayerRuntimeReadyAsync();
        }

        static async UniTask LoadGameplayConfigDataCoreAsync()
        {
            await LoadMenuCriticalAsync();
            await StartupLoadingProfiler.ProfileAsync(
                "GameplayBaseConfigs",
                () => LoadBaseConfigsAsync(IsGameplayConfig));
        }

        /// <summary>
        /// Talents and buffs load in parallel because they fill separate dictionaries.
        /// </summary>
        static async UniTask LoadRunStartDataCoreAsync()
        {
            await EnsureGameplayConfigDataReadyAsync();
            await UniTask.WhenAll(
                StartupLoadingProfiler.ProfileAsync("Talents", LoadTalents),
                StartupLoadingProfiler.ProfileAsync("Buffs", LoadBuffs));
        }

        static async UniTask LoadRunStartRuntimeCoreAsync()
        {
            await EnsurePlayerRuntimeReadyAsync();
        }

        /// <summary>
        /// Unlike the menu stage, this has no timeout and catches nothing: an exception from a
        /// player component's InitAsync, or a missing Player.Instance, reaches every awaiter of
        /// this lazy and of the stages built on it.
        /// </summary>
        static async UniTask LoadPlayerRuntimeCoreAsync()
        {
            await EnsureRunStartDataReadyAsync();
            await StartupLoadingProfiler.ProfileAsync(
                "Player",
                () => UniTask.WhenAll(
                    loadAssets.Player.Select(info => LoadAndInstantiateAsync(info))));

            // The check relies on one of the instantiated Player prefabs having made
            // Player.Instance available by this point.
            Player player = Player.Instance;
            if (player == null)
            {
                throw new InvalidOperationException("[Assets] Player.Instance is null after loading Player prefab.");
            }

            // The player is parked before the one player-loop yield and before the camera, HUD and
            // quest bindings, so those bindings see the parked player.
            player.ParkForMenuRuntime();
            await UniTask.Yield();
            DifficultyPanel.EnsureRuntimeReadyForPlayer();
            CameraManager.Instance?.BindPlayer(player);
            // Without a PanelManager, the gameplay HUD and selection-panel warmup are skipped, but
            // the remaining bindings and the ready event still run.
            if (PanelManager.Instance != null)
            {
                await PanelManager.Instance.EnsureGameplayHudAsync();
                await GameplaySelectionPanelRouter.WarmUpGameplaySelectionPanelsAsync();
            }
            POBHUDManager.Instance?.BindPlayer(player);
            POBQuestSignalRuntimeFacade.BindPlayerRuntime(player);
            // The event fires only after all the bindings above, and MarkOnce records the
            // readiness point a single time.
            BaseEvent<PlayerRuntimeReadyEvent, Player>.Trigger(player);
            StartupLoadingProfiler.MarkOnce("GameplayRuntimeReady");
        }

        /// <summary>
        /// The three loads run in sequence: cat bar assets, then quest config by label, then mods.
        /// </summary>
        static async UniTask LoadGameplayDataInternalAsync()
        {
            await StartupLoadingProfiler.ProfileAsync(
                "CatBarAssets",
                LoadCatBarAssets);
            await StartupLoadingProfiler.ProfileAsync(
                "QuestConfig",
                () => POBQuestConfigLoader.LoadAsync(loadAssets.QuestConfigLabel));
            await StartupLoadingProfiler.ProfileAsync("Mods", LoadMods);
        }

        /// <summary>
        /// Deferred panels load only after the deferred configs, and only when a PanelManager
        /// exists.
        /// </summary>
        static async UniTask LoadDeferredStartupInternalAsync()
        {
            await LoadDeferredStartupConfigsAsync();
            if (PanelManager.Instance != null)
            {
                await PanelManager.Instance.LoadDeferredPanelsAsync();
            }
        }

        /// <summary>
        /// Each manager prefab is its own menu step, so one manager failing or timing out does not
        /// stop the others; all of them run in parallel.
        /// </summary>
        static UniTask LoadMenuCriticalManagersAsync()
        {
            return UniTask.WhenAll(
                loadAssets.Managers.Select(info =>
                    RunMenuStartupStepAsync(info.AssetGUID, ct => ProfileTask(info, () => LoadAndInstantiateAsync(info, null, ct)))));
        }

        /// <summary>
        /// The filter is applied once into an array. With the memory tracer enabled, configs load
        /// strictly one after another so each trace call covers a single config; otherwise they all
        /// load in parallel.
        /// </summary>
        static UniTask LoadBaseConfigsAsync(Func<AssetReferenceT<ConfigBase>, bool> predicate)
        {
            var references = loadAssets.BaseConfigs.Where(predicate).ToArray();
            if (PerformanceAuditMemoryTracer.IsEnabled)
            {
                return LoadBaseConfigsWithAttributionAsync(references);
            }

            return UniTask.WhenAll(
                references.Select(reference => LoadAndInitConfig(reference)));
        }

        static async UniTask LoadBaseConfigsWithAttributionAsync(AssetReferenceT<ConfigBase>[] references)
        {
            foreach (var reference in references)
            {
                await PerformanceAuditMemoryTracer.ProfileConfigAsync(
                    reference,
                    GetConfigProfileBucket(reference),
                    GetConfigProfileName(reference),
                    () => LoadAndInitConfig(reference));
            }
        }

        /// <summary>
        /// Checked by IsGameplayConfig together with the GUID set below; a reference is in the
        /// group if either set contains it.
        /// </summary>
        private static readonly HashSet<string> GameplayConfigNames = new(StringComparer.Ordinal)
        {
            "BattleConfig",
            "CardConfig",
            "CoreCompConfig",
            "DroneConfig",
            "EntityConfig",
            "EndlessConfig",
            "EffectsConfig",
            "PickupConfig",
            "POBExtractionConfigBundle",
            "PrefabData",
            "RelicConfig",
            "RewardData",
            "SceneConfig",
            "SelectorConfig",
            "StatForgeConfig",
            "TalentConfig",
            "TrainingConfig",
            "WeaponConfig"
        };

        /// <summary>
        /// Entries are matched against AssetReference.AssetGUID with ordinal comparison.
        /// </summary>
        private static readonly HashSet<string> GameplayConfigGuids = new(StringComparer.Ordinal)
        {
            "f8bc9e31b997f4a438f379d17a966d08", // BattleConfig.asset
            "f732adacd8925324cb69caafb965ef9f", // CardConfig.asset
            "e921eefacd0a6de49b7f5acff95fe996", // CoreCompConfig.asset
            "e717f2914f316eb4fb9939b97cba28f4", // DroneConfig.asset
            "b8995f2f2ba62a7468b32b83755f5f41", // EntityConfig.asset
            "9bc91503017413749bf354d1eabbfc48", // EndlessConfig.asset
            "15c78b8374bfa9047a7652166d5480a1", // EffectsConfig.asset
            "6e987ae43061128408e7316001f6d7cc", // PickupConfig.asset
            "5f90b54610a96b742907c26231228834", // POBExtractionConfigBundle.asset
            "77a9c3848a4fddd45854e2f7af2c6b50", // PrefabData.asset
            "fae60fa278ba3914ab99fff65595e10e", // RelicConfig.asset
            "acefab8a6ad632e49baecaa66cacbc2f", // RewardData.asset
            "f427cf6334eb99f438b0b819231790f2", // SceneConfig.asset
            "c828793e14cafd345875ea4c5f632f3a", // SelectorConfig.asset
            "70da219ce84249c094824893711bfbc5", // StatForgeConfig.asset
            "dfc234ef04a3a584e8230c5f76d12351", // TalentConfig.asset
            "c88008dc3d240b44d92f4b4c06a59542", // TrainingConfig.asset
            "04107adb03f1d7649a5b13b81316e15a"  // WeaponConfig.asset
        };

        /// <summary>
        /// Menu-critical counterpart of the gameplay name set, used the same way with the GUID set
        /// below.
        /// </summary>
        private static readonly HashSet<string> MenuCriticalConfigNames = new(StringComparer.Ordinal)
        {
            "AudioData",
            "AssetsData",
            "ButtonUIConfig",
            "CursorStyleCatalog",
            "TextConfig"
        };

        private static readonly HashSet<string> MenuCriticalConfigGuids = new(StringComparer.Ordinal)
        {
            "712213e6802693145a041e5e242ce176", // AudioData.asset
            "5a8fda249fda0f64fb266a6411895f35", // AssetsData.asset
            "7c953b517dc7c7b4e9a3c44a8303082c", // ButtonUIConfig.asset
            "2d040230d3144c70a8368c8522ce54f0", // CursorStyleCatalog.asset
            "1ffd0cf30eb84204ca516ef8c0f74486"  // TextConfig.asset
        };

        /// <summary>
        /// Either a GUID match or a name match puts a reference in the gameplay group.
        /// </summary>
        private static bool IsGameplayConfig(AssetReferenceT<ConfigBase> reference)
        {
            return GameplayConfigGuids.Contains(reference.AssetGUID) ||
                   GameplayConfigNames.Contains(GetConfigName(reference));
        }

        private static bool IsWeaponCatalogConfig(AssetReferenceT<ConfigBase> reference)
        {
            return string.Equals(reference.AssetGUID, "04107adb03f1d7649a5b13b81316e15a", StringComparison.Ordinal) ||
                   string.Equals(GetConfigName(reference), "WeaponConfig", StringComparison.Ordinal);
        }

        private static bool IsMenuCriticalConfig(AssetReferenceT<ConfigBase> reference)
        {
            return MenuCriticalConfigGuids.Contains(reference.AssetGUID) ||
                   MenuCriticalConfigNames.Contains(GetConfigName(reference));
        }

        /// <summary>
        /// Defined as the complement of the other two groups, so any base config not listed in the
        /// menu-critical or gameplay sets is loaded by the deferred startup stage.
        /// </summary>
        private static bool IsDeferredStartupConfig(AssetReferenceT<ConfigBase> reference)
        {
            return !IsMenuCriticalConfig(reference) && !IsGameplayConfig(reference);
        }

        private static string GetConfigName(AssetReference reference)
        {
            return string.Empty;
        }

        /// <summary>
        /// Checks run in a fixed order: menu-critical, weapon catalog, gameplay, deferred. The
        /// weapon config is also a gameplay config, so testing the weapon catalog first is what
        /// labels it WeaponCatalog rather than Gameplay.
        /// </summary>
        private static string GetConfigProfileBucket(AssetReferenceT<ConfigBase> reference)
        {
            if (IsMenuCriticalConfig(reference))
            {
                return "MenuCritical";
            }

            if (IsWeaponCatalogConfig(reference))
            {
                return "WeaponCatalog";
            }

            if (IsGameplayConfig(reference))
            {
                return "Gameplay";
            }

            if (IsDeferredStartupConfig(reference))
            {
                return "DeferredStartup";
            }

            return "Unknown";
        }

        /// <summary>
        /// Falls back in order to find a readable label: config name, then RuntimeKey as text, then
        /// AssetGUID, then a placeholder when all of them are empty.
        /// </summary>
        private static string GetConfigProfileName(AssetReferenceT<ConfigBase> reference)
        {
            var cachedName = GetConfigName(reference);
            if (!string.IsNullOrEmpty(cachedName))
            {
                return cachedName;
            }

            var runtimeKey = reference.RuntimeKey?.ToString();
            if (!string.IsNullOrEmpty(runtimeKey))
            {
                return runtimeKey;
            }

            if (!string.IsNullOrEmpty(reference.AssetGUID))
            {
                return reference.AssetGUID;
            }

            return "<unnamed-config>";
        }

        /// <summary>
        /// Mod loading is handed to the workshop facade; its exceptions propagate to the gameplay
        /// data stage.
        /// </summary>
        static async UniTask LoadMods()
        {
            await ProfileTask("ModManager", async () =>
            {
                await POBWorkshopRuntimeFacade.LoadModsAsync();
            });
        }

        /// <summary>
        /// A load that yields no config object is logged rather than thrown, so callers such as
        /// LoadBaseConfigsAsync carry on with the other configs; cancellation still propagates.
        /// </summary>
        static async UniTask LoadAndInitConfig(AssetReferenceT<ConfigBase> reference, CancellationToken cancellationToken = default)
        {
            await ProfileTask(reference, async () =>
            {
                var config = await GetOrCreateConfigLoadTask(reference, cancellationToken)
                    .Task.AttachExternalCancellation(cancellationToken);
                if (!config)
                {
                    Debug.LogError($"[Config] Failed to load {reference.RuntimeKey} as ConfigBase.");
                }
            });
        }

        /// <summary>
        /// Maps a config key (GUID or runtime key) to one shared load, so a config requested by
        /// several stages or by EnsureFeedbackConfigAsync is loaded and initialized once.
        /// </summary>
        static readonly Dictionary<string, AsyncLazy<ConfigBase>> configLoadTasks =
            new Dictionary<string, AsyncLazy<ConfigBase>>(StringComparer.Ordinal);

        /// <summary>
        /// The lazy captures the token from the first request for a key; later callers share that
        /// load and can stop waiting only through their own external cancellation.
        /// </summary>
        static AsyncLazy<ConfigBase> GetOrCreateConfigLoadTask(
            AssetReferenceT<ConfigBase> reference,
            CancellationToken cancellationToken = default)
        {
            var key = GetConfigLoadKey(reference);
            if (!configLoadTasks.TryGetValue(key, out var loadTask))
            {
                loadTask = new AsyncLazy<ConfigBase>(() => LoadAndInitConfigCore(reference, cancellationToken));
                configLoadTasks[key] = loadTask;
            }

            return loadTask;
        }

        /// <summary>
        /// Loads the asset, stops if cancellation was requested in the meantime, and returns null
        /// when there is no object. InitializeCurrent runs before InitializeAsync is awaited, so
        /// the synchronous setup is finished before the async part starts.
        /// </summary>
        static async UniTask<ConfigBase> LoadAndInitConfigCore(AssetReferenceT<ConfigBase> reference, CancellationToken cancellationToken)
        {
            var config = await reference.LoadAssetAsync()
                .AsUniTask()
                .AttachExternalCancellation(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            if (!config)
            {
                return null;
            }

            config.InitializeCurrent();

            await config.InitializeAsync();
            return config;
        }

        /// <summary>
        /// The GUID is preferred; RuntimeKey text is used only when the reference has no GUID.
        /// </summary>
        static string GetConfigLoadKey(AssetReferenceT<ConfigBase> reference)
        {
            if (!string.IsNullOrEmpty(reference.AssetGUID))
            {
                return reference.AssetGUID;
            }

            return reference.RuntimeKey?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Accepts either a string address or an AssetReferenceT&lt;GameObject&gt;; any other type,
        /// or a load that does not succeed, is logged and the method returns without throwing. The
        /// instance is created under parent, or at scene root when parent is null. Every
        /// IInitializeAsync in its hierarchy, inactive ones included, is started before all of them
        /// are awaited together.
        /// </summary>
        static async UniTask LoadAndInstantiateAsync(
            object addressOrReference,
            Transform parent = null,
            CancellationToken cancellationToken = default)
        {
            AsyncOperationHandle<GameObject> handle;

            if (addressOrReference is string address)
            {
                handle = Addressables.LoadAssetAsync<GameObject>(address);
            }
            else if (addressOrReference is AssetReferenceT<GameObject> reference)
            {
                handle = reference.LoadAssetAsync();
            }
            else
            {
                Debug.LogError($"[Assets] Invalid addressOrReference type: {addressOrReference}");
                return;
            }

            await handle.Task.AsUniTask().AttachExternalCancellation(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            // A status other than Succeeded logs an error and returns, leaving nothing
            // instantiated.
            if (handle.Status != AsyncOperationStatus.Succeeded)
            {
                Debug.LogError($"[Assets] Failed to load: {addressOrReference}");
                return;
            }

            var go = UnityEngine.Object.Instantiate(handle.Result, parent);
            // Ties the load handle to this instance: the lease releases the handle when the
            // instance is destroyed.
            AttachAddressableHandleLease(go, handle);
            var inits = go.GetComponentsInChildren<IInitializeAsync>(true);
            var tasks = new List<UniTask>();

            foreach (var init in inits)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A cancelable token means the menu-step path, where each component init is
                // wrapped so that its failure marks startup degraded instead of failing the whole
                // prefab. With no token (the player path), raw InitAsync exceptions propagate.
                tasks.Add(cancellationToken.CanBeCanceled
                    ? InitializeStartupComponentAsync(init, cancellationToken)
                    : init.InitAsync());
            }

            // The inits run concurrently; cancellation ends this wait without stopping inits that
            // have already started.
            await UniTask.WhenAll(tasks).AttachExternalCancellation(cancellationToken);
        }

        /// <summary>
        /// Logs and swallows a single component's failure and sets MenuStartupDegraded, so sibling
        /// components keep initializing.
        /// </summary>
        static async UniTask InitializeStartupComponentAsync(IInitializeAsync component, CancellationToken token)
        {
            try
            {
                await component.InitAsync().AttachExternalCancellation(token);
            }
            catch (Exception e)
            {
                MenuStartupDegraded = true;
                Debug.LogError($"[Startup] {component.GetType().Name} initialization failed: {e}");
            }
        }

        static void AttachAddressableHandleLease(
            GameObject instance,
            AsyncOperationHandle<GameObject> handle)
        {
            instance.AddComponent<AddressableHandleLease>().Init(handle);
        }

        /// <summary>
        /// Added to each prefab instance created by LoadAndInstantiateAsync and holds the handle
        /// from that instance's own load.
        /// </summary>
        sealed class AddressableHandleLease : MonoBehaviour
        {
            AsyncOperationHandle<GameObject> handle;

            public void Init(AsyncOperationHandle<GameObject> loadedHandle)
            {
                handle = loadedHandle;
            }

            /// <summary>
            /// IsValid skips the release for a handle that is default or already released.
            /// </summary>
            void OnDestroy()
            {
                if (handle.IsValid())
                {
                    Addressables.Release(handle);
                }
            }
        }


        /// <summary>
        /// Both overloads just await the delegate; the reference or name argument does not change
        /// the behaviour, and exceptions pass straight through.
        /// </summary>
        public static async UniTask ProfileTask(AssetReference reference, Func<UniTask> taskFunc)
        {
            await taskFunc();
        }

        public static async UniTask ProfileTask(string name, Func<UniTask> taskFunc)
        {
            await taskFunc();
        }

        #endregion

        #endregion
    }
}
