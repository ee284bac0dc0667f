/*
 * Manages a game's save storage: three numbered slot files and one global file, each read and
 * written through an ES3 settings object that is built lazily and dropped whenever the data
 * directory or the slot changes. Global-setting reads and writes catch their errors. A
 * file-sharing failure is treated as temporary, and any other failure as corruption that moves the
 * global file aside and rewrites it with the current slot. Switching slots first flushes or
 * discards the old slot's dirty data, resumes pending deletions, and recovers transactions and
 * schema on the new slot. It then clears all caches, records the new slot globally and reloads the
 * per-slot collections. Endless-mode shadow and restore-commit work that cannot finish is held in
 * static pending fields and retried once later, and reentry guards make a nested retry return
 * early.
 */
using System;
using System.IO;
using ES3Internal;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using Sirenix.OdinInspector;
using Cysharp.Threading.Tasks;
using DG.Tweening;

namespace DALROVO {
    /// <summary>
    /// POB存档工具类 - 多槽位版本
    /// 
    /// 架构概述：
    ///   - 3个槽位（Slot_1~3），独立 ES3 文件，各含两个存储域：
    ///     (1) Run域:   native ES3 key "__S__:{logicalKey}"
    ///     (2) Perm域:  native ES3 key "{logicalKey}"，含 LevelSaveKey + ResourcesKey
    ///   - 全局域（Global.es3）：GlobalSettings / VFXIntensity / CurrentSlot
    /// </summary>
    public static partial class SaveUtilities {
        // ==================== 二级域键前缀 ====================
        private const string RUN_PREFIX = "__S__:"; // Run 域

        // ==================== 无尽模式域前缀 ====================
        private const string ENDLESS_SESSION_PREFIX = "__E__:";
        private const string ENDLESS_PERM_PREFIX = "__EP__:";
        private const string ENDLESS_SHADOW_MANIFEST_KEY = "__ESM__";

        private const string ENDLESS_SESSION_GENERATION_PREFIX = "__EG__:";
        private const string ENDLESS_PERM_GENERATION_PREFIX = "__EPG__:";

        /// <summary>
        /// Keys whose name ends with this suffix count as usage keys in IsUsageKey. The match is
        /// ordinal and case-sensitive, so "WeaponUsage" matches but "weaponusage" does not.
        /// </summary>
        private const string USAGE_KEY_SUFFIX = "Usage";

        /// <summary>
        /// Slot indices are 1-based, and the valid range is 1 to MaxSlots inclusive. Several
        /// methods below clamp or reject indices against this bound.
        /// </summary>
        public const int MaxSlots = 3;
        internal const string MergeResourcesIntoSlotOperation = "MergeResourcesIntoSlot";

        /// <summary>运行时覆盖的持久化数据目录（一般不用设置，用于自动化注入）</summary>
        private static string _persistentDataPathOverride;

        // ==================== ES3 设置缓存 ====================

        private static ES3Settings _slotSettings;
        /// <summary>
        /// Cached settings objects, where null means they are rebuilt from the current path on next
        /// access. For that reason, every path override change and slot change below resets them.
        /// </summary>
        private static ES3Settings _globalSettings;

        /// <summary>
        /// The level-save object and its flag are set separately. The run-to-hub recovery stores
        /// the repaired save here but leaves the flag false, and ClearAllCache resets both.
        /// </summary>
        private static LevelSaveData _cachedLevelSave;
        private static bool _hasCachedLevelSave;

        /// <summary>
        /// Compared with IOException.HResult in IsSharing. The unchecked cast lets a hex literal
        /// with its high bit set become a negative int.
        /// </summary>
        private const int HR_SHARING_VIOLATION = unchecked((int)0x80070020);
        /// <summary>
        /// An int rather than a bool, so it can be reset atomically with Interlocked.Exchange at
        /// runtime start.
        /// </summary>
        private static int _flushing = 0;

        /// <summary>无尽 shadow 的待重试操作类型。</summary>
        private enum EndlessShadowPendingOp {
            None,
            Preserve,
            /// <summary>
            /// Clear outranks Preserve. While Clear is pending, a Preserve request is ignored, and
            /// a Clear request replaces a pending Preserve.
            /// </summary>
            Clear,
        }

        /// <summary>
        /// Only one pending shadow operation is held at a time. The two bools that follow are its
        /// arguments and matter only for the matching operation.
        /// </summary>
        private static EndlessShadowPendingOp _endlessShadowPendingOp = EndlessShadowPendingOp.None;
        private static bool _pendingPreserveIncludeUsageKeys;
        private static bool _pendingClearSkipUsageKeys;
        /// <summary>
        /// Reentry guards. A retry that starts while another retry of the same kind is running
        /// returns true at once instead of nesting.
        /// </summary>
        private static bool _retryingEndlessShadowPending;
        /// <summary>
        /// Holds one endless restore whose commit marker could not yet be written, along with the
        /// data instance and the usage-key choice to retry it with.
        /// </summary>
        private static bool _endlessRestoreCommitPending;
        private static EndlessSaveData _pendingEndlessRestoreCommitData;
        private static bool _pendingEndlessRestoreCommitIncludeUsageKeys;
        private static bool _retryingEndlessRestoreCommit;
        private static bool _refreshingNewEndlessCheckpointAfterFlush;

        public const float DefaultParticleInterval = 0.1f;

        private const string WeaponBanKeyV2 = "WeaponBan_V2";
        private const string CardBanKeyV2 = "CardBan_V2";
        private const string NegativeEffectCardBanKey = "DisableNegativeEffectCards";
        /// <summary>
        /// Per-slot flag. ClearAllCache resets it to false before the slot data is reloaded.
        /// </summary>
        public static bool DisableNegativeEffectCards;

