/*
 * Handles slot-level file work for the ES3 save system: it merges idle-reward resources into a
 * slot file and the in-memory cache, deletes a slot's storage through a staged move-then-delete
 * backed by a durable deletion intent, reads slot summaries for display, and migrates or recovers
 * data from the legacy single-file save. During deletion, slot writes are blocked through
 * SlotWriteGuard with ReadOnlyDeletionPending. The guard is then restored, cleared or kept
 * depending on how staging, rollback and the later slot switch turn out. Resource merges share
 * _cache, _dirty, _deleted and _scopeOf with the flush machinery under _syncLock, and they are
 * skipped while _flushing is non-zero. GetSlotInfo resumes any pending deletion before reading, so
 * listing slots also drives deletion recovery.
 */
namespace DALROVO
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using UnityEngine;
    using PixelCrushers.DialogueSystem;
    using Sirenix.OdinInspector;
    using Sirenix.Serialization;
    using TelnoLio.Formula;
    using TelnoLio.TCE;

    /// <summary>
    /// 存档工具类 - 负责 ES3 存档系统的 IO 操作与缓存管理。
    /// </summary>
    public static partial class SaveUtilities
    {
        #region Path & Settings

        /// <summary>
        /// Adds only the positive entries of delta to the slot's saved resources, clamping each
        /// total to 0..999,999,999, and returns the result in updatedResources. It returns false
        /// with null output when the slot has no save, a flush is running, the schema check fails,
        /// the write is refused, the transaction fails, or an exception occurs. For the current
        /// slot, the output reflects the in-memory cache, which may include unflushed changes.
        /// </summary>
        public static bool TryMergeResourcesIntoSlot(
            int slotIndex,
            IReadOnlyDictionary<ResourceType, int> delta,
            out Dictionary<ResourceType, int> updatedResources)
        {
            // Output stays null on every false path; only the success path assigns it.
            updatedResources = null;
            if (!HasSaveInSlot(slotIndex))
                return false;

            // A running flush makes the merge give up at once rather than wait; the caller gets
            // false and has to retry later.
            if (Volatile.Read(ref _flushing) != 0)
            {
                Debug.LogWarning($"[Save] Slot {slotIndex} idle reward merge deferred because another save flush is running.");
                return false;
            }

            // Zero and negative amounts are dropped, so a reward can never lower a stored value.
            // Example: {A:5, B:0, C:-3} becomes {A:5}. A null delta still goes ahead with an empty
            // merge.
            var positiveDelta = new Dictionary<ResourceType, int>();
            if (delta != null)
            {
                foreach (var kv in delta)
                {
                    if (kv.Value > 0)
                        positiveDelta[kv.Key] = kv.Value;
                }
            }

            try
            {
                Dictionary<ResourceType, int> mergedResources = null;
                // Settings are built from the slot's own file path rather than the active slot's
                // settings, so any slot can be merged into, not only the current one.
                var settings = new global::ES3Settings(GetSlotFilePath(slotIndex));
                // Returns before any write is attempted when the schema check for this slot
                // reports false.
                if (!EnsureSlotSchemaWritable(slotIndex, settings))
                    return false;

                // Captured by the lambda below. A non-null result whose Success is false counts as
                // failure even when TryRunSlotWrite itself returned true.
                SlotTransactionResult transactionResult = null;
                if (!TryRunSlotWrite(slotIndex, MergeResourcesIntoSlotOperation, () =>
                    {
                        // The transactional path is used only when both writer switches are on and
                        // the settings point at a file; otherwise the code falls back to a direct
                        // load, add and save.
                        if (TransactionalSlotWriterEnabled && TransactionStorage.Capabilities.TransactionWriterEnabled &&
                            settings.location == global::ES3.Location.File)
                        {
                            transactionResult = ExecuteResourceMergeTransaction(slotIndex, settings, positiveDelta, out mergedResources);
                            return;
                        }

                        // A missing key or a null load starts from an empty dictionary, so the
                        // delta becomes the whole stored set.
                        var resources = ES3Compat.Load(ResourcesKey, new Dictionary<ResourceType, int>(), settings)
                            ?? new Dictionary<ResourceType, int>();
                        AddClamped(resources, positiveDelta);
                        ES3.Save(ResourcesKey, resources, settings);
                        // A copy is handed out, so later edits by the caller do not touch the
                        // dictionary that was just saved.
                        mergedResources = new Dictionary<ResourceType, int>(resources);
                    }) ||
                    (transactionResult != null && !transactionResult.Success))
                {
                    // Only the transactional path has a status to report; a write refused by
                    // TryRunSlotWrite returns false without a log here.
                    if (transactionResult != null)
                    {
                        Debug.LogWarning($"[Save] Slot {slotIndex} idle reward transaction " +
                                          $"{transactionResult.Status}: {transactionResult.Error}");
                    }
                    return false;
                }

                // Falls back to an empty dictionary if neither path produced a merged result.
                updatedResources = mergedResources ?? new Dictionary<ResourceType, int>();
                // Only the active slot has cached state to reconcile. When the resources key is
                // not dirty, the cache is replaced with the file result and marked clean.
                if (slotIndex == CurrentSlotIndex)
                {
                    // Unflushed cached resources keep their pending changes; the reward is added on top.
                    if (TryAddToDirtyResourceCache(positiveDelta, out var cachedResources))
                        updatedResources = cachedResources;
                    else
                        UpdateCurrentSlotResourceCache(updatedResources);
                }

                return true;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; output is reset so callers never see a
                // half-built result.
                Debug.LogError($"[Save] Failed to merge idle resources into Slot {slotIndex}: {ex.Message}");
                updatedResources = null;
                return false;
            }
        }

        /// <summary>
        /// Applies the delta to the cached resources only when the resources key is both dirty and
        /// cached as a Dictionary&lt;ResourceType, int&gt;. Otherwise it returns false, and the
        /// caller overwrites the cache with the file contents instead. It builds a new dictionary
        /// instead of mutating the cached one, and returns a second copy, so later cache edits
        /// never reach the caller's result.
        /// </summary>
        private static bool TryAddToDirtyResourceCache(
            Dictionary<ResourceType, int> delta,
            out Dictionary<ResourceType, int> cachedResources)
        {
            cachedResources = null;
            // The dirty check and the replacement both happen under _syncLock, so no other holder
            // of the lock can change the entry between them.
            lock (_syncLock)
            {
                if (!_dirty.Contains(ResourcesKey) || !_cache.TryGetValue(ResourcesKey, out var cached))
                    return false;
                var current = cached as Dictionary<ResourceType, int>;
                if (current == null)
                    return false;

                var resources = new Dictionary<ResourceType, int>(current);
                AddClamped(resources, delta);
                // The key stays dirty so the next flush writes the cached changes with the reward.
                _cache[ResourcesKey] = resources;
                cachedResources = new Dictionary<ResourceType, int>(resources);
                return true;
            }
        }

        /// <summary>
        /// Adds each delta value to the existing amount, with missing keys starting at 0. The sum
        /// is taken in long so int overflow cannot wrap, then clamped to 0..999,999,999. Example:
        /// 999,999,990 + 20 = 1,000,000,010, which is stored as 999,999,999.
        /// </summary>
        private static void AddClamped(Dictionary<ResourceType, int> resources, Dictionary<ResourceType, int> delta)
        {
            foreach (var kv in delta)
            {
                resources.TryGetValue(kv.Key, out var current);
                var sum = (long)current + kv.Value;
                resources[kv.Key] = (int)Math.Min(999_999_999L, Math.Max(0L, sum));
            }
        }

        /// <summary>
        /// Stores a copy of resources as a clean, permanently scoped cache entry and removes any
        /// dirty or deleted mark. These values were just read back from the slot file, so there is
        /// nothing left to flush.
        /// </summary>
        private static void UpdateCurrentSlotResourceCache(Dictionary<ResourceType, int> resources)
        {
            lock (_syncLock)
            {
                _cache[ResourcesKey] = new Dictionary<ResourceType, int>(resources);
                _scopeOf[ResourcesKey] = SaveScope.Permanent;
                _dirty.Remove(ResourcesKey);
                _deleted.Remove(ResourcesKey);
            }
        }

        #endregion

        /// <summary>
        /// 删除指定槽位的所有存档文件（主存档 + 备份）
        /// 
        /// 规则：
        /// - 删除主存档文件 (.es3)
        /// - 删除备份文件 (_BackUp.es3)
        /// - 保持 Application 数据目录结构清爽
        /// </summary>
        public static bool DeleteSlot(int slotIndex)
        {
            // Only slots 1 to 3 are accepted; any other index returns false without touching
            // storage.
            if (slotIndex < 1 || slotIndex > 3)
                return false;

            try
            {
                // Storage is staged and removed first. On failure, deletionPending tells whether a
                // durable intent is left for a later resume or the slot was rolled back to its
                // earlier state.
                if (!TryStageAndDeleteSlotStorage(slotIndex, out var deletionPending))
                {
                    Debug.LogError(deletionPending
                        ? $"[Save] DeleteSlot({slotIndex}) is incomplete and will resume from its durable deletion intent."
                        : $"[Save] DeleteSlot({slotIndex}) aborted because slot-scoped data could not be deleted.");
                    return false;
                }

                // The slot is re-protected after its storage is gone, so it stays write-blocked
                // while deletion callbacks and the cache clear run.
                SlotWriteGuard.Protect(
                    slotIndex,
                    SlotWriteBlockReason.ReadOnlyDeletionPending,
                    "Slot deletion callbacks are still clearing in-memory state.");
                // For a slot other than the current one, the guard is lifted at the end. For the
                // current slot, it is lifted only if the switch to another slot succeeds.
                var shouldClearDeletionGuard = slotIndex != CurrentSlotIndex;
                try
                {
                    if (SlotSwitchDryRun)
                    {
                        // Filesystem deletion remains real, but registry callbacks are
                        // reserved for committed transitions.
                    }
                    else
                    {
                        SlotDeletedEvent.TriggerSafely(slotIndex);
                    }

                    // Deleting the active slot drops every cached value, so nothing from the
                    // deleted slot is carried into the slot chosen next.
                    if (slotIndex == CurrentSlotIndex)
                    {
                        ClearAllCache();
                        shouldClearDeletionGuard = SwitchToNextValidSlot(slotIndex);
                    }
                }
                catch (Exception storeEx)
                {
                    // Storage is already gone at this point, so this failure is only logged and
                    // the method still returns true.
                    Debug.LogError($"[Save] Slot {slotIndex} storage was deleted, but post-delete state refresh failed: " + storeEx.Message);
                }
                finally
                {
                    // The guard stays ReadOnlyDeletionPending only when the deleted slot is still
                    // current and SwitchToNextValidSlot reported failure. In every other case it
                    // is cleared.
                    if (shouldClearDeletionGuard || CurrentSlotIndex != slotIndex)
                    {
                        SlotWriteGuard.Clear(slotIndex);
                    }
                    else
                    {
                        SlotWriteGuard.Protect(
                            slotIndex,
                            SlotWriteBlockReason.ReadOnlyDeletionPending,
                            "The slot storage was deleted, but selecting a safe fallback slot failed.");
                    }
                }
                // True means storage removal succeeded, even if the refresh after deletion logged
                // an error.
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Save] Failed to delete slot {slotIndex}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Write gate used before slot writes. It returns true when no deletion is pending.
        /// Otherwise it sets ReadOnlyDeletionPending protection, so the block shows through
        /// SlotWriteGuard, logs the operation name, and returns false.
        /// </summary>
        private static bool TryAuthorizeNoPendingDeletion(int slotIndex, string operation)
        {
            if (!IsSlotDeletionPending(slotIndex))
                return true;

            SlotWriteGuard.Protect(
                slotIndex,
                SlotWriteBlockReason.ReadOnlyDeletionPending,
                "A durable slot deletion intent must complete before slot writes resume.");
            Debug.LogWarning($"[Save] Slot {slotIndex} {operation} blocked by " +
                              $"{SlotWriteBlockReason.ReadOnlyDeletionPending}. " +
                              "A durable slot deletion intent must complete before slot writes resume.");
            return false;
        }

        /// <summary>
        /// Deletion recovery must be observable from a truthful,
        /// side-effect-free state query.
        /// </summary>
        public static bool IsSlotDeletionPending(int slotIndex)
        {
            // A guard already marked as deletion-pending answers at once, without touching the
            // disk.
            if (SlotWriteGuard.TryGetProtection(slotIndex, out var protection)
                && protection.Reason == SlotWriteBlockReason.ReadOnlyDeletionPending)
            {
                return true;
            }

            try
            {
                // Otherwise, any staging directory left on disk for the slot counts as a pending
                // deletion.
                return SlotStorageInventory.EnumeratePendingDeletionDirectories(
                    PersistentDataPath,
                    slotIndex).Count > 0;
            }
            catch
            {
                // Unknown residual state is treated as pending.
                return true;
            }
        }

        /// <summary>
        /// Deletes all storage of a slot in two phases. First, each existing entry is moved into a
        /// fresh staging directory that holds a deletion intent. Then that directory is deleted
        /// recursively. If a failure comes while staging, the moved entries are put back. If they
        /// cannot be put back, an intent is ensured and the slot stays blocked so a later resume
        /// can finish. deletionPending is true when a resume failed or storage was left partly
        /// removed.
        /// </summary>
        private static bool TryStageAndDeleteSlotStorage(int slotIndex, out bool deletionPending)
        {
            deletionPending = false;
            // The prior guard is remembered, so a failure that is fully rolled back restores
            // exactly that protection.
            var hadPreviousProtection = SlotWriteGuard.TryGetProtection(
                slotIndex,
                out var previousProtection);
            SlotWriteGuard.Protect(
                slotIndex,
                SlotWriteBlockReason.ReadOnlyDeletionPending,
                "Explicit slot deletion is in progress.");

            // Any earlier interrupted deletion is finished first. keepWriteBlockedOnSuccess keeps
            // the guard set for the deletion about to start. Failure means an intent still
            // remains, so deletionPending is true.
            if (!TryResumePendingSlotDeletion(slotIndex, out var resumeError, keepWriteBlockedOnSuccess: true))
            {
                deletionPending = true;
                Debug.LogWarning($"[Save] Failed to resume pending Slot {slotIndex} deletion: " +
                                 $"{resumeError}");
                return false;
            }

            // With nothing on disk the call succeeds at once. The guard stays
            // ReadOnlyDeletionPending for DeleteSlot to settle.
            if (!SlotStorageInventory.HasAny(PersistentDataPath, slotIndex))
                return true;

            // This call sits outside the try, so an exception here skips the rollback below and
            // reaches DeleteSlot's catch, with the slot still protected.
            var stagingDir = SlotStorageInventory.CreateDeletionStagingDirectory(
                PersistentDataPath,
                slotIndex);
            // Each successful move is recorded with its original path, so a rollback can reverse
            // exactly those moves.
            var stagedPaths = new List<(string Original, string Staged, bool IsDirectory)>();
            var stagingComplete = false;
            // Set only after the recursive delete, to tell whether the staging directory survived
            // it.
            var ownedStagingRemains = false;
            try
            {
                // The intent is written before any entry moves, so an interruption during staging
                // leaves a recorded deletion for TryResumePendingSlotDeletion to find.
                SlotStorageInventory.WriteDeletionIntent(stagingDir, slotIndex);
                SlotWriteGuard.Protect(
                    slotIndex,
                    SlotWriteBlockReason.ReadOnlyDeletionPending,
                    "Explicit slot deletion is in progress.");
                var entries = SlotStorageInventory.Enumerate(
                    PersistentDataPath,
                    slotIndex,
                    stagingDir);
                // Each moved entry passes the next ordinal to CreateStagedPath, so every entry
                // gets its own ordinal within this staging directory.
                var stagingOrdinal = 0;

                foreach (var entry in entries)
                {
                    // Entries that have vanished since enumeration are skipped instead of failing
                    // the move.
                    if (entry.IsDirectory ? !Directory.Exists(entry.FullPath) : !File.Exists(entry.FullPath))
                        continue;

                    var staged = SlotStorageInventory.CreateStagedPath(
                        stagingDir,
                        entry.FullPath,
                        stagingOrdinal++);
                    if (entry.IsDirectory)
                        Directory.Move(entry.FullPath, staged);
                    else
                        File.Move(entry.FullPath, staged);

                    // The entry is recorded only after its move succeeds, so a rollback never
                    // tries to restore an entry that never moved.
                    stagedPaths.Add((entry.FullPath, staged, entry.IsDirectory));
                }

                // A second enumeration catches slot storage created while staging ran. Throwing
                // here sends everything back through the rollback rather than leaving a mixed
                // state.
                if (SlotStorageInventory
                    .Enumerate(PersistentDataPath, slotIndex, stagingDir)
                    .Count > 0)
                {
                    throw new IOException(
                        "New slot storage appeared while deletion was being staged.");
                }

                // From this point staged entries are being destroyed, so a rollback is attempted
                // only if the staging directory still exists.
                stagingComplete = true;
                Directory.Delete(stagingDir, true);
                // The existence check below treats a partly removed staging directory as a
                // failure.
                ownedStagingRemains = Directory.Exists(stagingDir);
                if (ownedStagingRemains ||
                    SlotStorageInventory.HasAny(PersistentDataPath, slotIndex))
                {
                    throw new IOException(
                        "Slot storage remained after staged deletion cleanup.");
                }
                SlotStorageInventory.TryDeleteEmptyRecoveryRoot(PersistentDataPath);
                return true;
            }
            catch (Exception ex)
            {
                // Rollback runs when staging had not finished, or when the staging directory still
                // exists after a failed delete. Example: an exception on the second move leaves
                // stagingComplete false, so the first moved entry is moved back. If staging
                // finished and the directory is gone, nothing can be restored and the deletion
                // stays pending.
                var rollbackSucceeded = (!stagingComplete ||
                                         Directory.Exists(stagingDir)) &&
                                        TryRestoreStagedSlotPaths(stagedPaths);
                if (rollbackSucceeded)
                {
                    try
                    {
                        // After the entries are back, the staging directory and its intent are
                        // removed. Failing to remove them turns the outcome into a pending
                        // deletion.
                        if (Directory.Exists(stagingDir))
                            Directory.Delete(stagingDir, true);
                    }
                    catch
                    {
                        rollbackSucceeded = false;
                    }
                }

                // Any rollback that did not fully succeed leaves the slot in a partly deleted
                // state that must be resumed later.
                deletionPending = !rollbackSucceeded;
                if (deletionPending)
                {
                    // Ensures an intent exists on disk even when the staging directory, and the
                    // intent in it, were lost.
                    TryEnsurePendingSlotDeletionIntent(slotIndex);
                    SlotWriteGuard.Protect(
                        slotIndex,
                        SlotWriteBlockReason.ReadOnlyDeletionPending,
                        "A durable slot deletion intent is incomplete.");
                }
                else if (hadPreviousProtection)
                {
                    // After a full rollback, the protection the slot had before this call is
                    // restored.
                    SlotWriteGuard.Protect(
                        slotIndex,
                        previousProtection.Reason,
                        previousProtection.Details);
                }
                else
                {
                    // The slot had no protection before, so after a full rollback it is left
                    // unprotected.
                    SlotWriteGuard.Clear(slotIndex);
                }

                Debug.LogWarning(
                    stagingComplete
                        ? $"[Save] Failed to delete staged Slot {slotIndex} storage: {ex.Message} " +
                          $"RollbackSucceeded={rollbackSucceeded}."
                        : $"[Save] Failed to stage Slot {slotIndex} for deletion: {ex.Message} " +
                          $"RollbackSucceeded={rollbackSucceeded}.");
                return false;
            }
        }

        /// <summary>
        /// Makes sure at least one deletion intent exists on disk for the slot. A new staging
        /// directory with an intent is created only when none is found. Failures are logged, not
        /// thrown, since both callers are already handling an error.
        /// </summary>
        private static void TryEnsurePendingSlotDeletionIntent(int slotIndex)
        {
            try
            {
                if (SlotStorageInventory
                    .EnumeratePendingDeletionDirectories(PersistentDataPath, slotIndex)
                    .Count > 0)
                {
                    return;
                }

                var stagingDir = SlotStorageInventory.CreateDeletionStagingDirectory(
                    PersistentDataPath,
                    slotIndex);
                SlotStorageInventory.WriteDeletionIntent(stagingDir, slotIndex);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Save] Failed to persist retry intent for Slot {slotIndex} deletion: " +
                               ex.Message);
            }
        }

        /// <summary>
        /// Completes deletions recorded by earlier intents. For each pending staging directory, any
        /// slot entries still in place are moved into it, and then it is deleted recursively.
        /// Returns true at once when nothing is pending. On success it clears caches for the
        /// current slot and lifts the guard unless keepWriteBlockedOnSuccess is set. On an
        /// exception, error holds the message, an intent is ensured again, and the slot is
        /// protected.
        /// </summary>
        private static bool TryResumePendingSlotDeletion(
            int slotIndex,
            out string error,
            bool keepWriteBlockedOnSuccess = false)
        {
            error = null;
            try
            {
                var stagingDirectories = SlotStorageInventory.EnumeratePendingDeletionDirectories(
                    PersistentDataPath,
                    slotIndex);
                if (stagingDirectories.Count == 0)
                    return true;

                SlotWriteGuard.Protect(
                    slotIndex,
                    SlotWriteBlockReason.ReadOnlyDeletionPending,
                    "A durable slot deletion intent is being resumed.");
                foreach (var stagingDir in stagingDirectories)
                {
                    if (!Directory.Exists(stagingDir))
                        continue;

                    var payloadDir = Path.Combine(stagingDir, "payload");
                    // New ordinals start after the number of entries already in payload. Example:
                    // payload holds 2 entries, so the next staged entry uses ordinal 2.
                    var stagingOrdinal = Directory.Exists(payloadDir)
                        ? Directory.GetFileSystemEntries(payloadDir, "*", SearchOption.TopDirectoryOnly).Length
                        : 0;
                    var entries = SlotStorageInventory.Enumerate(
                        PersistentDataPath,
                        slotIndex,
                        stagingDir);
                    // Slot entries still present, whether left behind by an interrupted staging or
                    // created since, are swept into this staging directory before it is deleted.
                    foreach (var entry in entries)
                    {
                        if (entry.IsDirectory
                            ? !Directory.Exists(entry.FullPath)
                            : !File.Exists(entry.FullPath))
                        {
                            continue;
                        }

                        var staged = SlotStorageInventory.CreateStagedPath(
                            stagingDir,
                            entry.FullPath,
                            stagingOrdinal++);
                        if (entry.IsDirectory)
                            Directory.Move(entry.FullPath, staged);
                        else
                            File.Move(entry.FullPath, staged);
                    }

                    Directory.Delete(stagingDir, true);
                }

                // A final check across all slot storage, after every staging directory is handled,
                // turns leftovers into a failure that keeps the intent.
                if (SlotStorageInventory.HasAny(PersistentDataPath, slotIndex))
                    throw new IOException("Slot storage remained after resuming deletion.");
                SlotStorageInventory.TryDeleteEmptyRecoveryRoot(PersistentDataPath);

                // The cache of the current slot may still hold values from the deleted storage.
                if (slotIndex == CurrentSlotIndex)
                    ClearAllCache();
                // DeleteSlot passes true here, because it still has its own deletion to run under
                // the same block.
                if (!keepWriteBlockedOnSuccess)
                    SlotWriteGuard.Clear(slotIndex);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                TryEnsurePendingSlotDeletionIntent(slotIndex);
                SlotWriteGuard.Protect(
                    slotIndex,
                    SlotWriteBlockReason.ReadOnlyDeletionPending,
                    "A durable slot deletion intent could not be completed: " + error);
                return false;
            }
        }

        /// <summary>
        /// Moves staged entries back in reverse order of staging. An entry counts as restored if it
        /// was moved back, or if its staged copy is gone while the original exists. It counts as
        /// failed if both paths are missing, or if the original path is now taken; in that case the
        /// staged copy is left in place instead of overwriting it. The loop continues past
        /// failures, so as many entries as possible return.
        /// </summary>
        private static bool TryRestoreStagedSlotPaths(
            List<(string Original, string Staged, bool IsDirectory)> stagedPaths)
        {
            var restored = true;
            for (var i = stagedPaths.Count - 1; i >= 0; i--)
            {
                var (original, staged, isDirectory) = stagedPaths[i];
                try
                {
                    if (isDirectory)
                    {
                        if (!Directory.Exists(staged))
                        {
                            if (!Directory.Exists(original))
                                restored = false;
                            continue;
                        }
                        if (Directory.Exists(original))
                        {
                            restored = false;
                            continue;
                        }
                        Directory.Move(staged, original);
                    }
                    else
                    {
                        if (!File.Exists(staged))
                        {
                            if (!File.Exists(original))
                                restored = false;
                            continue;
                        }
                        if (File.Exists(original))
                        {
                            restored = false;
                            continue;
                        }
                        File.Move(staged, original);
                    }
                }
                catch (Exception ex)
                {
                    restored = false;
                    Debug.LogError($"[Save] Failed to restore staged slot path '{original}': {ex.Message}");
                }
            }

            return restored;
        }

        /// <summary>
        /// 删除当前槽位后，优先切到仍有档案的槽位；没有有效档案时保持/创建当前槽位。
        /// 返回 false 表示目标槽位已删除，但切换失败；调用方必须把当前 guard 保持为
        /// ReadOnlyDeletionPending，避免后续写请求把默认空档重新落盘。
        /// </summary>
        private static bool SwitchToNextValidSlot(int deletedSlotIndex)
        {
            // 优先切换到有有效档案的其他槽位
            for (var slot = 1; slot <= 3; slot++)
            {
                if (slot == deletedSlotIndex)
                    continue;

                // GetSlotInfo also resumes any pending deletion for this slot before HasSave is
                // checked.
                var info = GetSlotInfo(slot);
                if (info.HasSave && SwitchSlot(slot))
                    return true;
            }

            // 没有有效档案时，选择没有任何槽位数据的空槽位作为可写默认档。
            for (var slot = 1; slot <= 3; slot++)
            {
                if (slot == deletedSlotIndex)
                    continue;

                // Only a slot with no storage at all is used as the empty default; a slot with
                // leftover files but no valid save is passed over.
                if (SlotStorageInventory.HasAny(PersistentDataPath, slot))
                    continue;

                // Any leftover guard on the empty slot is cleared so that it can become the
                // writable default.
                SlotWriteGuard.Clear(slot);
                if (SwitchSlot(slot))
                    return true;
            }

            // As a last resort the deleted, now empty slot is selected again with its guard
            // cleared. If this switch fails, DeleteSlot puts the protection back.
            SlotWriteGuard.Clear(deletedSlotIndex);
            return SwitchSlot(deletedSlotIndex);
        }

        /// <summary>
        /// 获取指定槽位的信息
        /// </summary>
        public static SlotInfo GetSlotInfo(int slotIndex)
        {
            var filePath = PersistentDataPath + $"/Slot_{slotIndex}.es3";
            if (!TryResumePendingSlotDeletion(slotIndex, out var pendingError))
            {
                Debug.LogWarning($"[Save] Slot {slotIndex} deletion is still pending: {pendingError}");
            }
            var info = new SlotInfo
            {
                SlotIndex = slotIndex,
                HasSave = false,
                CanDelete = HasSlotStorageForDeletion(slotIndex)
            };

            // With no main file, HasSave stays false, but CanDelete may still be true because of
            // leftover storage.
            if (!global::ES3.FileExists(filePath))
                return info;

            try
            {
                var settings = new global::ES3Settings(filePath);
                var keys = global::ES3.GetKeys(settings);
                if (keys == null || keys.Length == 0)
                    return info;

                // A file holding only other keys, such as resources, is not shown as a save.
                if (!HasCoreProgress(settings))
                    return info;

                info.HasSave = true;
                // Each loader checks its own key and handles its own exceptions, so one unreadable
                // entry does not stop the others.
                LoadProgressInfo(settings, info);
                LoadDifficultyInfo(settings, info);
                LoadLevelInfo(settings, info);
                LoadRunTimeInfo(settings, info);

                // The last played time comes from the file's modification time, so any write to
                // the slot file updates it.
                info.LastPlayedTime = File.GetLastWriteTime(filePath);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Save] Failed to read slot {slotIndex} info: {ex.Message}");
            }

            return info;
        }

        private static bool HasSlotStorageForDeletion(int slotIndex)
        {
            try
            {
                return SlotStorageInventory.HasAny(PersistentDataPath, slotIndex);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Save] Failed to inspect removable Slot {slotIndex} data: " +
                                 $"{ex.Message}");
                // A conservative unknown state keeps deletion and recovery reachable.
                return true;
            }
        }

        /// <summary>
        /// The slot counts as having progress when any one of the five level or progress keys
        /// exists.
        /// </summary>
        private static bool HasCoreProgress(global::ES3Settings settings)
        {
            return global::ES3.KeyExists(LevelSaveKey, settings) ||
                   global::ES3.KeyExists(GameProgressSaveKey, settings) ||
                   global::ES3.KeyExists(EndlessSaveKey, settings) ||
                   global::ES3.KeyExists(LevelSaveKeyEndless, settings) ||
                   global::ES3.KeyExists(LevelSaveKeyEndlessNew, settings);
        }

        /// <summary>
        /// Only TotalPlayTime is taken from the loaded progress data.
        /// </summary>
        private static void LoadProgressInfo(global::ES3Settings settings, SlotInfo info)
        {
            if (!global::ES3.KeyExists("GameProgress", settings)) return;

            try
            {
                var data = global::ES3.Load<ProgressSaveData>("GameProgress", settings);
                info.TotalPlayTime = data.TotalPlayTime;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Save] Failed to load progress info: {ex.Message}");
            }
        }

        private static void LoadDifficultyInfo(global::ES3Settings settings, SlotInfo info)
        {
            if (!global::ES3.KeyExists(HighestDifficultyUnlockedKey, settings)) return;

            try
            {
                // When loading fails, HighestDifficulty keeps its default value.
                info.HighestDifficulty = global::ES3.Load<DifficultyType>(HighestDifficultyUnlockedKey, settings);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Save] Failed to load difficulty info: {ex.Message}");
            }
        }

        /// <summary>
        /// Sets a run in progress from the level save when it has a seed and at least 3 completed
        /// chapters. Failing that, it falls back to the new endless save key.
        /// </summary>
        private static void LoadLevelInfo(global::ES3Settings settings, SlotInfo info)
        {
            if (!global::ES3.KeyExists("LevelSaveKey", settings)) return;

            try
            {
                var data = global::ES3.Load<LevelSaveData>("LevelSaveKey", settings);
                var hasRunSeed = !string.IsNullOrEmpty(data.saveSeed);
                // saveLevel 保存的是完成的章节数（total_level）。
                // 游戏“第N章”→ levelNumber = saveLevel - 3 + 1 = saveLevel - 2
                bool hasFinishedChapter = data.saveLevel >= 3;
                if (hasRunSeed && hasFinishedChapter)
                {
                    info.HasRunInProgress = true;
                    // Example: saveLevel 5 with a seed gives chapter 3; saveLevel 2 fails the
                    // check, so no run is reported from this key.
                    info.CurrentChapter = data.saveLevel - 3 + 1;
                    info.CurrentRoomInChapter = data.saveLevelRoomCount;
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Save] Failed to load level info: {ex.Message}");
            }

            // 无尽模式存档检测（无限层级显示：currentChapter=0, roomInChapter=totalRoomCount）
            if (!info.HasRunInProgress && global::ES3.KeyExists(LevelSaveKeyEndlessNew, settings))
            {
                try
                {
                    var endlessData = global::ES3.Load<LevelSaveData>(LevelSaveKeyEndlessNew, settings);
                    // Endless data counts only when it has a seed and its run mode is Endless; the
                    // room shown is the total room count.
                    if (!string.IsNullOrEmpty(endlessData.saveSeed)
                        && endlessData.saveRunMode == GameRunMode.Endless)
                    {
                        info.HasRunInProgress = true;
                        info.CurrentChapter = 0; // 无限层级，不显示 X/Y
                        info.CurrentRoomInChapter = endlessData.saveTotalRoomCount;
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[Save] Failed to load endless level info: {ex.Message}");
                }
            }
        }

        private static void LoadRunTimeInfo(global::ES3Settings settings, SlotInfo info)
        {
            // SaveData 使用 "__S__:" 前缀 + 自定义键名
            var timerKey = "__S__:SaveGameTimerKey";
            if (!global::ES3.KeyExists(timerKey, settings)) return;

            try
            {
                // A default GameTimerSaveData is the fallback when the key cannot be read as that
                // type.
                var data = ES3Compat.Load<GameTimerSaveData>(timerKey, default(GameTimerSaveData), settings);
                info.CurrentRunTime = data.TotalTimer;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Save] Failed to load run time info: {ex.Message}");
            }
        }

        #region Migration from Legacy Auto-Save

        /// <summary>
        /// 从旧版自动存档迁移到槽位系统
        /// 检测 GlobalSaveFileName.es3 是否存在且槽位文件不存在
        /// </summary>
        public static void MigrateLegacySaveIfNeeded()
        {
            // 如果已有任何槽位存档，不迁移
            for (var i = 1; i <= 3; i++)
            {
                // Any slot that already has a valid save stops migration, so migration never
                // overwrites slot data.
                if (HasSaveInSlot(i))
                    return;
            }

            // 检查是否有旧版存档
            if (!global::ES3.FileExists(LegacySaveFilePath))
                return;

            try
            {
                // The legacy file becomes slot 1's main file.
                PublishLegacySourceToSlotOne(
                    GetSlotFilePath(1),
                    new global::ES3Settings(LegacySaveFilePath));

                if (global::ES3.FileExists(LegacyBackupPath))
                {
                    // The legacy backup, if present, is copied alongside as slot 1's backup file.
                    var backupPath = PersistentDataPath + "/Slot_1_BackUp.es3";
                    global::ES3.CopyFile(LegacyBackupPath, backupPath);
                }

                // The index is switched before _slotSettings is rebuilt and the cache cleared, so
                // later reads use slot 1 and not stale cached values.
                CurrentSlotIndex = 1;
                _slotSettings = new global::ES3Settings(SlotFilePath);
                ClearAllCache();
                // Records slot 1 as current in the global settings, so it is used on the next
                // launch.
                TrySaveGlobalSetting("CurrentSlot", 1);
                MigrateGlobalSettings();
                MigrateLegacyLevelData(_slotSettings, allowRoomConfigLoad: false);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Save] Failed to migrate legacy save: {ex.Message}");
            }
        }

        /// <summary>
        /// Strips the first occurrence of each key in LegacyDisposableSessionKeys from an ES3 JSON
        /// file by editing its text. If nothing changes, it returns early. For a slot path it
        /// writes only when the guard allows; with the transactional writer, the candidate must
        /// pass validation and contain none of the keys. Other paths get a one-time
        /// .pre_sanitize.bak copy and are then overwritten in place. Errors are logged.
        /// </summary>
        private static void SanitizeLegacySaveFile(string legacyPath)
        {
            try
            {
                if (string.IsNullOrEmpty(legacyPath) || !File.Exists(legacyPath))
                    return;

                var raw = File.ReadAllText(legacyPath);
                var sanitized = raw;
                foreach (var key in LegacyDisposableSessionKeys)
                    sanitized = RemoveTopLevelEs3Key(sanitized, key);

                if (raw == sanitized)
                    return;

                if (TryGetSlotIndexFromPath(legacyPath, out var slotIndex))
                {
                    // Read-only slots are left untouched rather than edited outside the guard.
                    if (!SlotWriteGuard.IsWriteAllowed(slotIndex))
                    {
                        Debug.LogWarning($"[Save] Slot {slotIndex} legacy sanitation skipped because the slot is read-only.");
                        return;
                    }

                    var settings = new global::ES3Settings(legacyPath);
                    var storage = new FileSlotStorageAdapter(null);
                    // The transactional path needs both the capability and file-located settings.
                    // A slot path that fails this check falls through to the backup-and-overwrite
                    // path below.
                    if (storage.Capabilities.TransactionWriterEnabled &&
                        settings.location == global::ES3.Location.File)
                    {
                        var writer = new Es3SlotTransactionWriter(
                            settings,
                            new SlotSnapshot { SlotIndex = slotIndex });
                        var result = new SlotTransactionCoordinator(storage).Execute(new SlotTransactionRequest
                        {
                            SlotIndex = slotIndex,
                            LivePath = settings.FullPath,
                            ReadLiveTransactionSequence = writer.ReadTransactionSequence,
                            WriteCandidate = (candidatePath, marker) =>
                            {
                                File.WriteAllText(candidatePath, sanitized);
                                writer.WriteCandidate(candidatePath, marker);
                            },
                            ValidateSlot = candidatePath =>
                            {
                                // The candidate must pass the writer's own validation and must not
                                // contain any of the removed keys in quoted form.
                                if (!writer.Validate(candidatePath)) return false;
                                var candidateRaw = File.ReadAllText(candidatePath);
                                return LegacyDisposableSessionKeys.All(key =>
                                    !candidateRaw.Contains($"\"{key}\"", StringComparison.Ordinal));
                            }
                        });
                        // A failed transaction is only logged; there is no fallback to overwriting
                        // the file directly.
                        if (!result.Success)
                        {
                            Debug.LogWarning($"[Save] Slot {slotIndex} legacy sanitation transaction " +
                                              $"{result.Status}: {result.Error}");
                        }
                        return;
                    }
                }

                var backupPath = legacyPath + ".pre_sanitize.bak";
                // The backup is made only once, so repeated runs keep the first unsanitized copy.
                if (!File.Exists(backupPath))
                    File.Copy(legacyPath, backupPath);
                File.WriteAllText(legacyPath, sanitized);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Save] Failed to sanitize legacy save before migration: {ex.Message}");
            }
        }

        /// <summary>
        /// Removes the first occurrence of "key": {...} from raw JSON text, along with one adjacent
        /// comma. Only object values are handled. If the value does not start with '{', or its
        /// braces never balance, raw is returned unchanged. Example: removing b from
        /// {"a":{},"b":{"x":1}} takes away ,"b":{"x":1}; removing a takes away "a":{}, plus the
        /// comma after it.
        /// </summary>
        private static string RemoveTopLevelEs3Key(string raw, string key)
        {
            if (string.IsNullOrEmpty(raw) || string.IsNullOrEmpty(key))
                return raw;

            var keyToken = $"\"{key}\"";
            var keyStart = raw.IndexOf(keyToken, StringComparison.Ordinal);
            if (keyStart < 0)
                return raw;

            var removeStart = keyStart;
            // Whitespace before the key is removed with it, so no blank gap is left where the
            // entry was.
            while (removeStart > 0 && char.IsWhiteSpace(raw[removeStart - 1]))
                removeStart--;

            // When a preceding comma is consumed, the following comma is not, so exactly one
            // separator goes away.
            var hasLeadingComma = removeStart > 0 && raw[removeStart - 1] == ',';
            if (hasLeadingComma)
                removeStart--;

            var colon = raw.IndexOf(':', keyStart + keyToken.Length);
            if (colon < 0)
                return raw;

            var valueStart = colon + 1;
            while (valueStart < raw.Length && char.IsWhiteSpace(raw[valueStart]))
                valueStart++;
            if (valueStart >= raw.Length || raw[valueStart] != '{')
                return raw;

            var depth = 0;
            var inString = false;
            var escaped = false;
            var valueEnd = -1;
            for (var i = valueStart; i < raw.Length; i++)
            {
                var c = raw[i];
                // A backslash makes the next character skip all checks, so an escaped quote does
                // not end the string.
                if (escaped)
                {
                    escaped = false;
                    continue;
                }
                if (c == '\\')
                {
                    escaped = true;
                    continue;
                }
                if (c == '"')
                {
                    inString = !inString;
                    continue;
                }
                // Braces inside string values are ignored when counting depth.
                if (inString)
                    continue;

                if (c == '{')
                    depth++;
                else if (c == '}')
                {
                    depth--;
                    if (depth == 0)
                    {
                        valueEnd = i + 1;
                        break;
                    }
                }
            }

            if (valueEnd < 0)
                return raw;

            var removeEnd = valueEnd;
            // The first entry has no leading comma, so the comma after it is consumed instead.
            if (!hasLeadingComma)
            {
                while (removeEnd < raw.Length && char.IsWhiteSpace(raw[removeEnd]))
                    removeEnd++;
                if (removeEnd < raw.Length && raw[removeEnd] == ',')
                    removeEnd++;
            }

            return raw.Remove(removeStart, removeEnd - removeStart);
        }

        /// <summary>
        /// 一次性资源恢复补救：修复曾被 legacy 关档竞态覆盖的 ES3 资源缓存
        /// 跨全局文件(旧自动存档资源充裕) + 槽位文件(游戏内资源较少) 取每种资源逐项最大值
        /// 幂等：完成后写入 GlobalSettings LegacyResourceRecoveryDone 哨兵键
        /// 无旧档场景由哨兵短路
        /// </summary>
        private static void TryRecoverLegacyResources()
        {
            try
            {
                // The sentinel in the global settings short-circuits every later call after one
                // successful recovery.
                if (global::ES3.KeyExists("LegacyResourceRecoveryDone", GlobalSettings) &&
                    global::ES3.Load("LegacyResourceRecoveryDone", false, GlobalSettings))
                {
                    return;
                }

                // 旧版自动存档只迁移到槽位 1
                if (CurrentSlotIndex != 1)
                    return;

                // Every "nothing to recover" case sets the sentinel, so these checks are not
                // repeated on later calls.
                if (!global::ES3.FileExists(LegacySaveFilePath))
                {
                    MarkRecoveryDone("LegacyResourceRecoveryDone");
                    return;
                }

                var legacySettings = new global::ES3Settings(LegacySaveFilePath);
                if (!global::ES3.KeyExists(ResourcesKey, legacySettings))
                {
                    MarkRecoveryDone("LegacyResourceRecoveryDone");
                    return;
                }

                var legacyResources = ES3Compat.Load(ResourcesKey, new Dictionary<ResourceType, int>(), legacySettings);
                if (legacyResources == null || legacyResources.Count == 0)
                {
                    MarkRecoveryDone("LegacyResourceRecoveryDone");
                    return;
                }

                // A missing or null slot resources entry is treated as empty.
                var slotResources = global::ES3.KeyExists(ResourcesKey, SlotSettings)
                    ? ES3Compat.Load(ResourcesKey, new Dictionary<ResourceType, int>(), SlotSettings)
                      ?? new Dictionary<ResourceType, int>()
                    : new Dictionary<ResourceType, int>();

                // Takes the larger of the two values for each key; keys found only in the slot are
                // kept. Example: slot {A:10, B:3} and legacy {A:50} give {A:50, B:3}.
                var merged = new Dictionary<ResourceType, int>(slotResources);
                foreach (var kv in legacyResources)
                {
                    merged.TryGetValue(kv.Key, out var current);
                    merged[kv.Key] = Math.Max(kv.Value, current);
                }

                // The merged values go through the cache as a permanent key and are written by the
                // dirty flush.
                AddPermKey(ResourcesKey, merged);
                // The sentinel is set only after the flush succeeds, so a deferred flush means the
                // recovery runs again on a later call.
                if (!TryFlushDirtyOnly())
                {
                    Debug.LogWarning("[Save] Legacy resource recovery transaction deferred.");
                    return;
                }

                MarkRecoveryDone("LegacyResourceRecoveryDone");
            }
            catch (Exception e)
            {
                Debug.LogError($"[Save] Legacy resource recovery failed: {e.Message}");
            }
        }

        /// <summary>
        /// 迁移哨兵写入 GlobalSettings(全局设置)，不绑定槽位，无论当前槽位如何都只执行一次
        /// </summary>
        private static void MarkRecoveryDone(string flag)
        {
            MarkRecoveryDone(flag, GlobalSettings);
        }

        /// <summary>指定 settings 的迁移哨兵写入，用于把哨兵绑定到目标槽位文件</summary>
        private static void MarkRecoveryDone(string flag, global::ES3Settings settings)
        {
            try
            {
                global::ES3.Save(flag, true, settings ?? GlobalSettings);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Save] Failed to mark recovery done: {e.Message}");
            }
        }

        /// <summary>格式化资源字典为日志友好格式，如 "CC:123, WC:4, RC:50"</summary>
        private static string FormatResourceDict(Dictionary<ResourceType, int> r)
        {
            if (r == null || r.Count == 0) return string.Empty;
            return string.Join(", ", r.OrderBy(kv => (int)kv.Key).Select(kv => $"{kv.Key}:{kv.Value}"));
        }

        #endregion
    }
}
