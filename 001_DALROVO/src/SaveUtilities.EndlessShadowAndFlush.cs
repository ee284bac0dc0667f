using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;
using DALROVO;
using DALROVO.POBUtilities;

#if UNITY_EDITOR
using UnityEditor;
using UnityEditorInternal;
#endif

using Cysharp.Threading.Tasks;

using static UnityEngine.EventSystems.EventTrigger;

using Sirenix.Serialization;



using Sirenix.OdinInspector;
#if UNITY_EDITOR && ODIN_INSPECTOR
using Sirenix.OdinInspector.Editor;
using Sirenix.Utilities.Editor;
#endif

using UnityEngine.SceneManagement;

/// <summary>
/// 删档和初始化游戏
/// </summary>
namespace DALROVO
{
    public static partial class SaveUtilities
    {
        private static string rebind { get => "InputMe"; }

        // ══════════════════════════════════════════════
        // 无尽模式 Session / Shadow
        // ══════════════════════════════════════════════

        private static List<KeyValuePair<string, object>> BuildEndlessShadowEntries(bool includeUsageKeys, string generation)
        {
            var sessionEntries = new List<KeyValuePair<string, object>>();

            lock (_syncLock)
            {
                foreach (var pair in _scopeOf)
                {
                    string key = pair.Key;
                    SaveScope scope = pair.Value;
                    if (!_cache.TryGetValue(key, out object value))
                        continue;

                    if (scope == SaveScope.Session)
                    {
                        if (!includeUsageKeys && IsUsageKey(key))
                            continue;

                        sessionEntries.Add(new KeyValuePair<string, object>(
                            BuildEndlessShadowStoreKey(SaveScope.Session, generation, key), value));
                    }
                    else if (PermanentShadowKeys.Contains(key))
                    {
                        object persistentValue = key == ResourcesKey
                            ? FilterShadowResourcesToRunScoped(value)
                            : value;
                        sessionEntries.Add(new KeyValuePair<string, object>(
                            BuildEndlessShadowStoreKey(SaveScope.Permanent, generation, key), persistentValue));
                    }
                }

            }

            return sessionEntries;
        }

        public static void PreserveAllKeysForEndless(bool includeUsageKeys = false)
        {
            TryPreserveAllKeysForEndless(includeUsageKeys);
        }

        internal static bool TryPreserveAllKeysForEndless(
            bool includeUsageKeys = false,
            RunCommitManifest commitManifest = null,
            byte[] companionSnapshotPayload = null)
        {
            // 事务提交窗口已经按新系统把本Run当前值插入提交表，旧ES3 shadow必须完全retire，不能再批量preserve。
            if (IsTransactionalEndlessWriterActive && POBUtilities.EndlessSystemSwitch.UseNewSystem)
                return true;

            // Preserve 属于 legacy ES3 upsert 路径；如果上一次 Restore 未完成，
            // 旧 shadow 仍是唯一可恢复的上一条提交，不能让新 Run 直接覆盖它。
            if (IsEndlessRestoreIncomplete)
            {
                Debug.LogWarning("[Save] PreserveAllKeysForEndless skipped: restore was incomplete, preserving existing shadow for retry.");
                return false;
            }

            string generation = commitManifest == null
                ? Guid.NewGuid().ToString("N")
                : $"{commitManifest.RunId}-{commitManifest.CommitSequence:x16}";

            // 先构建 entries
            List<KeyValuePair<string, object>> entries =
                BuildEndlessShadowEntries(includeUsageKeys, generation);
            if (companionSnapshotPayload != null)
            {
                entries.Add(new KeyValuePair<string, object>(
                    BuildEndlessShadowStoreKey(SaveScope.Session, generation, "__ENDLESS_COMPANION_SNAPSHOT_V2__"),
                    companionSnapshotPayload));
            }
            HashSet<string> keysToKeep = null;

            bool written = EndlessCardCountDiagnostics.MeasureRuntimeRoute(
                EndlessCardCountDiagnosticRoute.PreserveEndlessShadow,
                () => TryRunSlotWrite("PreserveAllKeysForEndless", () =>
                {
                    List<string> storeKeys = entries.Select(e => e.Key).ToList();
                    // 保留旧的运行时使用统计（战斗休息后、ResolveAndFlush前、重试后恢复）。
                    if (!includeUsageKeys)
                    {
                        storeKeys.AddRange(GetActiveEndlessShadowStoreKeys().Where(IsEndlessShadowUsageStoreKey));
                        storeKeys.AddRange(GetActiveEndlessShadowStoreKeys().Where(key =>
                            TryParseEndlessShadowStoreKey(key, out _, out string logicalKey) &&
                            logicalKey == "__ENDLESS_COMPANION_SNAPSHOT_V2__"));
                    }
                    storeKeys = storeKeys.Distinct().ToList();
                    using (ES3Writer writer = ES3Writer.Create(SlotSettings))
                    {
                        foreach (var entry in entries)
                            writer.Write<object>(entry.Key, entry.Value);
                        writer.Write<object>(ENDLESS_SHADOW_MANIFEST_KEY, new EndlessShadowManifestV2
                        {
                            SchemaVersion = 2,
                            RunId = commitManifest?.RunId ?? _cachedLevelSave?.generationDescriptor?.RunId,
                            CommitSequence = commitManifest?.CommitSequence ??
                                             _cachedLevelSave?.runCommitHeader?.CommitSequence ?? 0,
                            RunCommitHash = commitManifest?.RunCommitHash ??
                                            _cachedLevelSave?.runCommitHeader?.RunCommitHash,
                            StoreKeys = storeKeys,
                        });
                        writer.Save();
                    }
                    keysToKeep = new HashSet<string>(storeKeys) { ENDLESS_SHADOW_MANIFEST_KEY };
                }));

            if (!written)
            {
                MarkEndlessShadowPreservePending(includeUsageKeys);
                return false;
            }

            bool cleaned = EndlessCardCountDiagnostics.MeasureRuntimeRoute(
                EndlessCardCountDiagnosticRoute.PreserveEndlessShadow,
                "ClearStale",
                () => TryClearPreservedKeysForEndlessExcept(keysToKeep, !includeUsageKeys));

            if (!cleaned)
            {
                MarkEndlessShadowPreservePending(includeUsageKeys);
                return false;
            }

            // 无尽中：不调用 FlushDirtyOnly()、不 InvalidateCache()，实时值继续留在 _cache 里。
            if (_endlessShadowPendingOp == EndlessShadowPendingOp.Preserve)
                ClearEndlessShadowPending();
            return true;
        }