        private const string catBarStockKey = "CatBarStock";
        private const string MenuStockKey = "MenuStock";

        private static EndlessSettlementState endlessSettlement;
        private static bool savingEndlessSettlement;
        internal const string EndlessSettlementWriteOperation = "EndlessSettlement";

        #region 键定义

        /// <summary>
        /// A non-null, non-empty override takes precedence. Otherwise Unity's persistentDataPath is
        /// used.
        /// </summary>
        private static string PersistentDataPath {
            get {
                if (!string.IsNullOrEmpty(_persistentDataPathOverride))
                    return _persistentDataPathOverride;
                return Application.persistentDataPath;
            }
        }

        /// <summary>
        /// Nulling both cached settings forces them to be rebuilt from the new path on next access.
        /// Without this they would keep pointing into the previous directory.
        /// </summary>
        internal static void SetPersistentDataPathOverrideForAutomation(string path) {
            _persistentDataPathOverride = path;
            _slotSettings = null;
            _globalSettings = null;
        }

        /// <summary>
        /// The previous override and the current slot index are captured into the scope before the
        /// path changes, so the scope can later hand both back for restoration.
        /// </summary>
        internal static AutomationPersistentDataPathScope BeginPersistentDataPathOverrideForAutomation(string path) {
            AutomationPersistentDataPathScope scope = new AutomationPersistentDataPathScope(
                _persistentDataPathOverride,
                CurrentSlotIndex);
            SetPersistentDataPathOverrideForAutomation(path);

            return scope;
        }

        /// <summary>
        /// Caches are cleared before the path is restored so that nothing read from the automation
        /// directory survives. This also empties the dirty set, so the following SwitchSlot does
        /// not flush automation data into the restored slot. The saved slot is clamped into
        /// 1..MaxSlots, and SwitchSlot's result becomes the return value.
        /// </summary>
        private static bool TryRestorePersistentDataPathAfterAutomation(
            string previousPathOverride,
            int previousSlotIndex) {
            ClearAllCache();
            _persistentDataPathOverride = previousPathOverride;
            _slotSettings = null;
            _globalSettings = null;
            CurrentSlotIndex = Mathf.Clamp(previousSlotIndex, 1, MaxSlots);
            return SwitchSlot(CurrentSlotIndex);
        }

        /// <summary>
        /// Runs at SubsystemRegistration, early in player startup. It returns the path override,
        /// slot index, cached settings, caches, flush flag and diagnostic switches to their initial
        /// values.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetPersistentDataPathOverrideForRuntimeStart() {
            _persistentDataPathOverride = null;
            CurrentSlotIndex = 1;
            _slotSettings = null;
            _globalSettings = null;
            ClearAllCache();
            Interlocked.Exchange(ref _flushing, 0);

            SlotSwitchDryRun = false;
            TransactionalSlotWriterEnabled = false;
            TransactionalEndlessWriterEnabled = false;
            ReloadSlotDiagnosticsEnabled = false;

            _refreshingNewEndlessCheckpointAfterFlush = false;
        }

        private static string GlobalFilePath => PersistentDataPath + "/Global.es3";

        private static string SlotFilePath => GetSlotFilePath(CurrentSlotIndex);

        /// <summary>
        /// Backup names follow CurrentSlotIndex. For slot 2 they resolve to Slot_2_BackUp.es3 and
        /// Slot_2_BackUp.prev.es3 in the data directory.
        /// </summary>
        private static string SlotBackupPath => PersistentDataPath + $"/Slot_{CurrentSlotIndex}_BackUp.es3";

        private static string SlotBackupPreviousPath => PersistentDataPath + $"/Slot_{CurrentSlotIndex}_BackUp.prev.es3";

        public static string CurrentSlotDataDirectoryPath => GetSlotDataDirectoryPath(CurrentSlotIndex);
        private static string LegacySaveFilePath => PersistentDataPath + "/SaveFile.es3";
        private static string LegacyBackupPath => PersistentDataPath + "/SaveFile_BackUp.es3";

        // === 槽位路径辅助 ===
        private static string GetSlotDataDirectoryPath(int slotIndex)
            => Path.Combine(PersistentDataPath, $"Slot_{slotIndex}");

        /// <summary>
        /// Slot 1 resolves to Slot_1.es3 in the data directory. No range check happens here, so
        /// callers validate the index first.
        /// </summary>
        private static string GetSlotFilePath(int slotIndex)
            => Path.Combine(PersistentDataPath, $"Slot_{slotIndex}.es3");

        /// <summary>
        /// Built lazily from the current slot path. Code that changes CurrentSlotIndex must also
        /// replace or null _slotSettings, as SwitchSlot and LoadLastUsedSlot do, or reads will hit
        /// the old slot's file.
        /// </summary>
        public static ES3Settings SlotSettings
            => _slotSettings ?? (_slotSettings = new ES3Settings(SlotFilePath));

        public static ES3Settings GlobalSettings
            => _globalSettings ?? (_globalSettings = new ES3Settings(GlobalFilePath));

