/*
 * Loads quest config assets by Addressables label, registers them with the quest runtime and the
 * asset registry, and installs a config source that the quest manager reads from. LoadAsync shares
 * one AsyncLazy so concurrent callers await the same load. A failed load clears it so a later call
 * can try again, while a successful one sets IsLoaded and makes further calls return at once.
 * EnsureLoadedAsync takes the label from the current LoadAssets settings, or uses the default when
 * that is missing or blank.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using TelnoLio.Core;
using TelnoLio.Quest;

namespace DALROVO
{
    /// <summary>
    /// Common quest config loader. Game projects supply content as Addressables QuestConfig assets.
    /// </summary>
    public static class POBQuestConfigLoader
    {
        public const string DefaultQuestConfigLabel = "QuestConfig";

        /// <summary>
        /// The shared in-flight load; it is set back to null on failure so a retry builds a fresh
        /// one.
        /// </summary>
        private static AsyncLazy loadTask;
        private static readonly List<QuestConfigSO> loadedConfigs = new List<QuestConfigSO>();
        /// <summary>
        /// Handle for the loaded config assets; the code releases it only when that load fails.
        /// </summary>
        private static AsyncOperationHandle<IList<QuestConfigSO>> configsHandle;

        public static bool IsLoaded { get; private set; }
        public static string LastError { get; private set; }
        public static IReadOnlyList<QuestConfigSO> LoadedConfigs => loadedConfigs;

        public static UniTask LoadAsync(string label)
        {
            if (IsLoaded)
                return UniTask.CompletedTask;

            // A later call with a different label still gets the first call's task, so only the
            // first label is used.
            if (loadTask != null)
                return loadTask.Task;

            string resolvedLabel = string.IsNullOrWhiteSpace(label)
                ? DefaultQuestConfigLabel
                : label;
            loadTask = new AsyncLazy(() => LoadInternalAsync(resolvedLabel));
            return loadTask.Task;
        }

        public static UniTask EnsureLoadedAsync()
        {
            return LoadAsync(LoadAssets.Current != null && !string.IsNullOrWhiteSpace(LoadAssets.Current.QuestConfigLabel)
                ? LoadAssets.Current.QuestConfigLabel
                : DefaultQuestConfigLabel);
        }

        private static async UniTask LoadInternalAsync(string label)
        {
            var locationsHandle = Addressables.LoadResourceLocationsAsync(label, typeof(QuestConfigSO));
            await locationsHandle.Task;

            if (locationsHandle.Status != AsyncOperationStatus.Succeeded)
            {
                LastError = $"Failed to load quest config locations by label: {label}";
                Debug.LogError($"[POBQuestConfigLoader] {LastError}");
                Addressables.Release(locationsHandle);
                loadTask = null;
                return;
            }

            // Finding no matching locations is not treated as an error: the config source is still
            // registered and IsLoaded is set, with no configs added.
            if (locationsHandle.Result == null || locationsHandle.Result.Count == 0)
            {
                Addressables.Release(locationsHandle);
                RegisterQuestConfigSource();
                IsLoaded = true;
                LastError = null;
                return;
            }

            // Null means no per-asset callback; true releases the dependencies if the load fails.
            configsHandle = Addressables.LoadAssetsAsync<QuestConfigSO>(
                locationsHandle.Result,
                null,
                true);
            await configsHandle.Task;
            // The locations handle is released only after the asset load that uses its result has
            // finished.
            Addressables.Release(locationsHandle);

            if (configsHandle.Status != AsyncOperationStatus.Succeeded)
            {
                LastError = $"Failed to load quest configs by label: {label}";
                Debug.LogError($"[POBQuestConfigLoader] {LastError}");
                if (configsHandle.IsValid())
                    Addressables.Release(configsHandle);
                loadTask = null;
                return;
            }

            RegisterLoadedConfigs(configsHandle.Result);
            RegisterQuestConfigSource();
            IsLoaded = true;
            LastError = null;
        }

        private static void RegisterLoadedConfigs(IEnumerable<QuestConfigSO> configs)
        {
            foreach (var config in configs)
            {
                if (config == null)
                    continue;

                POBQuestRuntime.RegisterConfig(config);
                POBAssets.RegisterAsset(config.name, config);
                // The Contains check keeps the list free of duplicates if the same asset appears
                // again.
                if (!loadedConfigs.Contains(config))
                    loadedConfigs.Add(config);
            }
        }

        private static void RegisterQuestConfigSource()
        {
            // The source reads POBQuestRuntime's known configs each time it is asked; an existing
            // manager is told to reload from it at once.
            QuestServiceRegistry.SetConfigSource(new POBQuestConfigSource());
            QuestManager.Instance?.ReloadConfigsFromSource();
        }

        private sealed class POBQuestConfigSource : IQuestConfigSource
        {
            public IReadOnlyList<QuestConfigSO> LoadConfigs() => POBQuestRuntime.GetKnownConfigs();
        }
    }
}