        /// <summary>
        /// 退出无尽后：还原进入无尽前的 session 数据。
        /// </summary>
        public static void RestoreAllKeysFromEndless()
        {
            // 清除不完整标记，除非恢复本身失败（见下方 catch）。
            IsEndlessRestoreIncomplete = false;
            List<string> shadowStoreKeys;
            try { shadowStoreKeys = GetActiveEndlessShadowStoreKeys(); }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Save] RestoreAllKeysFromEndless: GetKeys failed: {ex.Message}");
                IsEndlessRestoreIncomplete = true;
                return;
            }

            int restored = 0;
            int failed = 0;
            bool anyCritFailure = false;

            foreach (string shadowStoreKey in shadowStoreKeys)
            {
                if (!TryParseEndlessShadowStoreKey(shadowStoreKey, out SaveScope restoreScope, out string originalKey))
                    continue;

                try
                {
                    object value = ES3Compat.Load<object>(shadowStoreKey, null, SlotSettings);

                    if (value == null)
                    {
                        Debug.LogWarning($"[Save] RestoreAllKeysFromEndless: key '{shadowStoreKey}' returned null, skipping");
                        failed++;
                        if (restoreScope == SaveScope.Permanent)
                            anyCritFailure = true;
                        continue;
                    }

                    if (originalKey == ResourcesKey)
                        value = MergeShadowResourcesWithLiveMeta(value);

                    lock (_syncLock)
                    {
                        _cache[originalKey] = value;
                        _scopeOf[originalKey] = restoreScope;
                        _dirty.Add(originalKey);
                        _deleted.Remove(originalKey);
                    }
                    restored++;
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"[Save] RestoreAllKeysFromEndless: skipping key '{shadowStoreKey}': {e.Message}");
                    failed++;
                    if (restoreScope == SaveScope.Permanent)
                        anyCritFailure = true;
                }
            }

            if (anyCritFailure)
            {
                IsEndlessRestoreIncomplete = true;
                Debug.LogError($"[Save] RestoreAllKeysFromEndless: critical permanent key failed — " +
                               $"restore marked incomplete (restored={restored}, failed={failed}). " +
                               $"Shadow will be preserved for retry.");
            }
            else if (failed > 0)
            {
                Debug.LogWarning($"[Save] RestoreAllKeysFromEndless: restored={restored}, failed={failed} (non-critical keys only)");
            }
        }

        private static bool TryClearPreservedKeysForEndlessExcept(
            HashSet<string> keysToKeep,
            bool skipUsageKeys = false)
        {
            // 写者事务互斥：事务写者活跃时，shadow 清理交给事务内的 ES3Writer 完成。
            if (IsTransactionalSlotWriterActive)
            {
                bool committed = false;
                return TryRunSlotWrite("ClearPreservedKeysForEndless", () =>
                {
                    committed = TryClearEndlessShadowTransactional(keysToKeep, skipUsageKeys);
                }) && committed;
            }

            return TryRunSlotWrite("ClearPreservedKeysForEndless", () =>
            {
                HashSet<string> keep = keysToKeep;
                // 保留旧的运行时使用统计（战斗休息后、Flush前、重试后）。
                if (keep == null && skipUsageKeys)
                {
                    List<string> usageKeys = GetActiveEndlessShadowStoreKeys()
                        .Where(IsEndlessShadowUsageStoreKey)
                        .Distinct()
                        .ToList();
                    if (usageKeys.Count > 0)
                    {
                        ES3.Save(ENDLESS_SHADOW_MANIFEST_KEY, usageKeys, SlotSettings);
                        keep = new HashSet<string>(usageKeys) { ENDLESS_SHADOW_MANIFEST_KEY };
                    }
                }

                if (!ES3.FileExists(SlotSettings))
                    return;

                string[] legacyKeys = ES3.GetKeys(SlotSettings);
                List<string> keysToDelete = null;

                foreach (string key in legacyKeys)
                {
                    if (keep != null && keep.Contains(key))
                        continue;
                    if (!IsEndlessShadowStoreKey(key))
                        continue;
                        
                    if (key == ENDLESS_SHADOW_MANIFEST_KEY)
                    {
                        (keysToDelete ??= new List<string>()).Add(key);
                        continue;
                    }

                    if (!TryParseEndlessShadowStoreKey(key, out SaveScope scope, out string originalKey))
                        continue;
                    if (scope == SaveScope.Session)
                    {
                        if (!skipUsageKeys || !IsUsageKey(originalKey))
                            (keysToDelete ??= new List<string>()).Add(key);
                    }
                    else
                    {
                        (keysToDelete ??= new List<string>()).Add(key);
                    }
                }

                if (keysToDelete == null) return;

                using (ES3Writer writer = ES3Writer.Create(SlotSettings))
                {
                    foreach (string key in keysToDelete)
                        writer.MarkKeyForDeletion(key);
                    writer.Save();
                }
            });
        }

        public static void ClearPreservedKeysForEndless(bool skipUsageKeys = false)
        {
            if (TryClearPreservedKeysForEndlessExcept(null, skipUsageKeys))
            {
                if (_endlessShadowPendingOp == EndlessShadowPendingOp.Clear)
                    ClearEndlessShadowPending();
                return;
            }

            MarkEndlessShadowClearPending(skipUsageKeys);
        }

        /// <summary>
        /// 进入无尽前的 shadow 中：资源只保留 Run-scoped 类型；Meta 留在原位置。
        /// </summary>
        private static object FilterShadowResourcesToRunScoped(object value)
        {
            if (value is Dictionary<ResourceType, int> typed)
            {
                Dictionary<ResourceType, int> filtered = new Dictionary<ResourceType, int>(typed.Count);
                foreach (var kv in typed)
                {
                    if (kv.Key.IsRunScoped())
                        filtered[kv.Key] = kv.Value;
                }
                return filtered;
            }
            // legacy string-key 兼容读取
            if (value is Dictionary<string, int> legacy)
            {
                var filtered = new Dictionary<string, int>(legacy.Count);
                foreach (var kv in legacy)
                {
                    if (Enum.TryParse(kv.Key, out ResourceType rt) && rt.IsRunScoped())
                        filtered[kv.Key] = kv.Value;
                }
                return filtered;
            }
            return value;
        }

        /// <summary>
        /// 还原 shadow 资源：以当前实时 Meta 为底，叠加 shadow 中的 Run-scoped 资源。
        /// </summary>
        private static object MergeShadowResourcesWithLiveMeta(object shadowValue)
        {
            if (shadowValue is Dictionary<ResourceType, int> typed)
            {
                var merged = new Dictionary<ResourceType, int>();
                CopyLiveMetaResources(merged);
                foreach (var kv in typed)
                {
                    if (kv.Key.IsRunScoped())
                        merged[kv.Key] = kv.Value;
                }
                return merged;
            }
            // legacy string-key 兼容读取
            if (shadowValue is Dictionary<string, int> legacy)
            {
                var merged = new Dictionary<string, int>();
                CopyLiveMetaResourcesToStringDict(merged);
                foreach (var kv in legacy)
                {
                    if (Enum.TryParse(kv.Key, out ResourceType rt) && rt.IsRunScoped())
                        merged[kv.Key] = kv.Value;
                }
                return merged;
            }
            return shadowValue;
        }

        private static void CopyLiveMetaResources(Dictionary<ResourceType, int> target)
        {
            object live = null;
            lock (_syncLock)
            {
                _cache.TryGetValue(ResourcesKey, out live);
            }

            // 缓存中没有时回退读盘
            if (live == null && ES3.KeyExists(ResourcesKey, SlotSettings))
            {
                try
                {
                    live = ES3Compat.Load<object>(ResourcesKey, null, SlotSettings);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[Save] CopyLiveMetaResources: disk fallback failed: {ex.Message}");
                }
            }

            if (live is Dictionary<ResourceType, int> typed)
            {
                foreach (var kv in typed)
                {
                    if (kv.Key.IsMeta())
                        target[kv.Key] = kv.Value;
                }
            }
            else if (live is Dictionary<string, int> legacy)
            {
                foreach (var kv in legacy)
                {
                    if (Enum.TryParse(kv.Key, out ResourceType rt) && rt.IsMeta())
                        target[rt] = kv.Value;
                }
            }
        }

        private static void CopyLiveMetaResourcesToStringDict(Dictionary<string, int> target)
        {
            var typed = new Dictionary<ResourceType, int>();
            CopyLiveMetaResources(typed);
            foreach (var kv in typed)
                target[kv.Key.ToString()] = kv.Value;
        }

        [Obsolete("Use PreserveAllKeysForEndless")]
        public static void PreserveSessionKeysForEndless()
        {
            PreserveAllKeysForEndless(false);
        }

        [Obsolete("Use RestoreAllKeysFromEndless")]
        public static void RestoreSessionKeysFromEndless()
        {
            RestoreAllKeysFromEndless();
        }

        [Obsolete("Use ClearPreservedKeysForEndless")]
        public static void ClearPreservedSessionKeysForEndless()
        {
            ClearPreservedKeysForEndless(false);
        }

        public static void SaveGameAndFlush(bool refreshNewEndlessCheckpoint = true)
        {
            TrySaveGameAndFlush(refreshNewEndlessCheckpoint);
        }

        public static bool TrySaveGameAndFlush(bool refreshNewEndlessCheckpoint = true)
        {
            if (HasCurrentEndlessSettlement)
                return TryCommitEndlessSettlement(null);
            if (TrainingService.IsTrainingActive)
                return true;

            if (EndlessCardCountDiagnostics.Enabled)
            {
                EndlessCardCountDiagnostics.Measure(
                    EndlessCardCountDiagnosticRoute.SaveGameEventTrigger,
                    EndlessCardCountDiagnostics.CaptureRuntimeContext(-1),
                    () => { BaseEvent<SaveGameEvent>.Trigger(); });
            }
            else
            {
                BaseEvent<SaveGameEvent>.Trigger();
            }

            PrepareTransactionalEndlessCommitInput();
            bool flushed = FlushThenRetryPendingEndlessShadow(true, "TrySaveGameAndFlush");
            if (flushed && refreshNewEndlessCheckpoint)
                TryRefreshNewEndlessCheckpointAfterFlush();
            return flushed;
        }

        public static void SaveGameAndFlushForce()
        {
            if (HasCurrentEndlessSettlement)
            {
                TryCommitEndlessSettlement(null);
                return;
            }

            BaseEvent<SaveGameEvent>.Trigger();
            PrepareTransactionalEndlessCommitInput();
            FlushThenRetryPendingEndlessShadow(true, "SaveGameAndFlushForce");
        }

        public static void FlushDirtyOnly()
        {
            TryFlushDirtyOnly();
        }

        public static bool TryFlushDirtyOnly()
        {
            return FlushThenRetryPendingEndlessShadow(true, "TryFlushDirtyOnly");
        }

        private static void TryRefreshNewEndlessCheckpointAfterFlush()
        {
            if (_refreshingNewEndlessCheckpointAfterFlush)
                return;
            if (IsTransactionalEndlessWriterActive)
                return;
            if (!POBUtilities.EndlessSystemSwitch.UseNewSystem || POBSceneManager.CurrentRunMode != GameRunMode.Endless)
                return;

            Player player = PersistentSingleton<Player>.Instance;
            if (player == null || !player.IsGameplayRuntimeActive || player.Core == null)
                return;

            _refreshingNewEndlessCheckpointAfterFlush = true;
            try
            {
                EndlessUtilities.SaveBlueprintCheckpointAfterRoomSave(player.Core, POBSceneManager.TotalRoomCount);
            }
            finally
            {
                _refreshingNewEndlessCheckpointAfterFlush = false;
            }
        }

        private static bool FlushThenRetryPendingEndlessShadow(
            bool retryRestoreCommit = true,
            [CallerMemberName] string caller = null)
        {
            if (HasCurrentEndlessSettlement)
                return TryCommitEndlessSettlement(null);
            if (!TryPrepareLegacyStandardCommitAfterCollection())
                return false;

            EndlessCardCountDiagnosticContext diagnosticContext = EndlessCardCountDiagnostics.Enabled
                ? EndlessCardCountDiagnostics.CaptureRuntimeContext(-1)
                : default(EndlessCardCountDiagnosticContext);

            FlushResult result = EndlessCardCountDiagnostics.Measure<FlushResult>(
                EndlessCardCountDiagnosticRoute.SaveFlush,
                caller,
                diagnosticContext,
                () => Flush(diagnosticContext));
            if (result != FlushResult.Completed)
                return false;

            if (!RetryPendingEndlessShadowOnce())
                return false;

            return !retryRestoreCommit || RetryPendingEndlessRestoreCommitOnce(false);
        }

        private static FlushResult Flush(EndlessCardCountDiagnosticContext diagnosticContext)
        {
            // 判断存档写入锁是否打开，以及是否可以写入
            if (!SlotWriteGuard.IsWriteAllowed(CurrentSlotIndex))
            {
                if (SlotWriteGuard.TryGetProtection(CurrentSlotIndex, out var protection))
                    Debug.LogWarning($"[Save] Slot {CurrentSlotIndex} flush blocked by {protection.Reason}. " + protection.Details);
                return FlushResult.Deferred;
            }

            if (!TryAuthorizeNoPendingDeletion(CurrentSlotIndex, "flush"))
                return FlushResult.Deferred;

            if (ShouldUseTransactionalFlush())
                return FlushTransactional();

            if (Interlocked.CompareExchange(ref _flushing, 1, 0) != 0)
                return FlushResult.Busy;

            try
            {
                string[] deleted, dirty;
                lock (_syncLock)
                {
                    deleted = _deleted.Count > 0 ? _deleted.ToArray() : Array.Empty<string>();
                    dirty = _dirty.Count > 0 ? _dirty.ToArray() : Array.Empty<string>();
                }

                if (deleted.Length == 0 && dirty.Length == 0)
                    return FlushResult.Completed;

                MeasureSaveFlushRoute(EndlessCardCountDiagnosticRoute.SaveFlushCleanup, diagnosticContext, TryCleanupTemp);
                var written = new List<string>(dirty.Length);
                var removed = new List<string>(deleted.Length);

                try
                {
                    using (ES3Writer writer = ES3Writer.Create(SlotSettings))
                    {
                        foreach (string key in dirty)
                        {
                            object value;
                            SaveScope scope;

                            lock (_syncLock)
                            {
                                if (!_dirty.Contains(key)) continue;
                                if (!_cache.TryGetValue(key, out value)) continue;
                                scope = _scopeOf.GetValueOrDefault(key, SaveScope.Permanent);
                            }

                            string storeKey = ToStoreKey(key, scope);
                            MeasureSaveFlushRoute(EndlessCardCountDiagnosticRoute.SaveFlushSaveKey, storeKey, diagnosticContext, () => writer.Write(storeKey, value));
                            written.Add(key); // 成功入队后再计入`written`，供写磁盘成功时清理脏标记
                        }

                        foreach (string key in deleted)
                        {
                            SaveScope? deleteScope = null;

                            lock (_syncLock)
                            {
                                if (!_deleted.Contains(key) || _dirty.Contains(key))
                                    continue;
                                if (_scopeOf.TryGetValue(key, out var scope))
                                    deleteScope = scope;
                            }

                            if (deleteScope.HasValue)
                            {
                                string storeKey = ToStoreKey(key, deleteScope.Value);
                                MeasureSaveFlushRoute(EndlessCardCountDiagnosticRoute.SaveFlushDeleteKey, storeKey, diagnosticContext, () => writer.MarkKeyForDeletion(storeKey));
                            }
                            else
                            {
                                string sessionStoreKey = ToStoreKey(key, SaveScope.Session);
                                MeasureSaveFlushRoute(EndlessCardCountDiagnosticRoute.SaveFlushDeleteKey, sessionStoreKey, diagnosticContext, () => writer.MarkKeyForDeletion(sessionStoreKey));
                                string permanentStoreKey = ToStoreKey(key, SaveScope.Permanent);
                                MeasureSaveFlushRoute(EndlessCardCountDiagnosticRoute.SaveFlushDeleteKey, permanentStoreKey, diagnosticContext, () => writer.MarkKeyForDeletion(permanentStoreKey));
                            }
                            removed.Add(key);
                        }

                        MeasureSaveFlushRoute(EndlessCardCountDiagnosticRoute.SaveFlushCommit, diagnosticContext, () => writer.Save());
                    }

                    lock (_syncLock)
                    {
                        if (written.Count > 0)
                            _dirty.ExceptWith(written);
                        if (written.Count > 0)
                            _persisted.UnionWith(written);
                        if (removed.Count > 0)
                        {
                            _deleted.ExceptWith(removed);
                            _persisted.ExceptWith(removed);
                            foreach (var key in removed)
                            {
                                _cache.Remove(key);
                                _scopeOf.Remove(key);
                            }
                        }
                    }

                    return FlushResult.Completed;
                }
                catch (Exception ex) when (IsSharing(ex))
                {
                    Debug.LogWarning("[Save] Deferred due to sharing violation. Will retry later. (" + ex.Message + ")");
                    MeasureSaveFlushRoute(EndlessCardCountDiagnosticRoute.SaveFlushCleanup, diagnosticContext, TryCleanupTemp);
                    return FlushResult.Deferred;
                }
            }
            finally
            {
                Interlocked.Exchange(ref _flushing, 0);
            }
        }

        private static void MeasureSaveFlushRoute(
            EndlessCardCountDiagnosticRoute route,
            EndlessCardCountDiagnosticContext diagnosticContext,
            Action action)
        {
            EndlessCardCountDiagnostics.Measure(route, diagnosticContext, action);
        }

        private static void MeasureSaveFlushRoute(
            EndlessCardCountDiagnosticRoute route,
            string detail,
            EndlessCardCountDiagnosticContext diagnosticContext,
            Action action)
        {
            EndlessCardCountDiagnostics.Measure(route, detail, diagnosticContext, action);
        }

        // 类的数据存储字段
        public static string ClassDataKey { get => "ClassSaveData"; }

        public static string DroneSelectionKey { get => "DroneSelectionProfile"; }
        public static string DroneStableSaveKey { get => "DroneStableSaveData"; }

        public static string CameraShakeStrKey { get => "ShakeStrength"; }

        public static string VFXIntensityKey { get => "VFXIntensity"; }

        public static string LegacyAbilityEffectKey { get => "AbilityEffect"; }

        public static string GameProgressSaveKey { get => "GameProgress"; }

        public static string HighestDifficultyUnlockedKey { get => "HighestDifficulty"; }
        internal static string HighestDifficultyWeakInferenceKey { get => "HighestDifficultyWeakInference"; }

        public static string ClearedDifficultiesKey { get => "ClearedDifficulties"; }

        public static string ClearedSelectionDifficultiesKey { get => "ClearedSelectionDifficulties"; }
        public static string ClearedWeaponSeriesKey { get => "ClearedWeaponSeries"; }
        public static string DifficultyKey { get => "Difficulty"; }

        //默认（最低）难度依据存储key
        public static string DefaultDifficultyKey { get => "DefaultDifficulty"; }

        public static string LevelSaveKey { get => "LevelSaveKey"; }

        public static string LevelSaveKeyEndless { get => "LevelSaveKey_Endless"; }

        public static string LevelSaveKeyEndlessNew { get => "LevelSaveKeyEndlessNew"; }

        public static string CardKey { get => "Card"; }

        public static string RelicKey { get => "Relic"; }

        public static string StatForgeKey { get => "StatForge"; }

        public static string ResourcesKey { get => "Resources"; }
        public static string TalentsKey { get => "Talents"; }

        /// <summary>专长树节点可见性存储key</summary>
        public static string TalentVisibilityKey { get => "TalentVisibility"; }

        public static string WeaponKey { get => "Weapon"; }
    }
}