        /// <summary>
        /// 安全加载全局设置。key 不存在时返回 defaultValue，不抛出异常。
        /// 当 Global.es3 整体解析失败（Sharing violation / JSON 损坏）时，按文件锁与真损坏区分：
        /// 文件锁 → 返回默认值并保留文件待下次重试；真损坏 → 隔离 .corrupt.bak + 重建。
        /// </summary>
        public static T TryLoadGlobalSetting<T>(string key, T defaultValue) {
            try {
                // The file and key are checked before loading, so missing data returns
                // defaultValue without going through the exception path.
                if (!ES3.FileExists(GlobalSettings))
                    return defaultValue;

                if (!ES3.KeyExists(key, GlobalSettings))
                    return defaultValue;

                return ES3Compat.Load<T>(key, defaultValue, GlobalSettings);
            } catch (Exception ex) {
                // A sharing failure leaves Global.es3 untouched. Any other failure is treated as
                // corruption and recreates the file. In both cases this call still returns
                // defaultValue.
                if (IsSharing(ex)) {
                    // 文件锁：保留 Global.es3 原样，等下次访问恢复
                    Debug.LogWarning($"[Save] Global setting '{key}' load deferred because Global.es3 is temporarily unavailable. Using default value.");
                } else {
                    Debug.LogWarning($"[Save] Failed to load global setting '{key}': {ex.Message}. Using default value.");
                    TryRecreateGlobalSettingsFile();
                }
                return defaultValue;
            }
        }

        /// <summary>
        /// Any exception is reported as false, so callers cannot tell a missing key from an
        /// unreadable file.
        /// </summary>
        public static bool GlobalSettingExists(string key) {
            try {
                return ES3.FileExists(GlobalSettings) && ES3.KeyExists(key, GlobalSettings);
            } catch (Exception ex) {
                Debug.LogWarning($"[Save] Failed to check global setting '{key}': {ex.Message}.");
                return false;
            }
        }

        /// <summary>
        /// 读取数值特效 / 互动覆盖层等级（Global.es3）。<b>无键时</b>使用 <paramref name="defaultValue"/>。
        /// </summary>
        public static float LoadVFXIntensitySettingDefault(float defaultValue = 1.0f) {
            // When the key is absent, this returns defaultValue directly without attempting a
            // load. When the key exists but loading fails, TryLoadGlobalSetting also yields
            // defaultValue.
            if (GlobalSettingExists(VFXIntensityKey)) {
                return TryLoadGlobalSetting(VFXIntensityKey, defaultValue);
            }

            return defaultValue;
        }

        /// <summary>
        /// 安全保存全局设置。写入失败时重建 Global.es3 并重试。
        /// </summary>
        public static void TrySaveGlobalSetting<T>(string key, T value) {
            // The save is attempted once. A sharing failure returns without retrying, so the value
            // is simply not stored this time. Other failures move the file aside, rebuild it, and
            // try exactly one more save. A second failure is logged, not thrown.
            try {
                ES3.Save(key, value, GlobalSettings);
            } catch (Exception ex) {
                if (IsSharing(ex)) {
                    Debug.LogWarning($"[Save] Global setting '{key}' save deferred because Global.es3 is temporarily unavailable.");
                    return;
                }
                Debug.LogWarning($"[Save] Failed to save global setting '{key}': {ex.Message}. Recreating Global.es3.");
                TryRecreateGlobalSettingsFile();
                try {
                    ES3.Save(key, value, GlobalSettings);
                } catch (Exception retryEx) {
                    Debug.LogError($"[Save] Failed to save global setting '{key}' after recreating Global.es3: {retryEx.Message}");
                }
            }
        }

        /// <summary>
        /// The broken file is renamed with a .corrupt timestamp .bak suffix instead of being
        /// deleted. Fresh settings are then built and CurrentSlot, clamped to 1..MaxSlots, is
        /// written first, so the new file still records the active slot.
        /// </summary>
        private static void TryRecreateGlobalSettingsFile() {
            try {
                var globalPath = GlobalFilePath;
                if (File.Exists(globalPath)) {
                    var backupPath = globalPath + ".corrupt." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bak";
                    File.Move(globalPath, backupPath);
                    Debug.LogWarning($"[Save] Corrupt Global.es3 moved to: {backupPath}");
                }

                _globalSettings = new ES3Settings(GlobalFilePath);
                ES3.Save("CurrentSlot", Mathf.Clamp(CurrentSlotIndex, 1, MaxSlots), GlobalSettings);
            } catch (Exception ex) when (IsSharing(ex)) {
                Debug.LogWarning("[Save] Skipped recreating Global.es3 because it is temporarily unavailable.");
            } catch (Exception ex) {
                Debug.LogError($"[Save] Failed to recreate Global.es3: {ex.Message}");
            }
        }

        /// <summary>检查当前槽位文件是否存在</summary>
        public static bool SlotFileExists() => ES3.FileExists(SlotSettings);

        /// <summary>
        /// 公共：检查当前槽位是否存在指定 key（Perm 域 native）。供 UI / 主菜单等外部代码使用。
        /// </summary>
        public static bool PermKeyExists(string key) {
            // Both the existence checks and any read errors yield false. This looks only at the
            // native key, so a Run-scoped key stored with its prefix is not found by its logical
            // name.
            try {
                return ES3.FileExists(SlotSettings) && ES3.KeyExists(key, SlotSettings);
            } catch (Exception ex) {
                Debug.LogWarning($"[Save] Failed to check permanent key '{key}': {ex.Message}.");
                return false;
            }
        }

        /// <summary>
        /// Read-only views over the live cache and dirty collections, not copies, so they reflect
        /// later changes.
        /// </summary>
        public static IReadOnlyDictionary<string, object> Cache => _cache;
        public static IReadOnlyCollection<string> Dirty => _dirty;

