/*
 * Commits pending slot data through a candidate-file transaction and recovers slots that startup
 * recovery left read-only. Flushes snapshot the dirty and deleted keys, check the slot schema,
 * attach a run commit, then pass writer callbacks to the transaction coordinator. That coordinator
 * reads the live transaction sequence, writes a candidate and validates it. When recovery ends
 * read-only, a fixed chain of repair strategies runs in order, and the first to succeed wins. Each
 * strategy that touches the live file first archives the evidence, then re-hashes the file so that
 * a change made in between aborts the commit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Security.Cryptography;
using UnityEngine;
using DALROVO.Utilities;
using DALROVO.Utilities.BlueprintV2;

namespace DALROVO
{
    public static partial class SaveUtilities
    {
        /// <summary>Commit a new-Endless run transactionally: LevelSave + companion enter the
        /// same candidate, then the Complete header and its manifest are read back.</summary>
        private static bool TryCommitNewEndlessV3Transaction(
            LevelSaveData levelSave,
            EndlessSaveData companion,
            out RunCommitManifest manifest,
            out string error)
        {
            manifest = null;
            error = null;

            // The writer switch is checked before any key is staged, so a disabled writer leaves
            // the cache untouched.
            if (!IsTransactionalEndlessWriterActive)
            {
                error = "New Endless transactional writer is disabled.";
                return false;
            }

            // The Endless run mode is read from the generation descriptor, so a LevelSave that has
            // no descriptor is rejected in the same way as one from another mode.
            if (levelSave == null
                || levelSave.generationDescriptor?.RunMode != GameRunMode.Endless
                || companion == null)
            {
                error = "New Endless transaction inputs are incomplete.";
                return false;
            }

            // Both values are staged as permanent keys before the single flush, so the LevelSave
            // and its companion land in one candidate rather than in two separate commits.
            AddPermKey(LevelSaveKeyEndlessNew, levelSave);
            AddPermKey(EndlessSaveKey, companion);
            // A deferred flush means nothing was committed, so the header checks below would be
            // meaningless and the method stops here.
            if (!TryFlushDirtyOnly())
            {
                error = "New Endless v3 slot transaction was deferred.";
                return false;
            }

            // The header is read back from the same LevelSave instance that was staged, so this
            // check relies on the flush having stamped a Complete header onto that object.
            var header = levelSave.runCommitHeader;
            if (header?.State != RunCommitState.Complete)
            {
                error = "New Endless transaction did not publish a Complete LevelSave header.";
                return false;
            }

            // Manifests are looked up by the header's run id and then narrowed to the one whose
            // sequence and hash both match the header.
            var manifests = new Es3RunCommitStore(SlotSettings).ReadManifests(header.RunId);
            // SingleOrDefault returns null when nothing matches and throws if two manifests share
            // the same sequence and hash.
            manifest = manifests.SingleOrDefault(value =>
                value.CommitSequence == header.CommitSequence
                && StringComparer.Ordinal.Equals(value.RunCommitHash, header.RunCommitHash));
            // Only schema version 3 manifests are accepted, and on failure the out value is reset
            // to null so callers never receive a mismatched manifest.
            if (manifest == null || manifest.SchemaVersion != 3)
            {
                error = "New Endless transaction manifest readback failed.";
                manifest = null;
                return false;
            }

            return true;
        }

        internal static bool TryRecoverPendingSlotTransaction()
        {
            // Recovery inspects the pending transaction state for the current slot through the
            // shared transaction storage.
            var recovery = new SlotStartupRecovery(TransactionStorage);
            // This writer gets an empty snapshot because it is only used to read the transaction
            // marker from disk and never writes.
            var markerReader = new Es3SlotTransactionWriter(
                SlotSettings,
                new SlotSnapshot());
            var result = recovery.Recover(
                CurrentSlotIndex,
                SlotSettings.FullPath,
                ValidateReadableSlotFile,
                markerReader.ReadTransactionMarker);
            // A read-only result is not final: the self-heal chain may lift the protection. On
            // success this returns true, and a warning is logged to record the repair.
            if (result.IsReadOnly)
            {
                if (TrySelfHealCurrentStandardSlot(
                        out var healSummary,
                        out var healError))
                {
                    Debug.LogWarning(
                        $"[Save][Recovery] Slot {CurrentSlotIndex} {healSummary}");
                    return true;
                }

                Debug.LogError(
                    $"[Save][Recovery] Slot {CurrentSlotIndex} is protected read-only. "
                    + result.Error
                    + " Automatic repair was unavailable: "
                    + healError);
                return false;
            }

            // When the slot is not read-only, the recovery outcome is returned as it is, and no
            // self-heal is tried.
            return result.Success;
        }

        /// <summary>
        /// Self-heal for a slot protected by ambiguous transaction recovery. Tries, in order,
        /// completed legacy import recovery, standard repair, hub recovery, disposable-session
        /// sanitation, verified-backup restore and empty-slot release. Any other shape stays
        /// fail-closed.
        /// </summary>
        private static bool TrySelfHealCurrentStandardSlot(out string summary, out string error)
        {
            summary = null;
            error = null;

            // Self-heal applies only to ambiguous-recovery protection, so a slot blocked for an
            // unknown schema or for any other reason is refused here.
            if (!SlotWriteGuard.TryGetProtection(CurrentSlotIndex, out var currentProtection)
                || currentProtection.Reason != SlotWriteBlockReason.ReadOnlyRecoveryAmbiguous)
            {
                error = "The slot is not protected by ambiguous transaction recovery.";
                return false;
            }

            // A completed legacy import is tried first. Its error is kept so it can be appended to
            // the final detail if every later strategy also fails.
            if (TryRecoverCompletedLegacyImport(out summary, out var legacyError))
            {
                return true;
            }

            // The dry run decides between two branches: a repairable slot goes only through
            // standard repair, while an unrepairable one runs the hub, sanitation, backup and
            // empty-slot fallbacks in that order.
            var preview = DryRunCurrentStandardSlotRepair();
            if (!preview.CanRepair)
            {
                // Each fallback reports its own error. Those errors are only gathered into the
                // message if every strategy fails.
                if (TrySelfHealCurrentAmbiguousHubSlot(out var hubSummary, out var healError))
                {
                    summary = hubSummary;
                    return true;
                }

                if (TrySanitizeCurrentAmbiguousDisposableSessionData(
                        out var sanitationSummary,
                        out var sanitationError))
                {
                    summary = sanitationSummary;
                    return true;
                }

                if (TryRestoreCurrentAmbiguousSlotFromBackup(
                        out var backupSummary,
                        out var backupRecoveryError))
                {
                    summary = backupSummary;
                    return true;
                }

                // Empty-slot release is tried last because it clears protection without restoring
                // anything, and it succeeds only when neither the slot nor either backup holds
                // player data.
                if (TryRetireCurrentEmptySlotTransactionEvidence(out var emptySlotError))
                {
                    summary = "self-healed from ambiguous transaction evidence for an "
                        + "empty slot. Canonical slot bytes were preserved and original "
                        + "evidence was archived.";
                    return true;
                }

                // The combined error starts from the dry-run reason and appends each unavailable
                // strategy's error, skipping any that are null or empty.
                var detail = preview.Reason ?? "The readable save cannot use standard repair.";
                if (!string.IsNullOrEmpty(legacyError))
                {
                    detail += " Legacy import recovery was unavailable: " + legacyError;
                }

                if (!string.IsNullOrEmpty(healError))
                {
                    detail += " Hub recovery was unavailable: " + healError;
                }

                if (!string.IsNullOrEmpty(sanitationError))
                {
                    detail += " Disposable-session sanitation was unavailable: "
                        + sanitationError;
                }

                if (!string.IsNullOrEmpty(backupRecoveryError))
                {
                    detail += " Verified-backup recovery was unavailable: "
                        + backupRecoveryError;
                }

                error = string.IsNullOrEmpty(emptySlotError)
                    ? detail
                    : detail + " Empty-slot recovery was unavailable: " + emptySlotError;
                return false;
            }

            // After a repair reports success, the write guard is checked again, because a success
            // that leaves the slot protected still counts as a failure here.
            var repair = ApplyCurrentStandardSlotRepair();
            if (!repair.Success || IsCurrentSlotWriteProtected)
            {
                error = repair.Error ?? "The repaired slot remained write-protected.";
                return false;
            }

            summary = "self-healed from ambiguous transaction evidence as a noncompetitive "
                + "v3 save. Original evidence was archived.";
            return true;
        }

        private static bool TrySanitizeCurrentAmbiguousDisposableSessionData(
            out string summary,
            out string error)
        {
            summary = null;
            error = null;
            // The candidate path stays null until a temporary file is made, so the finally block
            // deletes only a file this method created.
            var livePath = SlotSettings.FullPath;
            string candidatePath = null;
            try
            {
                // Sanitation works on the raw text of the live file, so a slot file that is
                // missing has nothing to sanitize.
                if (!File.Exists(livePath))
                {
                    error = "The canonical live slot does not exist.";
                    return false;
                }

                var originalJson = File.ReadAllText(livePath);
                var sanitizedJson = originalJson;
                // Each legacy key is removed in turn from the result of the previous removal, so
                // the final text lacks every listed key that was present.
                foreach (var legacyKey in LegacyDisposableSessionKeys)
                {
                    sanitizedJson = RemoveTopLevelEs3Key(sanitizedJson, legacyKey);
                }

                // Unchanged text means none of the legacy keys were found at top level, so there
                // is nothing for sanitation to do.
                if (StringComparer.Ordinal.Equals(originalJson, sanitizedJson))
                {
                    error = "No removable legacy disposable-session data was found.";
                    return false;
                }

                // The sanitized text is first written to a uniquely named file in the system temp
                // folder, so it can be validated without touching the live slot.
                candidatePath = Path.Combine(
                    Path.GetTempPath(),
                    $"POB_SlotSanitation_{Guid.NewGuid():N}.es3");
                File.WriteAllText(candidatePath, sanitizedJson);
                // Sanitation must leave a slot that loads and still holds at least one recoverable
                // save key. If it does not, the live file is left alone.
                if (!ValidateReadableRecoverableSlotPath(candidatePath))
                {
                    error = "Removing disposable-session data did not produce a readable "
                        + "recoverable slot.";
                    return false;
                }

                // The live hash is taken before archiving, so that the archiver and the check
                // after it can tell whether the file changed.
                var observedLiveChecksum = TransactionStorage.ComputeSha256(livePath);
                var archiver = new SlotRepairService(TransactionStorage);
                if (!archiver.TryRetireAmbiguousTransactionEvidence(
                        CurrentSlotIndex,
                        livePath,
                        "LegacySanitation",
                        observedLiveChecksum,
                        out error))
                {
                    return false;
                }

                // The file is hashed again after archiving. A different hash means another writer
                // changed the slot, and committing the older sanitized text would overwrite that
                // change.
                if (!StringComparer.Ordinal.Equals(
                        TransactionStorage.ComputeSha256(livePath),
                        observedLiveChecksum))
                {
                    error = "The live slot changed before sanitation commit.";
                    return false;
                }

                // The snapshot carries only the slot index and no entries, so the writer adds its
                // transaction bookkeeping on top of the sanitized text and changes no data keys.
                var sourceSnapshot = new SlotSnapshot { SlotIndex = CurrentSlotIndex };
                var writer = new Es3SlotTransactionWriter(SlotSettings, sourceSnapshot);
                var transaction = new SlotTransactionCoordinator(TransactionStorage);
                // A protected-slot write is allowed here because the slot is still under
                // ambiguous-recovery protection at this point, and without this flag the
                // coordinator would refuse it.
                var sanitation = transaction.Execute(new SlotTransactionRequest
                {
                    SlotIndex = CurrentSlotIndex,
                    LivePath = livePath,
                    AllowProtectedSlotWrite = true,
                    ReadLiveTransactionSequence = writer.ReadTransactionSequence,
                    WriteCandidate = (candidate, marker) =>
                    {
                        File.WriteAllText(candidate, sanitizedJson);
                        writer.WriteCandidate(candidate, marker);
                    },
                    ValidateSlot = candidate =>
                    {
                        // A candidate passes only if the writer's own checks pass and the file
                        // still holds at least one recoverable save key.
                        if (!writer.Validate(candidate)
                            || !ValidateReadableRecoverableSlotPath(candidate))
                        {
                            return false;
                        }

                        var candidateRaw = System.IO.File.ReadAllText(candidate);
                        // Removing a key that is absent leaves the text unchanged, so equal text
                        // for every key shows that no legacy session key survived into the
                        // candidate.
                        return LegacyDisposableSessionKeys.All(key =>
                            StringComparer.Ordinal.Equals(
                                candidateRaw,
                                RemoveTopLevelEs3Key(candidateRaw, key)));
                    }
                });

                if (!sanitation.Success || IsCurrentSlotWriteProtected)
                {
                    error = sanitation.Error
                        ?? "The sanitized slot remained write-protected.";
                    return false;
                }

                summary = "removed malformed disposable legacy session data "
                    + "transactionally. Canonical permanent progress was preserved and "
                    + "original evidence was archived.";
                return true;
            }
            catch (Exception exception)
            {
                error = "Disposable-session sanitation failed: " + exception.Message;
                return false;
            }
            finally
            {
                // The temporary validation file is deleted on every exit path. A failed delete is
                // only logged, so the sanitation result stands.
                if (!string.IsNullOrEmpty(candidatePath) && File.Exists(candidatePath))
                {
                    try { File.Delete(candidatePath); }
                    catch (Exception cleanupException)
                    {
                        Debug.LogWarning(
                            $"[Save][Recovery] Temporary sanitation validation cleanup failed: {cleanupException.Message}");
                    }
                }
            }
        }

        private static bool TryRestoreCurrentAmbiguousSlotFromBackup(
            out string summary,
            out string error)
        {
            summary = null;
            error = null;
            var livePath = SlotSettings.FullPath;
            try
            {
                // Backup restore applies only when the live slot is missing, unreadable or flagged
                // corrupted, so a healthy live save is never replaced by a backup.
                var liveReadableAndHealthy = File.Exists(livePath)
                    && ValidateReadableSlotFile(livePath)
                    && !IsSaveFileCorrupted();
                if (liveReadableAndHealthy)
                {
                    error = "The canonical live slot is readable and is not classified as corrupted.";
                    return false;
                }

                // The selector fills in the error itself, so a failure here is returned as it is.
                if (!TrySelectReadableRecoverableBackup(
                        out var backupPath,
                        out var backupName,
                        out error))
                {
                    return false;
                }

                // Both files are hashed before archiving, so a change to either one before the
                // restore can be detected.
                var observedLiveChecksum = TransactionStorage.ComputeSha256(livePath);
                var observedBackupChecksum = TransactionStorage.ComputeSha256(backupPath);
                var archiver = new SlotRepairService(TransactionStorage);
                if (!archiver.TryRetireAmbiguousTransactionEvidence(
                        CurrentSlotIndex,
                        livePath,
                        "BackupRecovery",
                        observedLiveChecksum,
                        out error))
                {
                    return false;
                }

                // If either hash differs, the recovery stops. This keeps a concurrent change to
                // the live slot or to the chosen backup from being overwritten or restored under a
                // stale decision.
                if (!StringComparer.Ordinal.Equals(
                        TransactionStorage.ComputeSha256(livePath),
                        observedLiveChecksum)
                    || !StringComparer.Ordinal.Equals(
                        TransactionStorage.ComputeSha256(backupPath),
                        observedBackupChecksum))
                {
                    error = "The live slot or selected backup changed before recovery commit.";
                    return false;
                }

                var backupService = new SlotBackupService(TransactionStorage);
                // The restore is given the same readable-and-recoverable validator that was used
                // to pick the backup, so the restored slot must meet the same bar.
                var restore = backupService.RestoreVerifiedBackup(
                    CurrentSlotIndex,
                    livePath,
                    backupPath,
                    ValidateReadableRecoverableSlotPath);
                if (!restore.Success || IsCurrentSlotWriteProtected)
                {
                    error = restore.Error ?? "The restored slot remained write-protected.";
                    return false;
                }

                summary = $"restored the {backupName} after ambiguous transaction evidence "
                    + "blocked an unreadable or corrupted canonical slot. Original evidence was archived.";
                return true;
            }
            catch (Exception exception)
            {
                error = "Verified-backup transaction recovery failed: " + exception.Message;
                return false;
            }
        }

        private static bool TrySelectReadableRecoverableBackup(
            out string backupPath,
            out string backupName,
            out string error)
        {
            backupPath = null;
            backupName = null;
            var failures = new List<string>();
            // The latest backup is checked before the previous one, so the newer backup wins
            // whenever both qualify.
            var candidates = new[]
            {
                (SlotBackupPath, "latest backup"),
                (SlotBackupPreviousPath, "previous backup")
            };

            foreach (var (path, displayName) in candidates)
            {
                // A missing backup is skipped without a failure note. If neither backup exists,
                // the list stays empty and the error reads "No slot backup exists."
                if (!File.Exists(path))
                {
                    continue;
                }

                if (!ValidateReadableSlotFile(path))
                {
                    failures.Add($"{displayName} is unreadable or uses an unsupported schema");
                    continue;
                }

                if (!ValidateReadableRecoverableSlotPath(path))
                {
                    failures.Add($"{displayName} has no recoverable checkpoint or progress data");
                    continue;
                }

                backupPath = path;
                backupName = displayName;
                error = null;
                return true;
            }

            // Failure notes are joined with semicolons. For example, if the latest backup is
            // missing and the previous one is unreadable, the error is "previous backup is
            // unreadable or uses an unsupported schema."
            error = failures.Count == 0
                ? "No slot backup exists."
                : string.Join("; ", failures) + ".";
            return false;
        }

        private static bool ValidateReadableRecoverableSlotPath(string path)
        {
            try
            {
                // Beyond the general readability and recoverability checks, the file must also
                // load at least one known save key as a non-null value.
                if (!ValidateReadableSlotFile(path) || !ValidateRecoverableSlotPath(path))
                {
                    return false;
                }

                // These settings point the ES3 calls at the candidate file while being built from
                // the slot's settings.
                var candidateSettings = new ES3Settings(path, SlotSettings);
                // The keys are tried in order: level save, game progress, legacy Endless level
                // save, new Endless level save, then the Endless companion. The first key that
                // loads a non-null value makes the path recoverable.
                if (ES3.KeyExists(LevelSaveKey, candidateSettings)
                    && ES3Compat.Load<LevelSaveData>(LevelSaveKey, default(LevelSaveData), candidateSettings) != null)
                {
                    return true;
                }

                if (ES3.KeyExists(GameProgressSaveKey, candidateSettings)
                    && ES3Compat.Load<ProgressSaveData>(GameProgressSaveKey, default(ProgressSaveData), candidateSettings) != null)
                {
                    return true;
                }

                if (ES3.KeyExists(LevelSaveKeyEndless, candidateSettings)
                    && ES3Compat.Load<LevelSaveData>(LevelSaveKeyEndless, default(LevelSaveData), candidateSettings) != null)
                {
                    return true;
                }

                if (ES3.KeyExists(LevelSaveKeyEndlessNew, candidateSettings)
                    && ES3Compat.Load<LevelSaveData>(LevelSaveKeyEndlessNew, default(LevelSaveData), candidateSettings) != null)
                {
                    return true;
                }

                return ES3.KeyExists(EndlessSaveKey, candidateSettings)
                    && ES3Compat.Load<EndlessSaveData>(EndlessSaveKey, default(EndlessSaveData), candidateSettings) != null;
            }
            catch
            {
                // Any exception while loading counts as not recoverable, so a corrupt candidate
                // makes callers fail instead of throwing.
                return false;
            }
        }

        private static bool TryRetireCurrentEmptySlotTransactionEvidence(out string error)
        {
            error = null;
            try
            {
                // A missing live file passes both checks, so an absent slot can still be released
                // as empty.
                if (ES3.FileExists(SlotSettings) && HasCoreProgress(SlotSettings))
                {
                    error = "The readable slot contains core progress.";
                    return false;
                }

                if (ES3.FileExists(SlotSettings) && HasPlayerSlotData(SlotSettings))
                {
                    error = "The readable slot contains player data.";
                    return false;
                }

                // Both backups must also be free of progress and player data. Otherwise, releasing
                // the slot would discard data that backup recovery could still restore.
                foreach (var backupPath in new[] { SlotBackupPath, SlotBackupPreviousPath })
                {
                    var backupSettings = new ES3Settings(backupPath, SlotSettings);
                    if (ES3.FileExists(backupSettings) && HasCoreProgress(backupSettings))
                    {
                        error = "A slot backup contains recoverable core progress.";
                        return false;
                    }

                    if (ES3.FileExists(backupSettings) && HasPlayerSlotData(backupSettings))
                    {
                        error = "A slot backup contains player data.";
                        return false;
                    }
                }

                // The hash is passed to the archiver as the observed live state for the evidence
                // it retires.
                var observedChecksum = TransactionStorage.ComputeSha256(SlotSettings.FullPath);
                var archiver = new SlotRepairService(TransactionStorage);
                if (!archiver.TryRetireAmbiguousTransactionEvidence(
                        CurrentSlotIndex,
                        SlotSettings.FullPath,
                        "EmptySlotRecovery",
                        observedChecksum,
                        out error))
                {
                    return false;
                }

                // Protection is checked again after archiving. If its reason is no longer
                // ambiguous recovery, something else changed the guard, and clearing it could wipe
                // out a newer block.
                if (!SlotWriteGuard.TryGetProtection(
                        CurrentSlotIndex,
                        out var protection)
                    || protection.Reason != SlotWriteBlockReason.ReadOnlyRecoveryAmbiguous)
                {
                    error = "The slot protection changed during empty-slot recovery.";
                    return false;
                }

                // Clearing the guard is the only change this strategy makes to protection. The
                // slot bytes themselves are not rewritten.
                SlotWriteGuard.Clear(CurrentSlotIndex);
                return true;
            }
            catch (Exception exception)
            {
                error = "Empty-slot transaction recovery failed: " + exception.Message;
                return false;
            }
        }

        private static bool HasPlayerSlotData(ES3Settings settings)
        {
            // Any key besides the schema version and the transaction marker counts as player data.
            // A file holding only those two keys gives false, and a third key of any name gives
            // true.
            return (ES3.GetKeys(settings) ?? Array.Empty<string>()).Any(key =>
                !StringComparer.Ordinal.Equals(
                    key,
                    "SaveSchemaVersion")
                && !StringComparer.Ordinal.Equals(
                    key,
                    "__SLOT_TXN__"));
        }

        /// <summary>
        /// 当前槽位是否可以进入存档提交。
        /// </summary>
        internal static bool EnsureCurrentSlotSchemaWritable()
        {
            // This applies the schema gate to the current slot, and it may place a write
            // protection as a side effect.
            return EnsureSlotSchemaWritable(CurrentSlotIndex, SlotSettings);
        }

        private static bool CanAttemptCurrentSlotRecovery(
            SaveSchemaDisposition disposition)
        {
            // Recovery is refused only for slots written by a newer schema. Invalid and legacy
            // dispositions may still be recovered.
            return disposition != SaveSchemaDisposition.FutureReadOnly;
        }

        private static bool EnsureSlotSchemaWritable(int slotIndex, ES3Settings settings)
        {
            // Reading the disposition can itself protect the slot as ambiguous when the schema
            // read throws.
            var disposition = GetSlotSchemaDisposition(slotIndex, settings);
            if (disposition == SaveSchemaDisposition.FutureReadOnly)
            {
                SlotWriteGuard.Protect(
                    slotIndex,
                    SlotWriteBlockReason.ReadOnlyUnknownSchema,
                    "The slot was created by a newer save schema.");
                Debug.LogError(
                    $"[Save] Slot {slotIndex} uses an unsupported SaveSchemaVersion and is read-only.");
                return false;
            }

            if (disposition == SaveSchemaDisposition.Invalid)
            {
                // Ambiguous protection is added only while writes are still allowed, so an
                // existing protection and its reason are left as they are.
                if (SlotWriteGuard.IsWriteAllowed(slotIndex))
                {
                    SlotWriteGuard.Protect(
                        slotIndex,
                        SlotWriteBlockReason.ReadOnlyRecoveryAmbiguous,
                        "The slot SaveSchemaVersion is invalid or unreadable.");
                }

                Debug.LogError(
                    $"[Save] Slot {slotIndex} has an invalid SaveSchemaVersion and is read-only.");
                return false;
            }

            // Legacy, Supported and any other disposition not handled above are treated as
            // writable.
            return true;
        }

        internal static SaveSchemaDisposition GetCurrentSlotSchemaDisposition()
        {
            return GetSlotSchemaDisposition(CurrentSlotIndex, SlotSettings);
        }

        private static SaveSchemaDisposition GetSlotSchemaDisposition(
            int slotIndex, ES3Settings settings)
        {
            try
            {
                // A missing file or a missing version key is classified as Legacy, so a brand-new
                // slot passes the writable check.
                if (!ES3.FileExists(settings) || !ES3.KeyExists("SaveSchemaVersion", settings))
                {
                    return SaveSchemaDisposition.Legacy;
                }

                // A key present with an unreadable value loads as 0 by default and is then
                // classified by the schema contract.
                var version =
                    ES3Compat.Load<int>("SaveSchemaVersion", 0, settings);
                return SaveSchemaContracts.ClassifySlotSchema(version);
            }
            catch (Exception exception)
            {
                // A read that throws protects the slot as ambiguous, so no later commit can
                // overwrite a file whose schema could not be confirmed.
                SlotWriteGuard.Protect(
                    slotIndex,
                    SlotWriteBlockReason.ReadOnlyRecoveryAmbiguous,
                    "Slot schema could not be read: " + exception.Message);
                return SaveSchemaDisposition.Invalid;
            }
        }

        private static void PrepareTransactionalEndlessCommitInput()
        {
            // All three conditions must hold: the transactional Endless writer is active, the new
            // Endless system is selected and the current run is Endless. Otherwise no companion is
            // staged.
            if (!IsTransactionalEndlessWriterActive
                || !POBUtilities.EndlessSystemSwitch.UseNewSystem
                || POBSceneManager.CurrentRunMode != GameRunMode.Endless)
            {
                return;
            }

            // The player core may be null when no player instance exists. It is passed on as it
            // is, together with the scene's total room count.
            var player = PersistentSingleton<Player>.Instance?.Core;
            var companion = EndlessUtilities.PrepareCurrentCompanionForSlotTransaction(
                player, POBSceneManager.TotalRoomCount);
            // A null companion stages nothing, so the flush goes ahead without one.
            if (companion != null)
            {
                AddPermKey(EndlessSaveKey, companion);
            }
        }

        private static FlushResult FlushTransactional()
        {
            // A busy return happens before the try block, so the finally block does not reset the
            // flag that another flush still owns.
            if (InterlockedCompareExchangeFlushing())
            {
                return FlushResult.Busy;
            }

            SlotSnapshot snapshot = null;
            try
            {
                // Cached values and tombstones are captured under the sync lock, so the commit
                // below works on a stable copy.
                snapshot = CapturePendingSlotSnapshot();
                // An empty snapshot counts as completed without touching the disk, so callers see
                // success when nothing is dirty.
                if (snapshot.Entries.Count == 0)
                {
                    return FlushResult.Completed;
                }

                // Future schemas get unknown-schema protection here. Invalid ones are only
                // deferred, because reading the disposition already protects the slot when the
                // read throws.
                var schemaDisposition = GetCurrentSlotSchemaDisposition();
                if (schemaDisposition == SaveSchemaDisposition.FutureReadOnly)
                {
                    SlotWriteGuard.Protect(
                        CurrentSlotIndex,
                        SlotWriteBlockReason.ReadOnlyUnknownSchema,
                        "The slot was created by a newer save schema.");
                    return FlushResult.Deferred;
                }

                if (schemaDisposition == SaveSchemaDisposition.Invalid)
                {
                    return FlushResult.Deferred;
                }

                // The v3 run commit is attached before the transaction. If attaching fails, the
                // flush is deferred and the snapshot's header is restored.
                if (!TryAttachV3RunCommit(snapshot, out var attachmentError))
                {
                    Debug.LogError(
                        $"[Save][Transaction] Run commit preparation failed: {attachmentError}");
                    RestoreSnapshotHeader(snapshot);
                    return FlushResult.Deferred;
                }

                var writer = new Es3SlotTransactionWriter(SlotSettings, snapshot);
                var transaction = new SlotTransactionCoordinator(TransactionStorage);
                // The run id, sequence and hash come from the attached run commit. Without one
                // they are null or zero.
                var result = transaction.Execute(new SlotTransactionRequest
                {
                    SlotIndex = CurrentSlotIndex,
                    LivePath = SlotSettings.FullPath,
                    RunId = snapshot.RunCommit?.RunId,
                    RunCommitSequence = snapshot.RunCommit?.CommitSequence ?? 0,
                    RunCommitHash = snapshot.RunCommit?.RunCommitHash,
                    ReadLiveTransactionSequence = writer.ReadTransactionSequence,
                    WriteCandidate = writer.WriteCandidate,
                    ValidateSlot = writer.Validate
                });
                if (!result.Success)
                {
                    RestoreSnapshotHeader(snapshot);
                    Debug.LogWarning(
                        $"[Save][Transaction] Slot {CurrentSlotIndex} commit {result.Status}: {result.Error}");
                    // A busy coordinator maps to a busy flush, and every other failure status is
                    // reported as deferred.
                    return result.Status == SlotTransactionStatus.Busy
                        ? FlushResult.Busy
                        : FlushResult.Deferred;
                }

                // The captured snapshot is completed only after a successful commit. The run
                // commit manifest is then handed to the scene manager if that singleton exists.
                CompleteCapturedSnapshot(snapshot);
                if (snapshot.RunCommit != null)
                {
                    PersistentSingleton<POBSceneManager>.Instance?.AdoptRunCommitManifest(snapshot.RunCommit);
                }

                return FlushResult.Completed;
            }
            catch (Exception exception)
            {
                RestoreSnapshotHeader(snapshot);
                Debug.LogError(
                    $"[Save][Transaction] Candidate commit failed: {exception.Message}");
                return FlushResult.Deferred;
            }
            finally
            {
                // The flag is always cleared here, including after exceptions, so the next flush
                // can claim it.
                System.Threading.Interlocked.Exchange(ref _flushing, 0);
            }
        }

        private static bool InterlockedCompareExchangeFlushing()
        {
            // The flag moves from 0 to 1 atomically, and this returns true when another flush
            // already held it.
            return System.Threading.Interlocked.CompareExchange(ref _flushing, 1, 0) != 0;
        }

        private static bool ShouldUseTransactionalFlush()
        {
            if (!IsTransactionalSlotWriterActive)
            {
                return false;
            }

            // With the Endless writer enabled, every flush goes through the transactional path.
            if (TransactionalEndlessWriterEnabled)
            {
                return true;
            }

            lock (_syncLock)
            {
                // Otherwise the transactional path is declined in one case only: a dirty
                // new-Endless level save whose cached value is an Endless LevelSaveData.
                return !_dirty.Contains(LevelSaveKeyEndlessNew)
                    || !_cache.TryGetValue(LevelSaveKeyEndlessNew, out var value)
                    || !(value is LevelSaveData levelSave)
                    || levelSave.generationDescriptor?.RunMode != GameRunMode.Endless;
            }
        }

        private static SlotTransactionResult ExecuteResourceMergeTransaction(
            int slotIndex,
            ES3Settings settings,
            IReadOnlyDictionary<ResourceType, int> positiveDelta,
            out Dictionary<ResourceType, int> mergedResources)
        {
            mergedResources = null;
            try
            {
                // The schema is read straight from the given settings rather than through the
                // current slot, so the merge can target any slot index.
                var schemaDisposition = !ES3.KeyExists("SaveSchemaVersion", settings)
                    ? SaveSchemaDisposition.Legacy
                    : SaveSchemaContracts.ClassifySlotSchema(
                        ES3Compat.Load<int>("SaveSchemaVersion", 0, settings));
                // Only Legacy and Supported schemas may merge. A future schema gets unknown-schema
                // protection, and any other disposition gets ambiguous protection.
                if (schemaDisposition != SaveSchemaDisposition.Legacy
                    && schemaDisposition != SaveSchemaDisposition.Supported)
                {
                    SlotWriteGuard.Protect(
                        slotIndex,
                        schemaDisposition == SaveSchemaDisposition.FutureReadOnly
                            ? SlotWriteBlockReason.ReadOnlyUnknownSchema
                            : SlotWriteBlockReason.ReadOnlyRecoveryAmbiguous,
                        $"Idle reward merge rejected slot schema disposition {schemaDisposition}.");
                    return new SlotTransactionResult
                    {
                        Status = SlotTransactionStatus.ReadOnly,
                        Error = $"Slot schema disposition is {schemaDisposition}."
                    };
                }
            }
            catch (Exception exception)
            {
                SlotWriteGuard.Protect(
                    slotIndex,
                    SlotWriteBlockReason.ReadOnlyRecoveryAmbiguous,
                    "Idle reward merge could not read the slot schema: " + exception.Message);
                return new SlotTransactionResult
                {
                    Status = SlotTransactionStatus.ReadOnly,
                    Error = exception.Message
                };
            }

            // The merge writer is created inside the candidate callback. The validator fails while
            // it is still null, so a candidate that was never written cannot pass.
            Es3SlotTransactionWriter writer = null;
            var liveReader = new Es3SlotTransactionWriter(settings, new SlotSnapshot());
            Dictionary<ResourceType, int> candidateResources = null;
            var transaction = new SlotTransactionCoordinator(TransactionStorage);
            var result = transaction.Execute(new SlotTransactionRequest
            {
                SlotIndex = slotIndex,
                LivePath = settings.FullPath,
                ReadLiveTransactionSequence = liveReader.ReadTransactionSequence,
                WriteCandidate = (candidatePath, marker) =>
                {
                    // Resources are read from the candidate file the coordinator provides, not
                    // from the live cache, so the merge adds to whatever that file holds.
                    var candidateSettings = new ES3Settings(candidatePath, settings);
                    var resources = ES3Compat.Load<Dictionary<ResourceType, int>>(
                        ResourcesKey,
                        new Dictionary<ResourceType, int>(),
                        candidateSettings) ?? new Dictionary<ResourceType, int>();
                    foreach (var rewardEntry in positiveDelta)
                    {
                        // A resource type not yet present starts from 0.
                        resources.TryGetValue(rewardEntry.Key, out var current);
                        // The sum is taken as a long, so adding never overflows int, and the
                        // result is clamped to 0 through 999999999. For example, 999999000 plus
                        // 5000 gives 1000004000, which is stored as 999999999.
                        var sum = (long)current + rewardEntry.Value;
                        resources[rewardEntry.Key] =
                            (int)Math.Min(999999999, Math.Max(0, sum));
                    }

                    // A copy of the merged table is captured, so callers receive exactly the
                    // values that were written.
                    candidateResources = new Dictionary<ResourceType, int>(resources);
                    var mergedSnapshot = new SlotSnapshot
                    {
                        SlotIndex = slotIndex,
                        Entries = new List<SlotSnapshotEntry>
                        {
                            new SlotSnapshotEntry
                            {
                                LogicalKey = ResourcesKey,
                                StoreKey = ResourcesKey,
                                Scope = SaveScope.Permanent,
                                Value = candidateResources
                            }
                        }
                    };
                    writer = new Es3SlotTransactionWriter(settings, mergedSnapshot);
                    writer.WriteCandidate(candidatePath, marker);
                },
                ValidateSlot = path => writer != null && writer.Validate(path)
            });
            // Merged resources are published only when the commit succeeds. On failure the out
            // value stays null.
            if (result.Success)
            {
                mergedResources = candidateResources;
            }

            return result;
        }

        private static bool TryClearEndlessShadowTransactional(
            HashSet<string> keysToKeep,
            bool skipUsageKeys)
        {
            // Shadow cleanup uses the same schema gate as a flush, and a future schema is
            // protected with a cleanup-specific reason.
            var schemaDisposition = GetCurrentSlotSchemaDisposition();
            if (schemaDisposition == SaveSchemaDisposition.FutureReadOnly)
            {
                SlotWriteGuard.Protect(
                    CurrentSlotIndex,
                    SlotWriteBlockReason.ReadOnlyUnknownSchema,
                    "Endless shadow cleanup rejected a newer slot schema.");
                return false;
            }

            if (schemaDisposition == SaveSchemaDisposition.Invalid)
            {
                return false;
            }

            // A missing slot file has no shadow keys to remove, so cleanup counts as done.
            if (!ES3.FileExists(SlotSettings))
            {
                return true;
            }

            HashSet<string> effectiveKeysToKeep = keysToKeep;
            List<string> activeUsageStoreKeys = null;
            // Active usage keys are kept automatically only when the caller gave no keep set and
            // asked to skip usage keys. In that case the manifest key is kept alongside them.
            if (effectiveKeysToKeep == null && skipUsageKeys)
            {
                activeUsageStoreKeys = GetActiveEndlessShadowStoreKeys()
                    .Where(IsEndlessShadowUsageStoreKey)
                    .Distinct()
                    .ToList();
                if (activeUsageStoreKeys.Count > 0)
                {
                    effectiveKeysToKeep = new HashSet<string>(activeUsageStoreKeys)
                    {
                        ENDLESS_SHADOW_MANIFEST_KEY
                    };
                }
            }

            var snapshotEntries = new List<SlotSnapshotEntry>();
            // The manifest is rewritten to list only the active usage keys. Because the manifest
            // key is in the keep set, the loop below will not delete it.
            if (activeUsageStoreKeys?.Count > 0)
            {
                snapshotEntries.Add(new SlotSnapshotEntry
                {
                    StoreKey = ENDLESS_SHADOW_MANIFEST_KEY,
                    Value = activeUsageStoreKeys
                });
            }

                // Kept keys and keys outside the shadow namespace are skipped. What remains is
                // either the manifest key or a parsed shadow key.
                foreach (var storeKey in ES3.GetKeys(SlotSettings))
                {
                    if (effectiveKeysToKeep != null && effectiveKeysToKeep.Contains(storeKey))
                    {
                        continue;
                    }

                    if (!IsEndlessShadowStoreKey(storeKey))
                    {
                        continue;
                    }

                    // The manifest key is always deleted when it reaches this point, which happens
                    // only when it is not in the keep set.
                    var shouldDelete = storeKey == ENDLESS_SHADOW_MANIFEST_KEY;
                    // A parsed key is deleted unless it is a permanent usage key while usage keys
                    // are skipped. A shadow key that cannot be parsed is left in place.
                    if (!shouldDelete
                        && TryParseEndlessShadowStoreKey(storeKey, out var scope, out var logicalKey))
                    {
                        shouldDelete = scope != SaveScope.Permanent
                            || !skipUsageKeys
                            || !IsUsageKey(logicalKey);
                    }

                    if (!shouldDelete)
                    {
                        continue;
                    }

                    snapshotEntries.Add(new SlotSnapshotEntry
                    {
                        StoreKey = storeKey,
                        Delete = true
                    });
                }

            // When there is nothing to rewrite or delete, no transaction runs and cleanup counts
            // as successful.
            if (snapshotEntries.Count == 0)
            {
                return true;
            }

            var snapshot = new SlotSnapshot
            {
                SlotIndex = CurrentSlotIndex,
                Entries = snapshotEntries
            };
            var writer = new Es3SlotTransactionWriter(SlotSettings, snapshot);
            var transaction = new SlotTransactionCoordinator(TransactionStorage);
            // All deletes and the manifest rewrite go through one transaction, so they either all
            // land or none do.
            var result = transaction.Execute(new SlotTransactionRequest
            {
                SlotIndex = CurrentSlotIndex,
                LivePath = SlotSettings.FullPath,
                ReadLiveTransactionSequence = writer.ReadTransactionSequence,
                WriteCandidate = writer.WriteCandidate,
                ValidateSlot = writer.Validate
            });
            if (!result.Success)
            {
                Debug.LogWarning(
                    $"[Save][Endless] Shadow cleanup {result.Status}: {result.Error}");
            }

            return result.Success;
        }

        private static SlotSnapshot CapturePendingSlotSnapshot()
        {
            var entries = new List<SlotSnapshotEntry>();
            lock (_syncLock)
            {
                // Keys are sorted ordinally, so the snapshot order is stable from one flush to the
                // next for the same dirty set.
                foreach (var logicalKey in _dirty.OrderBy(value => value, StringComparer.Ordinal))
                {
                    // A dirty key with no cached value, or with a null one, is skipped rather than
                    // written as an empty entry.
                    if (!_cache.TryGetValue(logicalKey, out var value) || value == null)
                    {
                        continue;
                    }

                    // A key with no recorded scope defaults to permanent when its value is
                    // written.
                    var scope = _scopeOf.GetValueOrDefault(logicalKey, SaveScope.Permanent);
                    entries.Add(new SlotSnapshotEntry
                    {
                        LogicalKey = logicalKey,
                        StoreKey = ToStoreKey(logicalKey, scope),
                        Scope = scope,
                        Value = value
                    });
                }

                foreach (var logicalKey in _deleted.OrderBy(value => value, StringComparer.Ordinal))
                {
                    // A value replacement may be queued for the same logical key after an
                    // explicit deletion. The replacement is the final intent and must not be
                    // overwritten by the older tombstone.
                    if (_dirty.Contains(logicalKey))
                    {
                        continue;
                    }

                    // A scoped tombstone deletes only the store key for that scope.
                    if (_scopeOf.TryGetValue(logicalKey, out var scope))
                    {
                        entries.Add(new SlotSnapshotEntry
                        {
                            LogicalKey = logicalKey,
                            StoreKey = ToStoreKey(logicalKey, scope),
                            Scope = scope,
                            Delete = true
                        });
                        continue;
                    }

                    // Legacy callers may not provide scope. Preserve the old tolerant behavior,
                    // but only as an explicit transaction delete for both compatibility stores.
                    entries.Add(new SlotSnapshotEntry
                    {
                        LogicalKey = logicalKey,
                        StoreKey = ToStoreKey(logicalKey, SaveScope.Session),
                        Scope = SaveScope.Session,
                        Delete = true
                    });
                    entries.Add(new SlotSnapshotEntry
                    {
                        LogicalKey = logicalKey,
                        StoreKey = ToStoreKey(logicalKey, SaveScope.Permanent),
                        Scope = SaveScope.Permanent,
                        Delete = true
                    });
                }
            }

            // The builder receives the combined value and delete entries in order: values first,
            // then tombstones.
            return SlotSnapshotBuilder.Capture(CurrentSlotIndex, entries);
        }

    }
}
