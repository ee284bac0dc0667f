/*
 * Reads, writes and clears the endless-mode progress record and its blueprint level save. It also
 * reads and migrates per-slot difficulty settings and builds the paired level/companion checkpoint
 * commits for endless runs. Writes mostly go through AddPermKey, then become durable either
 * through TryFlushDirtyOnly or through a direct ES3 slot write, depending on which writer is
 * active. A checkpoint is made by capturing a companion snapshot from the endless record and
 * committing it with the level save as one run commit. The resulting manifest is then copied into
 * headers on both objects.
 */
using DALROVO.Utilities;
using DALROVO.Utilities.BlueprintV2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DALROVO
{
    public static partial class SaveUtilities
    {
        // ──────────────────────────────────────────────────────────────────
        //  无尽模式专用存档
        // ──────────────────────────────────────────────────────────────────

        /// <summary>
        /// 读取无尽模式的进度存档（存储于 PermData，跨 session 保留）。
        /// </summary>
        public static EndlessSaveData LoadEndlessSave()
        {
            // A missing key loads as null, which NormalizeEndlessSaveForRead passes through
            // unchanged; a present record is upgraded in place before any caller sees it.
            return NormalizeEndlessSaveForRead(
                LoadPermKey<EndlessSaveData>(EndlessSaveKey, null));
        }

        internal static EndlessSaveData NormalizeEndlessSaveForRead(
            EndlessSaveData data)
        {
            // The null-conditional call means a null record is returned as null without migration;
            // a non-null record is migrated in place and the same instance is returned.
            data?.MigrateToV2IfNeeded();
            return data;
        }

        /// <summary>
        /// 保存无尽模式进度。
        /// </summary>
        public static void SaveEndless(EndlessSaveData data)
        {
            // Training sessions never persist endless progress; the call is a silent no-op and
            // reports nothing.
            if (TrainingService.IsTrainingActive)
                return;

            // Restore happens inside an existing finalizer. Its separately
            // marked sanitizer write must not overtake the still-pending
            // common commit and create a competing endless mutation block.
            if (ShouldDeferEndlessRestoreCommitMarker(data))
                return;

            // Only queues the record under EndlessSaveKey; nothing is flushed here, unlike
            // TrySaveEndlessImmediately.
            AddPermKey<EndlessSaveData>(EndlessSaveKey, data);
        }

        public static void SaveEndlessImmediately(EndlessSaveData data)
        {
            // The result is discarded, so callers of this wrapper get no signal when the write was
            // deferred or failed.
            TrySaveEndlessImmediately(data);
        }

        internal static bool TrySaveEndlessImmediately(
            EndlessSaveData data,
            bool allowPendingRestoreCommitMarker = false)
        {
            // Training or null data counts as success (true), so callers do not treat these cases
            // as pending and retry them.
            if (TrainingService.IsTrainingActive || data == null)
                return true;

            // Returning false reports the write as still pending; restore-commit code passes
            // allowPendingRestoreCommitMarker as true to write despite its own marker.
            if (!allowPendingRestoreCommitMarker &&
                ShouldDeferEndlessRestoreCommitMarker(data))
                return false;

            // The record is queued in the cache before either branch below, so even a failed flush
            // leaves the newest value pending.
            AddPermKey<EndlessSaveData>(EndlessSaveKey, data);

            // The transactional branch is taken only when the transactional endless writer is
            // active and the new endless system switch is on; otherwise the key is written
            // directly to the slot file.
            bool modernAtomicEndless = IsTransactionalEndlessWriterActive &&
                                       POBUtilities.EndlessSystemSwitch.UseNewSystem;

            if (modernAtomicEndless)
            {
                // Do not flush the endless key alone. The level snapshot
                // captured immediately before this checkpoint is already
                // dirty in this same session and will use one transaction
                // with the EndlessSave marker. Keep the newest cached
                // level snapshot current and report pending until that
                // transaction is admitted to the writes file.
                LevelSaveData cachedLevel = null;
                // The cache is read under _syncLock because other save paths mutate it, and only a
                // LevelSaveData instance is accepted from it.
                lock (_syncLock)
                {
                    if (_cache.TryGetValue(
                            LevelSaveKeyEndlessNew, out object cached) &&
                        cached is LevelSaveData level)
                        cachedLevel = level;
                }

                if (cachedLevel == null)
                {
                    // Falls back to LoadPermKey when the cache holds no level snapshot; a null
                    // result means no level save is re-queued.
                    cachedLevel = LoadPermKey<LevelSaveData>(
                        LevelSaveKeyEndlessNew, null);
                }

                // Re-adding the level snapshot queues it again, so the following flush carries it
                // together with the endless key.
                if (cachedLevel != null)
                    AddPermKey(LevelSaveKeyEndlessNew, cachedLevel);

                // The flush result becomes the method's result; false leaves both keys queued for
                // a later flush.
                return TryFlushDirtyOnly();
            }

            // Direct branch: only the endless key is written to the slot file through ES3, wrapped
            // by TryRunSlotWrite, which reports whether the write succeeded.
            bool flushed = TryRunSlotWrite(
                "SaveEndlessImmediately",
                () => ES3.Save(EndlessSaveKey, data, SlotSettings));
            if (flushed)
            {
                // On success the key no longer needs the dirty flush; on failure it stays in
                // _dirty, so a later flush can write it.
                lock (_syncLock)
                    _dirty.Remove(EndlessSaveKey);
            }
            return flushed;
        }

        internal static bool TryCommitRestoredEndlessState(
            EndlessSaveData data,
            bool includeUsageKeys)
        {
            if (TrainingService.IsTrainingActive || data == null)
                return true;

            // The restore is recorded as pending first, then one commit attempt is made and its
            // outcome returned.
            MarkEndlessRestoreCommitPending(data, includeUsageKeys);
            return RetryPendingEndlessRestoreCommitOnce(true);
        }

        /// <summary>
        /// 清除无尽模式存档（玩家死亡时调用）。
        /// </summary>
        public static void ClearEndlessSave()
        {
            // The pending restore commit is cleared before the key is removed, on both the
            // transactional and the direct branch.
            ClearEndlessRestoreCommitPending();
            if (IsTransactionalSlotWriterActive)
            {
                // RemoveSaveKey is told whether the key currently exists in perm storage; the
                // removal is then made durable by the dirty flush, and a failed flush only logs.
                RemoveSaveKey(
                    EndlessSaveKey,
                    PermKeyExists(EndlessSaveKey));
                if (!TryFlushDirtyOnly())
                {
                    Debug.LogWarning(
                        "[Save] ClearEndlessSave transaction deferred.");
                }
                return;
            }

            // Direct branch: the delete runs only if both the slot file and the key exist, so a
            // missing file or key is a successful no-op.
            bool flushed = TryRunSlotWrite(
                "ClearEndlessSave",
                () =>
                {
                    if (ES3.FileExists(SlotSettings) &&
                        ES3.KeyExists(EndlessSaveKey, SlotSettings))
                    {
                        ES3.DeleteKey(EndlessSaveKey, SlotSettings);
                    }
                });
            if (!flushed)
            {
                Debug.LogWarning(
                    "[Save] ClearEndlessSave deferred; disk EndlessSave may remain until a later cleanup.");
            }

            // The key leaves the cache, scope map and dirty set either way; a failed disk delete
            // is recorded in _deleted, while a successful one clears any earlier entry there.
            lock (_syncLock)
            {
                _cache.Remove(EndlessSaveKey);
                _scopeOf.Remove(EndlessSaveKey);
                _dirty.Remove(EndlessSaveKey);
                if (flushed)
                    _deleted.Remove(EndlessSaveKey);
                else
                    _deleted.Add(EndlessSaveKey);
            }
        }

        /// <summary>
        /// 检查当前存档槽是否存在无尽模式的蓝图存档。
        /// </summary>
        public static bool HasEndlessBlueprintSave()
        {
            try
            {
                return ES3.KeyExists(LevelSaveKeyEndlessNew, SlotSettings);
            }
            catch
            {
                // 如果在加载或保存时发生异常，则视为无存档
                return false;
            }
        }

        /// <summary>
        /// 读取无尽模式的蓝图存档。
        /// </summary>
        public static LevelSaveData LoadEndlessBlueprintSave()
        {
            // An absent key yields a new empty LevelSaveData rather than null, so callers always
            // receive an object.
            return LoadPermKey<LevelSaveData>(LevelSaveKeyEndlessNew, new LevelSaveData());
        }

        /// <summary>
        /// 清除无尽模式的蓝图存档。
        /// </summary>
        public static void ClearEndlessBlueprintSave()
        {
            try
            {
                // Existence is checked through the slot settings and passed to RemoveSaveKey; the
                // clear is then flushed, and a deferred flush only logs a warning.
                bool exists = ES3.KeyExists(LevelSaveKeyEndlessNew, SlotSettings);
                RemoveSaveKey(LevelSaveKeyEndlessNew, exists);

                if (!TryFlushDirtyOnly())
                {
                    Debug.LogWarning(
                        "[Save] Endless Blueprint clear transaction deferred.");
                }
            }
            catch (Exception e)
            {
                // Exceptions from the check, removal or flush are logged and swallowed, so the
                // preserved-key cleanup below still runs.
                Debug.LogError($"[Save] Failed to clear endless blueprint save: {e.Message}");
            }

            // 同时清理兼容保存
            ClearPreservedKeysForEndless(false);
        }

        /// <summary>
        /// 玩家彻底离开无尽模式（点 Undo 或开新游戏）时，清理所有
        /// 会让 base 游戏拿到无尽战场残骸的 PermData。
        ///
        /// 背景：PermData 是 ES3 内存缓存里的长期数据，base 和无尽共用。
        /// 如果不清，base 的 LevelProc 销毁时会调 SaveLevelProcessDataAndClear()，
        /// 把无尽的实体 / Domain / DisposablesContainers 写进 LevelSave，
        /// 下一次 base 加载就会把这些无尽残骸当地图恢复。
        ///
        /// 调用前提：
        ///   - SaveAndClear 存档已经写了 LevelSaveProc.saveLevelSave + DataKeyPrefix
        ///   - 下一步要么是 LoadMainMenu，要么是 NewGameFromMainMenu
        /// </summary>
        public static void ClearNewEndlessRunState()
        {
            // The blueprint level save and the endless record are both cleared before the session
            // keys are cleared.
            ClearEndlessBlueprintSave();
            DALROVO.EndlessUtilities.ClearEndlessSave();
            ClearSessionKeysAndFlush();
        }

        public static void ClearInvalidEndlessCheckpointForBaseFallback()
        {
            // legacy invalid snapshot 没有可靠 SkipLevel；只能清坏缓存，
            // 并立即落盘，避免 Undo 后 base 游戏重新读到无尽实体残骸。
            ClearEndlessBlueprintSave();
            // Performs the same three clearing steps, in the same order, as
            // ClearNewEndlessRunState.
            DALROVO.EndlessUtilities.ClearEndlessSave();
            ClearSessionKeysAndFlush();
        }
        #region Difficulty Settings
        /// <summary>
        /// Reads the five difficulty keys, then plans a migration and writes back only the keys
        /// whose planned value differs. ready is false when the slot is protected, the catalog is
        /// not ready, the flush is deferred, or a read fails. When no slot file exists, the raw
        /// snapshot is returned with ready true. Only when the writes were flushed or not needed is
        /// the plan returned.
        /// </summary>
        internal static DifficultySaveSnapshot ReadDifficultyStateForCurrentSlot(
            DifficultySettingsConfig config,
            out bool ready)
        {
            var snapshot = new DifficultySaveSnapshot();
            ready = false;
            try
            {
                // ReadDifficultyValue throws on a failed read, so any unreadable key sends control
                // to the catch block, which protects the slot.
                snapshot.Highest = ReadDifficultyValue(
                    HighestDifficultyUnlockedKey,
                    DifficultyType.Normal,
                    out bool hasHighest);
                snapshot.Default = ReadDifficultyValue(
                    DefaultDifficultyKey,
                    DifficultyType.Normal,
                    out bool hasDefault);
                snapshot.HasHighest = hasHighest;
                snapshot.HasDefault = hasDefault;
                snapshot.HighestIsWeak = ReadDifficultyValue(
                    HighestDifficultyWeakInferenceKey,
                    false,
                    out _);
                // The ?? guards against a stored null value; a missing key already yields the
                // fallback.
                snapshot.Selection = ReadDifficultyValue(
                    DifficultyKey,
                    new Dictionary<string, int>(),
                    out _) ?? new Dictionary<string, int>();
                // The stored list becomes a set here, so any duplicate entries in the stored list
                // collapse.
                snapshot.Cleared = new HashSet<DifficultyType>(
                    ReadDifficultyValue(
                        ClearedDifficultiesKey,
                        new List<DifficultyType>(),
                        out _) ?? new List<DifficultyType>());

                var catalog = BuildDifficultyMigrationCatalog(config);
                // When the catalog is not ready or the slot is write-protected, the raw values
                // come back with ready still false.
                if (!catalog.Ready || IsCurrentSlotWriteProtected)
                    return snapshot;

                ready = true;
                // Without a slot file there is nothing to migrate, so the raw defaults are
                // returned as ready.
                if (!SlotFileExists())
                    return snapshot;

                var plan = DifficultySaveMigration.Plan(
                    snapshot,
                    catalog,
                    MatchHistoryManager.LoadSavedHistoryForCurrentSlot());
                // Protection is checked again after planning; if the slot became write-protected
                // meanwhile, nothing is written and ready reverts to false.
                if (IsCurrentSlotWriteProtected)
                {
                    ready = false;
                    return snapshot;
                }
                bool changed = false;
                if (plan.Default != snapshot.Default)
                {
                    AddPermKey(DefaultDifficultyKey, plan.Default);
                    changed = true;
                }
                if (plan.Highest != snapshot.Highest ||
                    plan.HighestIsWeak != snapshot.HighestIsWeak)
                {
                    // Highest and its weak-inference flag are written together whenever either of
                    // them changes, so the stored pair stays consistent.
                    AddPermKey(HighestDifficultyUnlockedKey, plan.Highest);
                    AddPermKey(HighestDifficultyWeakInferenceKey, plan.HighestIsWeak);
                    changed = true;
                }
                // The selections differ when the counts differ, or when a stored entry is missing
                // from the plan or holds another value. For example, {a:1} against {a:2} differs
                // by value, and {a:1} against {a:1,b:0} differs by count.
                if (snapshot.Selection.Count != plan.Selection.Count ||
                    snapshot.Selection.Any(pair =>
                        !plan.Selection.TryGetValue(pair.Key, out int current) ||
                        current != pair.Value))
                {
                    AddPermKey(DifficultyKey, plan.Selection);
                    changed = true;
                }
                if (!snapshot.Cleared.SetEquals(plan.Cleared))
                {
                    // The cleared set is written back as a list sorted by enum value, so equal
                    // sets always produce the same stored list.
                    AddPermKey(
                        ClearedDifficultiesKey,
                        plan.Cleared.OrderBy(value => value).ToList());
                    changed = true;
                }
                // A flush is attempted only if some key changed. If it fails, ready is false and
                // the raw snapshot is returned, while the planned writes stay queued.
                if (changed && !TryFlushDirtyOnly())
                {
                    ready = false;
                    Debug.LogWarning(
                        "[Save][Difficulty] Compatibility commit deferred; source retained for retry.");
                    return snapshot;
                }
                return plan;
            }
            catch (Exception exception)
            {
                // Any exception marks the slot read as failed under the DifficultyState label
                // before the error is logged.
                ProtectFailedSlotRead("DifficultyState", exception);
                Debug.LogError(
                    "[Save][Difficulty] Read failed; source protected: " +
                    exception.Message);
                ready = false;
                return snapshot;
            }
        }

        private static T ReadDifficultyValue<T>(
            string key,
            T fallback,
            out bool exists)
        {
            // There are three outcomes. Loaded returns the stored value with exists true, and
            // Failed rethrows the read error. Any other status returns the fallback with exists
            // false.
            var result = ES3Compat.Read<T>(key, SlotSettings);
            exists = result.Status == SaveReadStatus.Loaded;
            if (result.Status == SaveReadStatus.Failed)
                throw result.Error;
            return exists ? result.Value : fallback;
        }

        private static DifficultyMigrationCatalog BuildDifficultyMigrationCatalog(
            DifficultySettingsConfig config)
        {
            var catalog = new DifficultyMigrationCatalog();
            // Without a config or either of its data tables, the freshly constructed catalog is
            // returned unfilled.
            if (config == null ||
                config.DefaultDifficultyData == null ||
                config.DifficultyData == null)
            {
                return catalog;
            }

            catalog.Defaults.UnionWith(
                config.DefaultDifficultyData.Keys);
            // Stack limits are keyed by asset name using ordinal string comparison.
            catalog.StackLimits = new Dictionary<string, int>(StringComparer.Ordinal);
            if (config.LegacyKeyMigration != null)
            {
                // Configured legacy aliases are loaded first, so they take priority over aliases
                // inferred from dictionary keys below.
                foreach (var legacy in config.LegacyKeyMigration)
                    catalog.Aliases[legacy.Key] = legacy.Value;
            }
            foreach (var entry in config.DifficultyData)
            {
                if (entry.Value == null)
                    continue;
                string currentName = entry.Value.name;
                // The first entry for an asset name sets its stack limit to the length of its
                // DifficultyData, or 0 when that array is null; later entries with the same name
                // do not change it.
                if (!catalog.StackLimits.ContainsKey(currentName))
                {
                    catalog.StackLimits[currentName] =
                        entry.Value.DifficultyData?.Length ?? 0;
                }
                // A dictionary key that differs from its asset's name becomes an alias to that
                // name, unless the key already has an alias; for example, key OldName on asset
                // NewName maps OldName to NewName.
                if (entry.Key != currentName &&
                    !catalog.Aliases.ContainsKey(entry.Key))
                {
                    catalog.Aliases[entry.Key] = currentName;
                }
            }
            return catalog;
        }
        #endregion

        #region v3 Endless run checkpoint pair
        /// <summary>
        /// Copies the endless record's snapshot fields into a new companion snapshot, copying
        /// dictionaries and sets so later edits to the record do not reach it. Each Has flag
        /// records whether the source field was set, and a null collection becomes an empty one.
        /// The session-restore flag is always true, while restore state counts only when the run
        /// token is non-empty.
        /// </summary>
        internal static EndlessCompanionSnapshot
            CaptureEndlessCompanionSnapshot(EndlessSaveData data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));
            return new EndlessCompanionSnapshot
            {
                SchemaVersion = 1,
                SnapshotHealth = data.snapshotHealth,
                SnapshotBloodEnergy = data.snapshotBloodEnergy,
                HasPlayerVitalsSnapshot = data.hasPlayerVitalsSnapshot,
                HasDifficultySnapshot = data.snapshotDifficultyInfo != null,
                SnapshotDifficultyType = data.snapshotDifficultyType,
                SnapshotDifficultyInfo = data.snapshotDifficultyInfo == null
                    ? new Dictionary<string, int>()
                    : new Dictionary<string, int>(
                        data.snapshotDifficultyInfo),
                HasWeaponBanSnapshot = data.snapshotWeaponBanV2 != null,
                SnapshotWeaponBanV2 = data.snapshotWeaponBanV2 == null
                    ? new HashSet<string>()
                    : new HashSet<string>(
                        data.snapshotWeaponBanV2,
                        StringComparer.Ordinal),
                HasCardBanSnapshot = data.snapshotCardBanV2 != null,
                SnapshotCardBanV2 = data.snapshotCardBanV2 == null
                    ? new HashSet<string>()
                    : new HashSet<string>(
                        data.snapshotCardBanV2,
                        StringComparer.Ordinal),
                SnapshotDisableNegativeEffectCards =
                    data.snapshotDisableNegativeEffectCards,
                HasRestoreStateSnapshot =
                    !string.IsNullOrEmpty(data.restoreRunToken),
                RestoreRunToken = data.restoreRunToken,
                RestoreApplied = data.restoreApplied,
                HasSessionRestoreSnapshot = true,
                SessionRestorePending = data.sessionRestorePending
            };
        }

        /// <summary>
        /// Writes a snapshot back into an endless record. Version is raised to at least 2, and the
        /// seed comes from the level save. currentWave is the level's total room count but never
        /// below 1, so 0 rooms gives wave 1. Collections are copied with ordinal comparison, and a
        /// null one becomes empty.
        /// </summary>
        private static void ApplyEndlessCompanionSnapshot(
            EndlessSaveData companion,
            LevelSaveData levelSave,
            EndlessCompanionSnapshot snapshot)
        {
            companion.version = Math.Max(2, companion.version);
            companion.currentWave = Math.Max(1, levelSave.saveTotalRoomCount);
            companion.seed = levelSave.saveSeed;
            companion.snapshotHealth = snapshot.SnapshotHealth;
            companion.snapshotBloodEnergy = snapshot.SnapshotBloodEnergy;
            companion.hasPlayerVitalsSnapshot =
                snapshot.HasPlayerVitalsSnapshot;
            companion.snapshotDifficultyType =
                snapshot.SnapshotDifficultyType;
            companion.snapshotDifficultyInfo = new Dictionary<string, int>(
                snapshot.SnapshotDifficultyInfo ??
                new Dictionary<string, int>(),
                StringComparer.Ordinal);
            companion.snapshotWeaponBanV2 = new HashSet<string>(
                snapshot.SnapshotWeaponBanV2 ??
                new HashSet<string>(),
                StringComparer.Ordinal);
            companion.snapshotCardBanV2 = new HashSet<string>(
                snapshot.SnapshotCardBanV2 ??
                new HashSet<string>(),
                StringComparer.Ordinal);
            companion.snapshotDisableNegativeEffectCards =
                snapshot.SnapshotDisableNegativeEffectCards;
            companion.restoreRunToken = snapshot.RestoreRunToken;
            companion.restoreApplied = snapshot.RestoreApplied;
            companion.sessionRestorePending =
                snapshot.SessionRestorePending;
        }

        /// <summary>
        /// Requires an endless-mode level save with a generation identity, plus a snapshot whose
        /// six Has flags are all set. The snapshot is then stamped, encoded and committed with the
        /// level payload as three required replicas. On success the snapshot receives the
        /// manifest's commit hash.
        /// </summary>
        internal static bool TryCreateNewEndlessCommit(
            LevelSaveData levelSave,
            EndlessCompanionSnapshot snapshot,
            out RunCommitManifest manifest,
            out byte[] snapshotPayload,
            out string error)
        {
            manifest = null;
            snapshotPayload = null;
            error = null;
            var descriptor = levelSave?.generationDescriptor;
            if (descriptor?.Identity == null ||
                descriptor.RunMode != GameRunMode.Endless ||
                levelSave.saveRunMode != GameRunMode.Endless ||
                snapshot == null)
            {
                error = "A BP2 endless LevelSave and companion snapshot are required.";
                return false;
            }
            if (!snapshot.HasPlayerVitalsSnapshot ||
                !snapshot.HasDifficultySnapshot ||
                !snapshot.HasWeaponBanSnapshot ||
                !snapshot.HasCardBanSnapshot ||
                !snapshot.HasRestoreStateSnapshot ||
                !snapshot.HasSessionRestoreSnapshot)
            {
                error = "The endless companion snapshot is incomplete.";
                return false;
            }

            var store = new Es3RunCommitStore();
            // A null manifest list is treated as empty, so the first commit of a run gets sequence
            // 1; otherwise it is one above the highest stored, so stored sequences 1 and 3 give 4.
            var existing = store.ReadManifests(descriptor.RunId) ??
                           Array.Empty<RunCommitManifest>();
            long sequence = existing
                .Select(value => value.CommitSequence)
                .DefaultIfEmpty(0)
                .Max() + 1;
            // The checkpoint id joins run id, sequence and room count with colons in invariant
            // culture; for example, run R, sequence 4 and 12 rooms give endless:R:4:12.
            string checkpointId =
                "endless:" + descriptor.RunId + ":" +
                sequence.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                ":" + levelSave.saveTotalRoomCount.ToString(
                    System.Globalization.CultureInfo.InvariantCulture);

            snapshot.RunId = descriptor.RunId;
            snapshot.CheckpointId = checkpointId;
            snapshot.CommitSequence = sequence;
            // The hash is cleared before encoding, so the encoded payload never carries a commit
            // hash.
            snapshot.RunCommitHash = null;
            snapshotPayload = EndlessCompanionSnapshotCodec.Encode(snapshot);
            byte[] levelPayload = BuildEndlessLevelReplicaPayload(levelSave);
            // The same encoded snapshot is stored twice, as the companion replica and as the
            // shadow replica, under keys that differ only in their suffix.
            var request = new RunCommitRequest
            {
                Descriptor = descriptor,
                BlueprintHash = levelSave.blueprintHash,
                HybridHash = levelSave.hybridHash,
                CheckpointId = checkpointId,
                CommitSequence = sequence,
                Replicas = new[]
                {
                    new RunCommitReplica
                    {
                        Kind = RunReplicaKind.LevelSave,
                        StorageKey = string.Format(
                            "__REC__:{0}:{1}:level",
                            descriptor.RunId,
                            sequence),
                        Payload = levelPayload,
                        Required = true
                    },
                    new RunCommitReplica
                    {
                        Kind = RunReplicaKind.EndlessSave,
                        StorageKey = string.Format(
                            "__REC__:{0}:{1}:companion",
                            descriptor.RunId,
                            sequence),
                        Payload = snapshotPayload,
                        Required = true
                    },
                    new RunCommitReplica
                    {
                        Kind = RunReplicaKind.Shadow,
                        StorageKey = string.Format(
                            "__REC__:{0}:{1}:shadow",
                            descriptor.RunId,
                            sequence),
                        Payload = snapshotPayload,
                        Required = true
                    }
                }
            };
            // On failure the coordinator's error is passed out and manifest stays null, though
            // snapshotPayload has already been set.
            var result = RunCheckpointCommitCoordinator.Commit(store, request);
            if (!result.Success)
            {
                error = result.Error;
                return false;
            }
            manifest = result.Manifest;
            // Only the in-memory snapshot receives the hash; the encoded payload still has it
            // null.
            snapshot.RunCommitHash = manifest.RunCommitHash;
            return true;
        }

        /// <summary>
        /// Copies the manifest into a new header on the level save and into the companion's commit
        /// fields; route step and cycle count come from the level save, not the manifest.
        /// </summary>
        internal static void ApplyEndlessCommitHeaders(
            LevelSaveData levelSave,
            EndlessSaveData companion,
            RunCommitManifest manifest)
        {
            // All three inputs are required; a null throws before either object is modified.
            if (levelSave == null || companion == null || manifest == null)
                throw new ArgumentNullException("Endless commit header inputs are required.");
            levelSave.runCommitHeader = new RunCommitHeader
            {
                RunId = manifest.RunId,
                CheckpointId = manifest.CheckpointId,
                CommitSequence = manifest.CommitSequence,
                RunCommitHash = manifest.RunCommitHash,
                State = manifest.State
            };
            companion.version = Math.Max(2, companion.version);
            companion.runId = manifest.RunId;
            companion.generationIdentity = manifest.Descriptor.Identity;
            companion.checkpointId = manifest.CheckpointId;
            companion.commitSequence = manifest.CommitSequence;
            companion.runCommitHash = manifest.RunCommitHash;
            companion.blueprintHash = manifest.BlueprintHash;
            companion.hybridHash = manifest.HybridHash;
            companion.routeGlobalStep = levelSave.saveTotalRoomCount;
            companion.routeCycleCount = levelSave.endlessCycleCount;
        }

        /// <summary>
        /// A fail-closed run-integrity violation must still be durable even when
        /// ordinary co-commit is rejected. The level save is persisted as either
        /// revoked-without-resume or same-generation report-only; the endless
        /// companion then becomes Failed through the normal transaction.
        /// </summary>
        internal static bool TryPersistEndlessIntegrityFailureCheckpoint(
            LevelSaveData levelSave,
            EndlessSaveData companion,
            EndlessCompanionSnapshot snapshot,
            out RunCommitManifest manifest,
            out string error)
        {
            manifest = null;
            error = null;
            if (levelSave?.generationDescriptor == null ||
                companion == null ||
                snapshot == null)
            {
                error = "Endless integrity checkpoint inputs are incomplete.";
                return false;
            }

            // The run is durably revoked first; if that fails, nothing else is written and the
            // revocation's error is returned.
            if (!TryEnsureRunRevokedDurably(
                    levelSave,
                    RunIntegrityRevocationReason.IntegrityFailure,
                    "endless-checkpoint-failure",
                    out error))
            {
                return false;
            }
            // Competitive context is failed closed for this generation only after revocation has
            // succeeded.
            CompetitiveRunContext.FailClosedOnCheckpointFailure(
                levelSave.generationDescriptor);

            // The companion takes the snapshot values before either commit branch below, so both
            // of them carry those values.
            ApplyEndlessCompanionSnapshot(
                companion,
                levelSave,
                snapshot);
            // With the transactional endless writer active, the whole commit is delegated and its
            // result returned; the remaining steps form the non-transactional branch.
            if (IsTransactionalEndlessWriterActive)
            {
                return TryCommitNewEndlessV3Transaction(
                    levelSave,
                    companion,
                    out manifest,
                    out error);
            }
            // Non-transactional branch: create the run commit, activate the shadow copy with its
            // payload, stamp the headers, then persist the level save and the companion, returning
            // false with an error at any failed step.
            if (!TryCreateNewEndlessCommit(
                    levelSave,
                    snapshot,
                    out manifest,
                    out byte[] payload,
                    out error))
                return false;
            if (!TryPreserveAllKeysForEndless(
                    true,
                    manifest,
                    payload))
            {
                error = "Integrity-failure shadow commit could not be activated.";
                return false;
            }
            ApplyEndlessCommitHeaders(
                levelSave,
                companion,
                manifest);
            AddPermKey(LevelSaveKeyEndlessNew, levelSave);
            // TrySaveEndlessImmediately returns false while a restore marker is pending, which
            // fails this step as well; the dirty flush then has to succeed too.
            if (!TrySaveEndlessImmediately(companion) || !TryFlushDirtyOnly())
            {
                error = "Integrity-failure common commit headers could not be persisted.";
                return false;
            }
            return true;
        }

        internal static bool TryLoadEndlessReconstructionInputs(
            LevelSaveData levelSave,
            out RunCommitManifest manifest,
            out IReadOnlyDictionary<string, byte[]> payloads,
            out string error)
        {
            manifest = null;
            // payloads starts as an empty dictionary, so every failing return still hands back a
            // non-null map.
            payloads = new Dictionary<string, byte[]>();
            error = null;
            // Without a RunId, no recovery is attempted.
            if (string.IsNullOrEmpty(levelSave?.generationDescriptor?.RunId))
            {
                error = "LevelSave RunId is missing.";
                return false;
            }
            // Recovery supplies both the committed manifest and the shadow manifest listing the
            // stored keys.
            if (!TryRecoverEndlessCommitForLevelSave(
                    levelSave,
                    out RunRecoveryResult recovery,
                    out EndlessShadowManifestV2 shadowManifest,
                    out error))
            {
                return false;
            }
            byte[] companionPayload = null;
            // A null key list is treated as empty; the first shadow key whose original key is the
            // companion snapshot key is loaded, and the scan stops there.
            foreach (string shadowKey in shadowManifest.StoreKeys ??
                                         new List<string>())
            {
                if (TryParseEndlessShadowStoreKey(
                        shadowKey,
                        out SaveScope scope,
                        out string originalKey) &&
                    string.Equals(
                        originalKey,
                        "__ENDLESS_COMPANION_SNAPSHOT_V2__",
                        StringComparison.Ordinal))
                {
                    companionPayload = ES3Compat.Load<byte[]>(
                        shadowKey,
                        null,
                        SlotSettings);
                    break;
                }
            }
            // The payload is accepted only if its digest matches the Shadow replica's recorded
            // SHA-256 under ordinal comparison; a missing payload or a missing Shadow replica also
            // fails.
            var companionDigest = recovery.Manifest.Replicas?.FirstOrDefault(
                value => value.Kind == RunReplicaKind.Shadow);
            if (companionPayload == null ||
                companionDigest == null ||
                !StringComparer.Ordinal.Equals(
                    RunCommitHasher.ComputePayloadDigest(companionPayload),
                    companionDigest.PayloadSha256))
            {
                error = "Active companion shadow payload is absent or failed its commit digest.";
                return false;
            }
            manifest = recovery.Manifest;
            // On success the only payload returned is the companion snapshot, under its original
            // key.
            payloads = new Dictionary<string, byte[]>
            {
                ["__ENDLESS_COMPANION_SNAPSHOT_V2__"] = companionPayload
            };
            return true;
        }
        #endregion

    }
}