        internal static RunToHubRecoveryResult RecoverCurrentRunToHubBeforeLoad(
            LevelSaveData loadedSave,
            string baseRoomName,
            string rememberedHubRoomName,
            bool weeklyTowerRun = false) {
            var weeklyManager = DALROVO.Managers.WeeklyChallengeManager.Instance;
            // Weekly mode counts as active only when the manager exists, is ready, has a non-empty
            // leaderboard name, and has a rule set that validates. Otherwise the leaderboard and
            // rule set are passed on as null.
            bool weeklyActive = weeklyManager?.IsReady == true
                && !string.IsNullOrEmpty(weeklyManager.LeaderboardName)
                && weeklyManager.SelectedRuleSet != null
                && weeklyManager.SelectedRuleSet.Validate(out _);
            string weeklyLeaderboard = weeklyActive ? weeklyManager.LeaderboardName : null;
            DALROVO.Utilities.BlueprintV2.SelectedWeeklyRuleSet weeklyRuleSet = weeklyActive
                ? weeklyManager.SelectedRuleSet
                : null;
            var plan = RunToHubRecoveryService.ClassifyRecovery(
                loadedSave, baseRoomName, rememberedHubRoomName,
                weeklyActive, weeklyLeaderboard, weeklyRuleSet,
                weeklyTowerRun);
            // Classification runs before any storage work. When it yields None, the loaded save is
            // returned untouched and nothing is written.
            if (plan == RunToHubRecoveryTrigger.None) {
                return new RunToHubRecoveryResult {
                    Status = RunToHubRecoveryStatus.NotRequired,
                    LevelSave = loadedSave
                };
            }

            // The recovery service performs the repair on the current slot file, using the same
            // weekly arguments that the classification saw.
            var result = new RunToHubRecoveryService(TransactionStorage).Recover(
                CurrentSlotIndex,
                SlotSettings.FullPath,
                SlotSettings,
                LevelSaveKey,
                baseRoomName,
                rememberedHubRoomName,
                weeklyActive,
                weeklyLeaderboard,
                weeklyRuleSet,
                weeklyTowerRun);
            // The cache is updated only when the service reports an actual repair, so it matches
            // what was written to disk.
            if (result.WasRepaired) {
                ApplyRunToHubRecoveryToCache(result);
            }

            return result;
        }

        /// <summary>
        /// Mirrors a recovery that is already on disk. The level save and resources enter the cache
        /// as Permanent, persisted and not dirty, so no later flush rewrites them. Every cleared
        /// store key is dropped from all five tracking collections.
        /// </summary>
        private static void ApplyRunToHubRecoveryToCache(RunToHubRecoveryResult result) {
            lock (_syncLock) {
                _cache[LevelSaveKey] = result.LevelSave;
                _scopeOf[LevelSaveKey] = SaveScope.Permanent;
                _dirty.Remove(LevelSaveKey);
                _deleted.Remove(LevelSaveKey);
                _persisted.Add(LevelSaveKey);

                // The resources are copied into a new dictionary, so the cache does not share its
                // instance with the recovery result.
                _cache[ResourcesKey] = new Dictionary<ResourceType, int>(result.PreservedResources);
                _scopeOf[ResourcesKey] = SaveScope.Permanent;
                _dirty.Remove(ResourcesKey);
                _deleted.Remove(ResourcesKey);
                _persisted.Add(ResourcesKey);

                foreach (string storeKey in result.ClearedStoreKeys) {
                    // Store keys may carry the Run prefix, and the cache is indexed by logical
                    // key. For example, "__S__:Gold" must become "Gold" to match.
                    string logicalKey = ToLogicalKey(storeKey);
                    _cache.Remove(logicalKey);
                    _scopeOf.Remove(logicalKey);
                    _dirty.Remove(logicalKey);
                    _deleted.Remove(logicalKey);
                    _persisted.Remove(logicalKey);
                }
            }

            // Set outside the lock. The flag stays false even though a repaired save is stored.
            _cachedLevelSave = result.LevelSave;
            _hasCachedLevelSave = false;
        }

        internal static bool IsUsageKey(string key) {
            return key.EndsWith(USAGE_KEY_SUFFIX, StringComparison.Ordinal);
        }

        internal static bool IsEndlessRestoreIncomplete { get; private set; }

        /// <summary>
        /// Drops any pending shadow and restore-commit work and clears both reentry guards along
        /// with the incomplete-restore flag.
        /// </summary>
        internal static void ResetEndlessRestoreState() {
            IsEndlessRestoreIncomplete = false;
            ClearEndlessShadowPending();
            ClearEndlessRestoreCommitPending();
            _retryingEndlessShadowPending = false;
            _retryingEndlessRestoreCommit = false;
        }

        /// <summary>判断异常是否为文件共享冲突（当前进程或外部进程）</summary>
        private static bool IsSharing(Exception ex) {
            // Walks the whole InnerException chain, so a sharing failure wrapped in another
            // exception is still recognised. A match is either the HResult or one of two message
            // phrases, compared case-insensitively.
            for (var e = ex; e != null; e = e.InnerException) {
                if (e is IOException io && io.HResult == HR_SHARING_VIOLATION)
                    return true;

                var msg = e.Message;
                if (msg?.IndexOf("Sharing violation", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
                if (msg?.IndexOf("being used by another process", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        private static void LogSlotTemporarilyUnavailable(string operation, Exception ex) {
            Debug.LogWarning($"[Save] Slot {CurrentSlotIndex} {operation} deferred because the save file is temporarily unavailable. ({ex.Message})");
        }

        /// <summary>
        /// Writes to the current slot, using the index as it stands at call time.
        /// </summary>
        private static bool TryRunSlotWrite(string operation, Action action) {
            return TryRunSlotWrite(CurrentSlotIndex, operation, action);
        }

        /// <summary>
        /// Returns false without running the action when the slot is write-protected or has a
        /// pending deletion. A protection reason is logged only when one can be fetched. Only
        /// sharing failures from the action are caught and reported as false. Any other exception
        /// propagates to the caller.
        /// </summary>
        private static bool TryRunSlotWrite(int slotIndex, string operation, Action action) {
            if (!SlotWriteGuard.IsWriteAllowed(slotIndex)) {
                if (SlotWriteGuard.TryGetProtection(slotIndex, out var protection)) {
                    Debug.LogWarning(
                        $"[Save] Slot {slotIndex} {operation} blocked by {protection.Reason}. " +
                        protection.Details);
                }
                return false;
            }

            if (!TryAuthorizeNoPendingDeletion(slotIndex, operation)) {
                return false;
            }

            try {
                action();
                return true;
            } catch (Exception ex) when (IsSharing(ex)) {
                Debug.LogWarning($"[Save] {operation} deferred due to sharing violation. Will retry later. ({ex.Message})");
                TryCleanupTemp();
                return false;
            }
        }

        /// <summary>
        /// Repeated Preserve requests combine their include-usage flags with OR, so a single
        /// request that includes usage keys makes the retry include them.
        /// </summary>
        private static void MarkEndlessShadowPreservePending(bool includeUsageKeys) {
            if (_endlessShadowPendingOp == EndlessShadowPendingOp.Clear) {
                // 已有 Clear-pending 时不再 Preserve：保持 Clear-pending，重试仍走 Clear 分支。
                return;
            }
            _endlessShadowPendingOp = EndlessShadowPendingOp.Preserve;
            _pendingPreserveIncludeUsageKeys |= includeUsageKeys;
        }

        /// <summary>
        /// 清理 shadow 是幂等操作。追加 Clear 时必须替换较窄 Preserve。
        /// </summary>
        private static void MarkEndlessShadowClearPending(bool skipUsageKeys) {
            // The first Clear takes the caller's skip flag, and later Clears combine with AND. For
            // example, true then false gives false, so the retry clears usage keys if any request
            // wanted them cleared. The Preserve flag is dropped because Clear supersedes it.
            if (_endlessShadowPendingOp != EndlessShadowPendingOp.Clear) {
                _pendingClearSkipUsageKeys = skipUsageKeys;
            } else {
                _pendingClearSkipUsageKeys &= skipUsageKeys;
            }
            _endlessShadowPendingOp = EndlessShadowPendingOp.Clear;
            _pendingPreserveIncludeUsageKeys = false;
        }

        private static void ClearEndlessShadowPending() {
            _endlessShadowPendingOp = EndlessShadowPendingOp.None;
            _pendingPreserveIncludeUsageKeys = false;
            _pendingClearSkipUsageKeys = false;
        }

        private static void MarkEndlessRestoreCommitPending(EndlessSaveData data, bool includeUsageKeys) {
            // A request for the same data instance, compared by reference, keeps the include-usage
            // flag with OR. A different instance replaces both the data and the flag.
            bool sameData = ReferenceEquals(data, _pendingEndlessRestoreCommitData);
            _endlessRestoreCommitPending = true;
            _pendingEndlessRestoreCommitData = data;
            _pendingEndlessRestoreCommitIncludeUsageKeys = sameData
                ? _pendingEndlessRestoreCommitIncludeUsageKeys || includeUsageKeys
                : includeUsageKeys;
        }

        private static void ClearEndlessRestoreCommitPending() {
            _endlessRestoreCommitPending = false;
            _pendingEndlessRestoreCommitData = null;
            _pendingEndlessRestoreCommitIncludeUsageKeys = false;
        }

        /// <summary>
        /// restoreApplied=true 的提交标记在待提交数据仍未落盘时需要延后。
        /// </summary>
        private static bool ShouldDeferEndlessRestoreCommitMarker(EndlessSaveData data) {
            // All four conditions must hold: a commit is pending, the same instance by reference,
            // non-null, and already marked restoreApplied. Any other data is never deferred here.
            return _endlessRestoreCommitPending
                && ReferenceEquals(data, _pendingEndlessRestoreCommitData)
                && data != null
                && data.restoreApplied;
        }

        private static bool RetryPendingEndlessShadowOnce() {
            // Returns true when there is nothing to do: a retry is already running, nothing is
            // pending, or an endless restore is incomplete. In that last case the pending
            // operation is left in place for later.
            if (_retryingEndlessShadowPending || _endlessShadowPendingOp == EndlessShadowPendingOp.None
                || IsEndlessRestoreIncomplete) {
                return true;
            }

            // The pending state is copied and cleared before running, so the retried operation can
            // register a fresh pending entry of its own if it fails again.
            EndlessShadowPendingOp op = _endlessShadowPendingOp;
            bool includeUsageKeys = _pendingPreserveIncludeUsageKeys;
            bool skipUsageKeys = _pendingClearSkipUsageKeys;
            ClearEndlessShadowPending();

            _retryingEndlessShadowPending = true;
            try {
                bool retried = op switch {
                    EndlessShadowPendingOp.Preserve => TryPreserveAllKeysForEndless(includeUsageKeys),
                    EndlessShadowPendingOp.Clear => TryClearPreservedKeysForEndlessExcept(null, skipUsageKeys: skipUsageKeys),
                    _ => true
                };
                // This method re-marks only a failed Clear, using the same skip flag. A failed
                // Preserve is not re-marked here.
                if (!retried && op == EndlessShadowPendingOp.Clear) {
                    MarkEndlessShadowClearPending(skipUsageKeys);
                }

                return retried;
            } finally {
                _retryingEndlessShadowPending = false;
            }
        }

        /// <summary>
        /// The order of steps matters. The live endless data is flushed first, then the shadow
        /// baseline is preserved, and only then is the pending data saved with its commit marker,
        /// so the marker does not land before the data it confirms. Any failed step returns false
        /// and keeps the pending state. Only full success clears it.
        /// </summary>
        private static bool RetryPendingEndlessRestoreCommitOnce(bool triggerSaveGameEvent) {
            if (_retryingEndlessRestoreCommit || !_endlessRestoreCommitPending) {
                return true;
            }

            EndlessSaveData pending = _pendingEndlessRestoreCommitData;
            // A pending flag with no data cannot be committed, so it is cleared and counted as
            // done.
            if (pending == null) {
                ClearEndlessRestoreCommitPending();
                return true;
            }

            bool includeUsageKeys = _pendingEndlessRestoreCommitIncludeUsageKeys;
            _retryingEndlessRestoreCommit = true;
            try {
                if (triggerSaveGameEvent) {
                    BaseEvent<SaveGameEvent>.Trigger();
                }

                // The endless key is taken off the dirty set under the shared lock before
                // flushing. The pending data is instead written explicitly by
                // TrySaveEndlessImmediately as the last step.
                lock (_syncLock) {
                    _dirty.Remove(EndlessSaveKey);
                }

                // If the live Endless flush is deferred, restoreApplied must remain pending.
                if (!FlushThenRetryPendingEndlessShadow(false, nameof(RetryPendingEndlessRestoreCommitOnce))) {
                    Debug.LogWarning("[Endless] RestoreEndlessInventory: live restore persistence deferred; restoreApplied commit marker will remain pending.");
                    return false;
                }

                if (!TryPreserveAllKeysForEndless(includeUsageKeys)) {
                    Debug.LogWarning("[Endless] RestoreEndlessInventory: shadow baseline persistence deferred; restoreApplied commit marker will remain pending.");
                    return false;
                }

                if (!TrySaveEndlessImmediately(pending, true)) {
                    Debug.LogWarning("[Endless] RestoreEndlessInventory: restoreApplied commit marker deferred.");
                    return false;
                }

                ClearEndlessRestoreCommitPending();
                return true;
            } finally {
                _retryingEndlessRestoreCommit = false;
            }
        }

        #endregion

        private static void TryCleanupTemp() {
        }

        // 键前缀转换工具（内部使用）
        private static string ToStoreKey(string logicalKey, SaveScope scope) {
            // Session scope gets the Run prefix, so "Gold" becomes "__S__:Gold". Every other scope
            // stores the logical key unchanged.
            return scope switch {
                SaveScope.Session => RUN_PREFIX + logicalKey,
                _ => logicalKey
            };
        }

        /// <summary>
        /// Reverses ToStoreKey for Session keys only. A key without the prefix comes back
        /// unchanged, and the ordinal comparison requires an exact prefix match.
        /// </summary>
        private static string ToLogicalKey(string storeKey) {
            if (storeKey.StartsWith(RUN_PREFIX, StringComparison.Ordinal))
                return storeKey.Substring(RUN_PREFIX.Length);
            return storeKey;
        }

        // ==================== 槽位管理 API ====================

        /// <summary>
        /// 切换到指定槽位
        /// </summary>
        /// <param name="slotIndex">槽位索引（1/2/3）</param>
        public static bool SwitchSlot(int slotIndex) {
            // Out-of-range indices are rejected before any state changes, so 0 or 4 leave the
            // current slot untouched.
            if (slotIndex < 1 || slotIndex > MaxSlots) {
                Debug.LogError($"[Save] Invalid slot index: {slotIndex}. Must be 1-{MaxSlots}.");
                return false;
            }

            bool pendingDeletionElsewhere;
            try {
                // If pending deletions for the target slot cannot be inspected, the target is
                // write-protected as deletion-pending and the switch is refused.
                pendingDeletionElsewhere = SlotStorageInventory.EnumeratePendingDeletionDirectories(
                    PersistentDataPath,
                    slotIndex).Count > 0;
            } catch (Exception ex) {
                SlotWriteGuard.Protect(
                    slotIndex,
                    SlotWriteBlockReason.ReadOnlyDeletionPending,
                    "Slot deletion state could not be inspected: " + ex.Message);
                Debug.LogError($"[Save] SwitchSlot({slotIndex}) could not inspect pending deletion state: " + ex.Message);
                return false;
            }
            // The current slot counts as deletion-pending when the target is the current slot and
            // has pending deletion directories, or when the current slot has a recorded pending
            // deletion.
            bool currentDeletionIsPending = (pendingDeletionElsewhere && slotIndex == CurrentSlotIndex)
                || IsSlotDeletionPending(CurrentSlotIndex);
            // A deletion-pending current slot is protected and its cache discarded, not flushed,
            // so its unsaved changes are dropped. Otherwise dirty data is flushed when writes are
            // allowed, and a failed flush aborts before anything has switched.
            if (currentDeletionIsPending) {
                SlotWriteGuard.Protect(
                    CurrentSlotIndex,
                    SlotWriteBlockReason.ReadOnlyDeletionPending,
                    "A durable slot deletion intent is incomplete.");
                ClearAllCache();
            } else if (_dirty.Count > 0 && SlotWriteGuard.IsWriteAllowed(CurrentSlotIndex)
                && !TrySaveGameAndFlush(true)) {
                Debug.LogError($"[Save] SwitchSlot({slotIndex}) aborted because Slot {CurrentSlotIndex} could not be flushed.");
                return false;
            }

            if (!TryResumePendingSlotDeletion(slotIndex, out string deletionFailure)) {
                Debug.LogError($"[Save] SwitchSlot({slotIndex}) blocked by incomplete slot deletion: {deletionFailure}");
                return false;
            }

            // The old index and settings are kept so the finally block can restore them on any
            // failure or early return. The new slot becomes current first because the recovery and
            // schema steps operate on the current slot.
            int previousSlotIndex = CurrentSlotIndex;
            ES3Settings previousSlotSettings = _slotSettings;
            CurrentSlotIndex = slotIndex;
            _slotSettings = new ES3Settings(SlotFilePath);

            bool switchPrepared = false;
            try {
                // When recovery cannot be attempted for the schema state,
                // EnsureCurrentSlotSchemaWritable is still called, but the switch fails regardless
                // of its result.
                if (!CanAttemptCurrentSlotRecovery(GetCurrentSlotSchemaDisposition())) {
                    EnsureCurrentSlotSchemaWritable();
                    return false;
                }

                if (!TryRecoverPendingSlotTransaction()) {
                    return false;
                }

                if (!EnsureCurrentSlotSchemaWritable()) {
                    return false;
                }

                MigrateCurrentSlotTypeNamesIfNeeded();
                switchPrepared = true;
            } finally {
                if (!switchPrepared) {
                    CurrentSlotIndex = previousSlotIndex;
                    // If there were no cached settings for the old slot, fresh ones are built from
                    // its path.
                    _slotSettings = previousSlotSettings ?? new ES3Settings(GetSlotFilePath(previousSlotIndex));
                }
            }

            // Only after preparation succeeds are caches cleared, the new slot recorded globally,
            // and the per-slot collections reloaded. Listeners are notified unless
            // SlotSwitchDryRun is set.
            ClearAllCache();
            TrySaveGlobalSetting("CurrentSlot", slotIndex);
            ReloadSlotData();

            if (!SlotSwitchDryRun) {
                BaseEvent<SlotSwitchedEvent, int>.Trigger(slotIndex);
            }

            return true;
        }

        /// <summary>
        /// The five tracking collections are cleared together under the shared lock. The endless
        /// pending state, the level-save cache, and the per-slot collections and flags are reset
        /// outside the lock.
        /// </summary>
        private static void ClearAllCache() {
            lock (_syncLock) {
                _cache.Clear();
                _dirty.Clear();
                _deleted.Clear();
                _persisted.Clear();
                _scopeOf.Clear();
            }
            ClearEndlessShadowPending();
            ClearEndlessRestoreCommitPending();
            _retryingEndlessShadowPending = false;
            _retryingEndlessRestoreCommit = false;
            _cachedLevelSave = null;
            _hasCachedLevelSave = false;
            CollectedWeaponIDs.Clear();
            CollectedCardIDs.Clear();
            CollectedRelicIDs.Clear();
            DisableNegativeEffectCards = false;
            catBarStock.Clear();
            CatBarMenu.Clear();
        }

        /// <summary>Reserved internal flag. Detailed reload diagnostics are intentionally disabled at runtime.</summary>
        internal static bool ReloadSlotDiagnosticsEnabled { get; set; }

        /// <summary>
        /// The loss check must follow all the loads because it compares the loaded collections with
        /// key presence in the slot file. The flush runs last, after every load.
        /// </summary>
        private static void ReloadSlotData() {
            LoadWeaponCollection();
            LoadCardCollection();
            LoadRelicCollection();
            LoadWeaponBan();
            LoadCardBan();
            LoadNegativeEffectCardBan();
            LoadCatBarStock();
            LoadMenu();

            if (ShouldReportCollectionDataLoss(SlotSettings)) {
                ReportCollectionDataLoss();
            }

            FlushDirtyOnly();
        }

        /// <summary>
        /// Loss means a collection key exists in the slot file but the loaded collection is empty.
        /// A file with a weapon key and zero loaded weapons reports loss. A missing key with zero
        /// weapons does not.
        /// </summary>
        private static bool ShouldReportCollectionDataLoss(ES3Settings settings) {
            bool weaponKeyExisted = HasHistoricalCollectionKey(settings, CollectionWeaponKey);
            bool cardKeyExisted = HasHistoricalCollectionKey(settings, CollectionCardKey);
            bool relicKeyExisted = HasHistoricalCollectionKey(settings, CollectionRelicKey);

            bool weaponLost = weaponKeyExisted && CollectedWeaponIDs.Count == 0;
            bool cardLost = cardKeyExisted && CollectedCardIDs.Count == 0;
            bool relicLost = relicKeyExisted && CollectedRelicIDs.Count == 0;
            return weaponLost || cardLost || relicLost;
        }

        /// <summary>
        /// A read error counts as the key being absent, which suppresses a loss report instead of
        /// raising one.
        /// </summary>
        private static bool HasHistoricalCollectionKey(ES3Settings settings, string key) {
            try {
                return ES3.KeyExists(key, settings);
            } catch {
                return false;
            }
        }

        private static void ReportCollectionDataLoss() {
            // Key presence is checked again here so the report carries each collection's
            // individual state. Any failure while building or sending the report is only logged as
            // a warning.
            try {
                bool weaponKeyExisted = HasHistoricalCollectionKey(SlotSettings, CollectionWeaponKey);
                bool cardKeyExisted = HasHistoricalCollectionKey(SlotSettings, CollectionCardKey);
                bool relicKeyExisted = HasHistoricalCollectionKey(SlotSettings, CollectionRelicKey);

                var reportData = new Dictionary<string, object> {
                    ["auto_report"] = true,
                    ["report_type"] = "collection_data_loss",
                    ["slot_index"] = CurrentSlotIndex,
                    ["slot_file"] = SlotFilePath,
                    ["game_version"] = POBAssetsData.CurrentVersion,
                    ["card_config_ready"] = (POBAssets.CardConfig?.CardData != null),
                    ["weapon_config_ready"] = (POBAssets.WeaponConfig?.WeaponCatalog != null),
                    ["relic_config_ready"] = (POBAssets.RelicConfig?.RelicData != null),
                    ["card_collection_key_exists"] = cardKeyExisted,
                    ["weapon_collection_key_exists"] = weaponKeyExisted,
                    ["relic_collection_key_exists"] = relicKeyExisted,
                    ["card_collection_empty"] = (CollectedCardIDs.Count == 0),
                    ["weapon_collection_empty"] = (CollectedWeaponIDs.Count == 0),
                    ["relic_collection_empty"] = (CollectedRelicIDs.Count == 0)
                };

                POBAnalytics.ReportBug("[AutoReport] 图鉴数据丢失: 历史图鉴 key 存在但当前加载结果为空", reportData);
                Debug.LogWarning("[Save] 已自动上报图鉴数据丢失 bug 反馈");
            } catch (Exception ex) {
                Debug.LogWarning($"[Save] 自动上报失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 加载最后使用的槽位（启动时调用）
        /// </summary>
        public static void LoadLastUsedSlot() {
            // The stored slot is clamped, so 5 becomes 3 and 0 becomes 1. Any failure falls back
            // to slot 1. Unlike SwitchSlot, this only sets the index and settings, without
            // clearing caches, recovering or reloading.
            try {
                if (ES3.FileExists(GlobalFilePath)) {
                    CurrentSlotIndex = Mathf.Clamp(TryLoadGlobalSetting("CurrentSlot", 1), 1, MaxSlots);
                } else {
                    CurrentSlotIndex = 1;
                }
                _slotSettings = new ES3Settings(SlotFilePath);
            } catch (Exception ex) {
                Debug.LogError($"[Save] Failed to load last slot: {ex.Message}");
                CurrentSlotIndex = 1;
                _slotSettings = new ES3Settings(SlotFilePath);
            }
        }

        public static void MigrateCurrentSlotTypeNamesIfNeeded() {
            // A migration failure is logged and ignored, so the slot switch carries on with the
            // file as it is.
            try {
                ES3TypeStringMigration.TryMigrateFile(SlotFilePath);
            } catch (Exception ex) {
                Debug.LogWarning($"[Save] Slot {CurrentSlotIndex} type-name migration skipped: {ex.Message}");
            }
        }

        private const string TypeNameMigrationFlagKey = "__POB_ES3_MigratedTypeAssemblyNames";
        private const string StandardLevelSaveReplicaPrefix = "__RROOM__:";

        #region 槽位查询 API

        /// <summary>
        /// 检查指定槽位是否存在存档文件
        /// </summary>
        public static bool HasSaveInSlot(int slotIndex) {
            // Out-of-range indices report no save instead of throwing.
            if (slotIndex < 1 || slotIndex > MaxSlots) return false;
            return ES3.FileExists(GetSlotFilePath(slotIndex));
        }

        /// <summary>
        /// 选择槽位启动游戏时使用的槽位。
        /// 规则：优先沿用上次使用的槽位；若该槽位无存档，则兜底到最近游玩的有存档槽位。
        /// </summary>
        public static bool TryResolveLastUsedExistingSlot(out int slotIndex) {
            slotIndex = 0;

            // When Global.es3 has no stored slot, the current index is used as the default, and
            // the result is clamped to the valid range.
            int savedSlotIndex = Mathf.Clamp(TryLoadGlobalSetting("CurrentSlot", CurrentSlotIndex), 1, MaxSlots);
            var savedSlotInfo = GetSlotInfo(savedSlotIndex);
            if (savedSlotInfo.HasSave) {
                slotIndex = savedSlotIndex;
                return true;
            }

            // The fallback picks the slot with a save and the latest LastPlayedTime. Only a
            // strictly later time replaces the candidate, so on a tie between slots 1 and 3, slot
            // 1 wins.
            SlotInfo mostRecentSlot = null;
            for (int i = 1; i <= MaxSlots; i++) {
                var info = GetSlotInfo(i);
                if (!info.HasSave)
                    continue;

                if (mostRecentSlot == null || info.LastPlayedTime > mostRecentSlot.LastPlayedTime) {
                    mostRecentSlot = info;
                }
            }

            // When no slot has a save, this returns false and slotIndex stays 0.
            if (mostRecentSlot == null)
                return false;

            slotIndex = mostRecentSlot.SlotIndex;
            return true;
        }
        /// <summary>
        /// 读取指定槽位的货币快照（用于选槽界面展示，不修改当前槽位）
        /// </summary>
        public static bool TryLoadResourcesForSlot(int slotIndex, out Dictionary<ResourceType, int> resources) {
            // A separate settings object for the requested slot leaves the current slot and its
            // cache untouched. resources is never null on return: it is empty when there is no
            // save or on failure, and otherwise a copy of what was loaded.
            resources = new Dictionary<ResourceType, int>();
            if (!HasSaveInSlot(slotIndex)) {
                return false;
            }

            try {
                var settings = new ES3Settings(GetSlotFilePath(slotIndex));
                var loadedResources = ES3Compat.Load(ResourcesKey, new Dictionary<ResourceType, int>(), settings);
                // A null load result becomes an empty dictionary, and a loaded one is copied into
                // a fresh instance.
                resources = loadedResources != null
                    ? new Dictionary<ResourceType, int>(loadedResources)
                    : new Dictionary<ResourceType, int>();
                return true;
            } catch (Exception ex) {
                Debug.LogWarning($"[Save] Failed to load resources for Slot {slotIndex}: {ex.Message}");
                resources = new Dictionary<ResourceType, int>();
                return false;
            }
        }
        #endregion
    }
}
