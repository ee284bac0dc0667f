/*
 * Standard (Basic and Weekly) level saves are kept as numbered run checkpoints in a run commit
 * store and recovered from them on load. Recovery can restore the save from a committed replica,
 * durably revoke a run whose recovery is ambiguous, and copy session projections into the shared
 * in-memory save cache. That cache is made of _cache, _scopeOf, _dirty, _deleted and _persisted,
 * all guarded by _syncLock. Whenever cache edits are staged, they are snapshotted first and
 * restored if TryFlushDirtyOnly fails. The same code also imports legacy save files into slot 1,
 * self-heals a finished legacy import, and exposes the slot health and repair entry points.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ES3Internal;
using DALROVO.AbilitySystem;
using DALROVO.Utilities.BlueprintV2;
using UnityEngine;


namespace DALROVO
{
    public static partial class SaveUtilities
    {
        /// <summary>
        /// Succeeds only when slot 1 matches a finished legacy first import in every respect: it is
        /// a file slot with neither schema nor transaction-marker keys, its journal records one
        /// cleaned transaction with no run binding, that journal is its only transaction file, and
        /// its level save is unbound with readable hub progress. Only then is the leftover evidence
        /// retired and the slot's write guard cleared.
        /// </summary>
        private static bool TryRecoverCompletedLegacyImport(out string summary, out string error)
        {
            summary = null;
            // Fallback message; each failing check below replaces it with a tagged diagnostic, and
            // the retire call sets it through its own out parameter.
            error = "No verifiable completed legacy first import was found.";
            try
            {
                string slot = SlotSettings.FullPath;
                // A slot that already carries SaveSchemaVersion or the __SLOT_TXN__ key has moved
                // past the legacy layout, so it is never treated as a legacy import here.
                if (CurrentSlotIndex != 1 || SlotSettings.location != ES3.Location.File ||
                    !TransactionStorage.Capabilities.TransactionWriterEnabled ||
                    !ValidateReadableSlotFile(slot) || ES3.KeyExists("SaveSchemaVersion", SlotSettings) ||
                    ES3.KeyExists("__SLOT_TXN__", SlotSettings))
                {
                    // Every condition is checked again only to build the message, so this failure
                    // path reads the slot file a second time.
                    error = $"[legacy-layout] slot={CurrentSlotIndex}, location={SlotSettings.location}, " +
                            $"writer={TransactionStorage.Capabilities.TransactionWriterEnabled}, " +
                            $"readable={ValidateReadableSlotFile(slot)}, " +
                            $"schemaPresent={ES3.KeyExists("SaveSchemaVersion", SlotSettings)}, " +
                            $"markerPresent={ES3.KeyExists("__SLOT_TXN__", SlotSettings)}.";
                    return false;
                }
                var journalStore = new SlotTransactionJournalStore(slot, TransactionStorage);
                var journal = journalStore.Read();
                // The journal must say slot 1, state Cleaned, last step "Cleaned", sequence 1 and
                // target schema 3. Both hashes must equal the "<missing>" marker, and it must have
                // no run id, run sequence or run hash.
                if (journal == null || journal.SlotIndex != 1 ||
                    journal.State != SlotTransactionState.Cleaned ||
                    journal.LastDurableStep != "Cleaned" || journal.SlotTransactionSequence != 1L ||
                    journal.TargetSaveSchemaVersion != 3 ||
                    journal.BaseLiveSha256 != "<missing>" || journal.RollbackSha256 != "<missing>" ||
                    !string.IsNullOrEmpty(journal.RunId) || journal.RunCommitSequence != 0L ||
                    !string.IsNullOrEmpty(journal.RunCommitHash))
                {
                    error = journal == null
                        ? "[legacy-journal] No journal exists."
                        : $"[legacy-journal] slot={journal.SlotIndex}, state={journal.State}, " +
                          $"step={journal.LastDurableStep}, sequence={journal.SlotTransactionSequence}, " +
                          $"schema={journal.TargetSaveSchemaVersion}, " +
                          $"baseMissing={journal.BaseLiveSha256 == "<missing>"}, " +
                          $"rollbackMissing={journal.RollbackSha256 == "<missing>"}, " +
                          $"runBound={!string.IsNullOrEmpty(journal.RunId) || journal.RunCommitSequence != 0L || !string.IsNullOrEmpty(journal.RunCommitHash)}.";
                    return false;
                }
                var artifacts = TransactionStorage.EnumerateTransactionArtifacts(slot);
                // Full paths are compared case-insensitively, so a journal reached through a
                // different relative path or different casing still counts as the single allowed
                // artifact.
                if (artifacts.Count != 1 ||
                    !StringComparer.OrdinalIgnoreCase.Equals(System.IO.Path.GetFullPath(artifacts[0]), System.IO.Path.GetFullPath(journalStore.JournalPath)))
                {
                    error = $"[legacy-artifacts] Expected only the completed journal; found {artifacts.Count} transaction files.";
                    return false;
                }

                // A null default makes an absent key fail the check below rather than yield an
                // empty save.
                var levelSave = ES3Compat.Load<LevelSaveData>(LevelSaveKey, null, SlotSettings);
                // A level save with a generation descriptor, a commit header or an active
                // migration phase already belongs to the run-commit system, so it is not handled
                // as legacy content.
                if (levelSave == null || levelSave.generationDescriptor != null || levelSave.runCommitHeader != null ||
                    (levelSave.migrationState != null && levelSave.migrationState.Phase != RunMigrationPhase.None) ||
                    !HasReadableHubRecoveryProgress(SlotSettings))
                {
                    error = $"[legacy-content] levelPresent={levelSave != null}, " +
                            $"generationPresent={levelSave?.generationDescriptor != null}, " +
                            $"runHeaderPresent={levelSave?.runCommitHeader != null}, " +
                            $"migration={levelSave?.migrationState?.Phase}, " +
                            $"progressReadable={HasReadableHubRecoveryProgress(SlotSettings)}.";
                    return false;
                }
                // The live file's hash is taken just before retirement and passed along with the
                // "LegacyImportRecovery" tag, tying the archived evidence to this exact file
                // content.
                string sourceHash = TransactionStorage.ComputeSha256(slot);
                if (!new SlotRepairService(TransactionStorage).TryRetireAmbiguousTransactionEvidence(
                    1, slot, "LegacyImportRecovery", sourceHash, out error))
                {
                    return false;
                }
                // The guard for slot 1 is cleared only after retirement succeeded, so any earlier
                // failure leaves the slot's write protection as it was.
                SlotWriteGuard.Clear(1);
                summary = "self-healed completed legacy import metadata; current progress was preserved and original evidence archived.";
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including I/O errors from the reads above, is turned into a false
                // result with its message.
                error = $"Legacy import recovery failed: {ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// Builds a sanitized candidate beside the slot file and validates it, then backs up the
        /// current slot, overwrites it and reads it back. On any failure the slot is rolled back
        /// and the exception is rethrown. The candidate is deleted in every case.
        /// </summary>
        private static void PublishLegacySourceWithRollback(
            string slot1Path, ES3Settings legacySettings, FileSlotStorageAdapter storage)
        {
            // The GUID in "N" format adds 32 hex digits without hyphens, so repeated or
            // overlapping attempts never share a candidate file.
            string candidatePath = slot1Path + ".legacy-migration." + Guid.NewGuid().ToString("N") + ".candidate";
            string evidencePath = null;
            bool slotWriteStarted = false;
            try
            {
                CopySanitizedLegacySource(candidatePath);
                if (!ValidateMigratedLegacyCopy(candidatePath, legacySettings))
                {
                    throw new System.IO.InvalidDataException(
                        "Legacy migration candidate validation failed.");
                }
                // A backup is made only when a slot file already exists. Overwrite is off, and the
                // unique path builder avoids replacing an earlier backup.
                if (System.IO.File.Exists(slot1Path))
                {
                    evidencePath = BuildUniqueMigrationEvidencePath(slot1Path + ".pre_legacy_migration.bak");
                    System.IO.File.Copy(slot1Path, evidencePath, overwrite: false);
                }
                // The flag is set before the copy, so a copy that throws midway is still treated
                // as a started write during rollback.
                slotWriteStarted = true;
                System.IO.File.Copy(candidatePath, slot1Path, overwrite: true);
                // Validation runs again on the published file itself, not only on the candidate,
                // to catch a copy that changed the content.
                if (!ValidateMigratedLegacyCopy(slot1Path, legacySettings))
                {
                    throw new System.IO.InvalidDataException("Published legacy migration failed readback.");
                }
            }
            catch
            {
                // A saved backup is preferred for rollback. With no backup, the slot did not exist
                // before, so a partly published file is moved aside under a unique name to leave
                // the slot absent again. A failure before the write touches nothing.
                if (!string.IsNullOrEmpty(evidencePath) && System.IO.File.Exists(evidencePath))
                    System.IO.File.Copy(evidencePath, slot1Path, overwrite: true);
                else if (slotWriteStarted && System.IO.File.Exists(slot1Path))
                {
                    string failedPath = BuildUniqueMigrationEvidencePath(slot1Path + ".failed_legacy_migration.bak");
                    System.IO.File.Move(slot1Path, failedPath);
                }
                // The original exception is rethrown after rollback so callers still see the real
                // cause.
                throw;
            }
            finally
            {
                // The candidate is deleted through the storage adapter on both success and
                // failure.
                if (System.IO.File.Exists(candidatePath)) storage.DeleteFile(candidatePath);
            }
        }

        /// <summary>
        /// Copies the legacy save to the destination and strips each disposable session key at the
        /// top level. The file is rewritten only when stripping changed its text.
        /// </summary>
        private static void CopySanitizedLegacySource(string destinationPath)
        {
            System.IO.File.Copy(LegacySaveFilePath, destinationPath, overwrite: true);
            string content = System.IO.File.ReadAllText(destinationPath);
            string sanitized = content;
            foreach (string key in LegacyDisposableSessionKeys)
                sanitized = RemoveTopLevelEs3Key(sanitized, key);
            // An ordinal comparison means a file with none of those keys keeps its copied bytes
            // and is not written a second time.
            if (!StringComparer.Ordinal.Equals(content, sanitized))
                System.IO.File.WriteAllText(destinationPath, sanitized);
        }

        /// <summary>
        /// A copy is accepted only if the file exists, still holds migratable progress, and
        /// contains none of the disposable session key names. Any exception counts as failure.
        /// </summary>
        private static bool ValidateMigratedLegacyCopy(string path, ES3Settings templateSettings)
        {
            try
            {
                // The settings copy the template but point at this path, so the checks read the
                // candidate or published file rather than the live slot settings.
                var candidateSettings = new ES3Settings(path, templateSettings);
                if (!ES3.FileExists(candidateSettings) || !HasMigratableLegacyProgress(candidateSettings))
                    return false;
                string content = System.IO.File.ReadAllText(path);
                foreach (string key in LegacyDisposableSessionKeys)
                {
                    // This is a plain text search for the quoted key name anywhere in the file. A
                    // match at any depth, not only at the top level, fails validation.
                    if (content.Contains("\"" + key + "\"", StringComparison.Ordinal))
                        return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the preferred path if no file is there. Otherwise it appends a 17-digit UTC
        /// timestamp down to milliseconds and a 32-digit GUID, for example
        /// "x.bak.&lt;timestamp&gt;.&lt;guid&gt;".
        /// </summary>
        private static string BuildUniqueMigrationEvidencePath(string preferredPath)
        {
            if (!System.IO.File.Exists(preferredPath)) return preferredPath;
            return preferredPath + "." + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "." +
                   Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Reads a key from the save file as a read-only operation.
        /// </summary>
        public static T LoadPermKeyReadOnly<T>(string key, T def = default)
        {
            try
            {
                // Reads through ES3Compat with the current slot settings and returns the caller's
                // default for a missing key.
                return ES3Compat.Load<T>(key, def, SlotSettings);
            }
            catch (Exception ex)
            {
                // Failures are logged as warnings and the default is returned, so callers cannot
                // tell a failed read from an absent key.
                UnityEngine.Debug.LogWarning($"[Save] Read-only load failed for key '{key}': {ex.Message}");
                return def;
            }
        }

        /// <summary>
        /// Commits a Basic or Weekly save as the next checkpoint of its run. It publishes an
        /// active-run pointer naming only the run, commits a manifest with one required LevelSave
        /// replica, finalizes the pointer with the sequence and hash, then stamps the commit header
        /// on the save and caches it.
        /// </summary>
        internal static bool TryCommitStandardLevelSave(
            LevelSaveData save,
            string levelSaveKey,
            out RunCommitManifest manifest,
            out string error)
        {
            manifest = null;
            error = null;
            RunGenerationDescriptor descriptor = save?.generationDescriptor;
            // A save without a descriptor identity, or from any other run mode, is refused before
            // anything is written.
            if (descriptor?.Identity == null ||
                (descriptor.RunMode != GameRunMode.Basic && descriptor.RunMode != GameRunMode.WeeklyChallenge))
            {
                error = "A BP2 Basic or Weekly LevelSave is required.";
                return false;
            }
            var store = new Es3RunCommitStore(levelSaveKey);
            // A null manifest list is treated as empty.
            IReadOnlyList<RunCommitManifest> verifiedManifests = store.ReadManifests(descriptor.RunId) ?? Array.Empty<RunCommitManifest>();
            // The next sequence is the largest verified sequence plus one: verified 1, 2 and 4
            // give 5, and no manifests give 1, since DefaultIfEmpty stops Max from throwing.
            long sequence = verifiedManifests.Select(value => value.CommitSequence).DefaultIfEmpty(0L).Max() + 1L;
            byte[] payload;
            try
            {
                // Serializing comes before any write, so a serialization failure leaves the store
                // untouched.
                payload = BuildStandardLevelSaveReplicaPayload(save);
            }
            catch (Exception exception)
            {
                error = $"LevelSave replica serialization failed: {exception.Message}";
                return false;
            }
            try
            {
                // The pointer is published with only the RunId before the commit. If the commit or
                // finalization then fails, recovery can still find this run through the pointer.
                store.WriteActiveRunPointer(
                    levelSaveKey,
                    new RunCommitHead { RunId = descriptor.RunId });
            }
            catch (Exception exception)
            {
                error =
                    $"Active run pointer publication failed: {exception.Message}";
                return false;
            }

            // With RunId "r", sequence 3 and saveTotalRoomCount 7, the checkpoint id is
            // "room:r:3:7" and the replica key is the prefix followed by "r:3:level".
            var request = new RunCommitRequest
            {
                Descriptor = descriptor,
                SelectedWeeklyRules = save.selectedWeeklyRules,
                BlueprintHash = save.blueprintHash,
                HybridHash = save.hybridHash,
                CheckpointId = $"room:{descriptor.RunId}:{sequence}:{save.saveTotalRoomCount}",
                CommitSequence = sequence,
                Replicas = new[]
                {
                    new RunCommitReplica
                    {
                        Kind = RunReplicaKind.LevelSave,
                        StorageKey = $"{StandardLevelSaveReplicaPrefix}{descriptor.RunId}:{sequence}:level",
                        Payload = payload,
                        Required = true
                    }
                }
            };
            // On failure the coordinator's error is returned and the pointer is left naming the
            // run without a sequence or hash.
            RunCommitResult committed = RunCheckpointCommitCoordinator.Commit(store, request);
            if (!committed.Success)
            {
                error = committed.Error;
                return false;
            }

            // The manifest is handed out even when the finalization below fails, because the
            // commit itself has already succeeded.
            manifest = committed.Manifest;
            try
            {
                store.WriteActiveRunPointer(
                    levelSaveKey,
                    new RunCommitHead
                    {
                        RunId = manifest.RunId,
                        CommitSequence = manifest.CommitSequence,
                        RunCommitHash = manifest.RunCommitHash
                    });
            }
            catch (Exception exception)
            {
                error =
                    $"Active run pointer finalization failed: {exception.Message}";
                return false;
            }
            // The header is stamped and the save cached only after the pointer is final, so the
            // cached save never claims a commit the pointer lacks.
            ApplyLevelSaveCommitHeader(save, manifest);
            AddPermKey(levelSaveKey, save);
            return true;
        }

        internal static bool TryRecoverStandardLevelSave(
            LevelSaveData activeSave,
            string levelSaveKey,
            out LevelSaveData recovered,
            out string error)
        {
            // Uses a store built from the level save key.
            return TryRecoverStandardLevelSave(activeSave, levelSaveKey,
                new Es3RunCommitStore(levelSaveKey), out recovered, out error);
        }

        /// <summary>
        /// Tries the pointer's run first and then the active save's run. A candidate with a
        /// restorable LevelSave replica is restored from it. Without one, the active run is
        /// accepted only if the active save already matches the manifest. Each failure returns
        /// false with recovered reset to the active save.
        /// </summary>
        internal static bool TryRecoverStandardLevelSave(
            LevelSaveData activeSave,
            string levelSaveKey,
            Es3RunCommitStore store,
            out LevelSaveData recovered,
            out string error)
        {
            // The active save is the default result, so every failure path and the no-candidate
            // path hand it back unchanged.
            recovered = activeSave;
            error = null;
            string activeRunId = activeSave?.generationDescriptor?.RunId;
            string pointerRunId;
            // An exception while reading the pointer ends recovery at once, even if the active
            // save has its own run id.
            try { pointerRunId = store.ReadActiveRunPointer(levelSaveKey)?.RunId; }
            catch (Exception exception)
            {
                error = $"Active run pointer read failed: {exception.Message}";
                return false;
            }
            // Empty ids are dropped and duplicates merged in order: pointer "B" and active "A"
            // give B then A, and the same id on both gives one attempt.
            string[] candidateRunIds = new[] { pointerRunId, activeRunId }
                .Where(value => !string.IsNullOrEmpty(value))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            // With neither a pointer nor an active run id there is nothing to recover, which
            // counts as success.
            if (candidateRunIds.Length == 0) return true;

            foreach (string candidateRunId in candidateRunIds)
            {
                RunRecoveryResult recovery = RunCheckpointCommitCoordinator.Recover(
                    store,
                    candidateRunId);
                RunCommitManifest manifest = recovery.Manifest;
                if (manifest == null)
                {
                    // A missing manifest is fatal only for the active save's own run. A
                    // pointer-only run without a manifest is skipped.
                    if (StringComparer.Ordinal.Equals(candidateRunId, activeRunId))
                    {
                        error = recovery.Error ?? "No valid Complete LevelSave commit is available.";
                        return false;
                    }
                    continue;
                }
                // The property pattern binds the first non-null replica that passes the standard
                // prefix check.
                if (!(manifest.Replicas?.FirstOrDefault(IsRestorableStandardLevelSaveReplica) is
                    { } replica))
                {
                    if (StringComparer.Ordinal.Equals(candidateRunId, activeRunId))
                    {
                        // With no replica to restore from, the active save must match the
                        // manifest's sequence, hash and identity to be kept.
                        if (!ActiveLevelSaveMatchesManifest(activeSave, manifest))
                        {
                            error = "Active LevelSave does not match its Complete commit.";
                            return false;
                        }
                        // Set by the downgrade when it already published the session projections
                        // in its flush, so they are not rehydrated a second time.
                        bool sessionRepairIsPendingInTransaction = false;
                        if (recovery.RequiresIntegrityDowngrade &&
                            !TryPersistStandardIntegrityDowngrade(
                                activeSave, levelSaveKey, recovery, store,
                                out sessionRepairIsPendingInTransaction, out error))
                        {
                            return false;
                        }
                        // Session projections are rehydrated only for v3 or later manifests and
                        // only when the store uses the current slot write coordinator.
                        if (!sessionRepairIsPendingInTransaction &&
                            manifest.SchemaVersion >= SaveSchemaContracts.RunManifestSchemaVersionV3 &&
                            store.UsesCurrentSlotWriteCoordinator &&
                            !TryRehydrateRunSession(manifest, store, out error))
                        {
                            return false;
                        }
                        recovered = activeSave;
                        return true;
                    }
                    continue;
                }

                // Restoring from the replica also stamps a commit header built from the manifest.
                byte[] payload = store.ReadReplica(replica.StorageKey);
                try
                {
                    recovered = RestoreStandardLevelSaveReplicaPayload(payload, manifest);
                }
                catch (Exception exception)
                {
                    error = $"Committed LevelSave replica could not be restored: {exception.Message}";
                    recovered = activeSave;
                    return false;
                }
                // The restored bytes must describe the same run, hashes and weekly rules as the
                // manifest that points to them.
                if (!LevelSaveIdentityMatchesManifest(recovered, manifest))
                {
                    error = "Committed LevelSave replica identity does not match its manifest.";
                    recovered = activeSave;
                    return false;
                }
                bool repairIsPendingInTransaction = false;
                // The downgrade and rehydrate steps follow the same order as the active-save path,
                // but act on the restored save.
                if (recovery.RequiresIntegrityDowngrade &&
                    !TryPersistStandardIntegrityDowngrade(
                        recovered, levelSaveKey, recovery, store,
                        out repairIsPendingInTransaction, out error))
                {
                    recovered = activeSave;
                    return false;
                }
                if (!repairIsPendingInTransaction &&
                    manifest.SchemaVersion >= SaveSchemaContracts.RunManifestSchemaVersionV3 &&
                    store.UsesCurrentSlotWriteCoordinator &&
                    !TryRehydrateRunSession(manifest, store, out error))
                {
                    recovered = activeSave;
                    return false;
                }
                return true;
            }
            // Reached only when every candidate was a skipped pointer-only run.
            return true;
        }

        /// <summary>
        /// Builds the rehydrate plan, snapshots every cache entry it touches, applies it and
        /// flushes only dirty entries. If the flush fails, the snapshot is restored so the cache
        /// matches what is on disk.
        /// </summary>
        internal static bool TryRehydrateRunSession(
            RunCommitManifest manifest,
            Es3RunCommitStore store,
            out string error)
        {
            if (!TryBuildRunSessionRehydratePlan(manifest, store, out RunProjectionRehydratePlan plan, out error))
            {
                return false;
            }
            List<RunProjectionCacheState> before = CaptureRunProjectionCacheState(plan);
            ApplyRunSessionRehydratePlan(plan);
            if (TryFlushDirtyOnly()) return true;
            RestoreRunProjectionCacheState(before);
            error = "Session compatibility projections could not be published.";
            return false;
        }

        /// <summary>
        /// Requires the manifest's required Session replica, whose run id and sequence must match
        /// the manifest. The plan is built from the keys now in the slot file (none when the file
        /// is absent) and the owned dynamic projection keys.
        /// </summary>
        private static bool TryBuildRunSessionRehydratePlan(
            RunCommitManifest manifest,
            Es3RunCommitStore store,
            out RunProjectionRehydratePlan plan,
            out string error)
        {
            plan = null; error = null;
            RunReplicaDigest replica = manifest.Replicas?
                .SingleOrDefault(replica => replica.Kind == RunReplicaKind.Session && replica.Required);
            if (replica == null)
            {
                error = "The v3 commit has no required Session replica.";
                return false;
            }
            try
            {
                // Deserializing and reading the replica sit inside the try, so a corrupt or
                // missing replica becomes an error message instead of an exception.
                var session = RunSessionSnapshotSerializer.Deserialize(store.ReadReplica(replica.StorageKey));
                if (!StringComparer.Ordinal.Equals(session.RunId, manifest.RunId) ||
                    session.CommitSequence != manifest.CommitSequence)
                {
                    error = "Session replica identity does not match its manifest.";
                    return false;
                }
                string[] existingStoreKeys = ES3.FileExists(SlotSettings)
                    ? ES3.GetKeys(SlotSettings)
                    : Array.Empty<string>();
                plan = RunProjectionRehydrator.BuildPlan(
                    existingStoreKeys, session, ReadOwnedDynamicProjectionKeys());
            }
            catch (Exception exception)
            {
                error = $"Session replica could not be rehydrated: {exception.Message}";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Under the lock, each removed store key is turned into its logical key, dropped from the
        /// cache and dirty set, and marked deleted and persisted with its scope kept. Plan values
        /// are then cached as dirty and not deleted.
        /// </summary>
        private static void ApplyRunSessionRehydratePlan(RunProjectionRehydratePlan plan)
        {
            lock (_syncLock)
            {
                // Removals run before values, so a key present in both ends up holding its new
                // value, dirty and not deleted, while staying in the persisted set.
                foreach (string storeKey in plan.StoreKeysToRemove)
                {
                    string replaceKey = SaveKeyRegistry.ToLogicalProjectionKey(storeKey);
                    _cache.Remove(replaceKey);
                    _dirty.Remove(replaceKey);
                    _scopeOf[replaceKey] = SaveKeyRegistry.ProjectionScope(storeKey);
                    _deleted.Add(replaceKey);
                    _persisted.Add(replaceKey);
                }
                foreach (RunProjectionValue value in plan.Values)
                {
                    _cache[value.LogicalKey] = value.Value;
                    _scopeOf[value.LogicalKey] = value.Scope;
                    _dirty.Add(value.LogicalKey);
                    _deleted.Remove(value.LogicalKey);
                }
                // The ownership list is copied into a new list and stored as a permanent dirty
                // entry, so the next flush writes it along with the values.
                _cache["__RUN_PROJECTION_OWNERSHIP_V1"] = new List<string>(plan.OwnedDynamicLogicalKeys);
                _scopeOf["__RUN_PROJECTION_OWNERSHIP_V1"] = SaveScope.Permanent;
                _dirty.Add("__RUN_PROJECTION_OWNERSHIP_V1");
                _deleted.Remove("__RUN_PROJECTION_OWNERSHIP_V1");
            }
        }

        /// <summary>
        /// Snapshots the cache state of every key a plan may change. These are the logical keys of
        /// removals and of values, the optional extra key, and the ownership key when a plan
        /// exists. With a null plan only the extra key is captured.
        /// </summary>
        private static List<RunProjectionCacheState> CaptureRunProjectionCacheState(
            RunProjectionRehydratePlan plan,
            string additionalLogicalKey = null)
        {
            // The key sequence is lazy and is only evaluated inside the lock below, when ToList
            // runs.
            IEnumerable<string> keys = (plan?.StoreKeysToRemove ?? new List<string>()).Select(SaveKeyRegistry.ToLogicalProjectionKey)
                .Concat((plan?.Values ?? new List<RunProjectionValue>()).Select(value => value.LogicalKey));
            if (!string.IsNullOrEmpty(additionalLogicalKey)) keys = keys.Append(additionalLogicalKey);
            if (plan != null) keys = keys.Append("__RUN_PROJECTION_OWNERSHIP_V1");
            lock (_syncLock)
            {
                // Empty keys are skipped and duplicates merged ordinally. Each state records
                // whether a value and a scope were present, plus membership in the dirty, deleted
                // and persisted sets.
                return keys.Where(key => !string.IsNullOrEmpty(key)).Distinct(StringComparer.Ordinal)
                    .Select(key => new RunProjectionCacheState
                {
                    LogicalKey = key,
                    HasValue = _cache.TryGetValue(key, out object value),
                    Value = value,
                    HasScope = _scopeOf.TryGetValue(key, out SaveScope scope),
                    Scope = scope,
                    Dirty = _dirty.Contains(key),
                    Deleted = _deleted.Contains(key),
                    Persisted = _persisted.Contains(key)
                }).ToList();
            }
        }

        /// <summary>
        /// Writes each recorded state back exactly. A key that had no value or scope before the
        /// snapshot is removed again, and a null state list restores nothing.
        /// </summary>
        private static void RestoreRunProjectionCacheState(
            IEnumerable<RunProjectionCacheState> states)
        {
            lock (_syncLock)
            {
                foreach (RunProjectionCacheState state in states ?? Enumerable.Empty<RunProjectionCacheState>())
                {
                    if (state.HasValue) _cache[state.LogicalKey] = state.Value;
                    else _cache.Remove(state.LogicalKey);
                    if (state.HasScope) _scopeOf[state.LogicalKey] = state.Scope;
                    else _scopeOf.Remove(state.LogicalKey);
                    SetMembership(_dirty, state.LogicalKey, state.Dirty);
                    SetMembership(_deleted, state.LogicalKey, state.Deleted);
                    SetMembership(_persisted, state.LogicalKey, state.Persisted);
                }
            }
        }

        private static void SetMembership(HashSet<string> set, string key, bool contains)
        {
            if (contains) set.Add(key);
            else set.Remove(key);
        }

        /// <summary>
        /// Only LevelSave replicas whose storage key starts with the standard prefix, compared
        /// ordinally, can be restored by this recovery.
        /// </summary>
        private static bool IsRestorableStandardLevelSaveReplica(
            RunReplicaDigest replica)
        {
            return replica != null &&
                   replica.Kind == RunReplicaKind.LevelSave &&
                   replica.StorageKey?.StartsWith(
                       StandardLevelSaveReplicaPrefix,
                       StringComparison.Ordinal) == true;
        }

        private static bool ActiveLevelSaveMatchesManifest(
            LevelSaveData save,
            RunCommitManifest manifest)
        {
            // The active save must carry a header with the manifest's exact sequence and hash, on
            // top of matching identity.
            return save?.runCommitHeader != null &&
                   save.runCommitHeader.CommitSequence == manifest.CommitSequence &&
                   StringComparer.Ordinal.Equals(
                       save.runCommitHeader.RunCommitHash,
                       manifest.RunCommitHash) &&
                   LevelSaveIdentityMatchesManifest(save, manifest);
        }

        private static bool LevelSaveIdentityMatchesManifest(
            LevelSaveData save,
            RunCommitManifest manifest)
        {
            // Descriptors, blueprint hash and hybrid hash must match exactly. Weekly rule sets are
            // compared only when the save's own run mode is WeeklyChallenge.
            return save != null &&
                   manifest != null &&
                   CompetitiveRunContext.DescriptorsMatch(
                       save.generationDescriptor, manifest.Descriptor) &&
                   StringComparer.Ordinal.Equals(
                       save.blueprintHash,
                       manifest.BlueprintHash) &&
                   StringComparer.Ordinal.Equals(
                       save.hybridHash,
                       manifest.HybridHash) &&
                   (save.saveRunMode != GameRunMode.WeeklyChallenge ||
                    SelectedWeeklyRuleSet.ContentEquals(save.selectedWeeklyRules, manifest.SelectedWeeklyRules));
        }

        /// <summary>
        /// First revokes the run durably in the integrity ledger, then applies the coordinator's
        /// downgrade. With the transactional writer active, the save and any session plan are
        /// published in one flush, rolled back in the cache on failure. Without it, a fresh
        /// standard commit is written.
        /// </summary>
        private static bool TryPersistStandardIntegrityDowngrade(
            LevelSaveData save,
            string levelSaveKey,
            RunRecoveryResult recovery,
            Es3RunCommitStore store,
            out bool sessionPublishedByDowngrade,
            out string error)
        {
            sessionPublishedByDowngrade = false;
            error = null;
            RunGenerationDescriptor descriptor = save.generationDescriptor;
            // Revocation comes first, so a run is never downgraded without its durable revocation
            // record.
            if (!TryEnsureRunRevokedDurably(save, RunIntegrityRevocationReason.AmbiguousRecovery, "standard-recovery", out error)) return false;
            RunProjectionRehydratePlan sessionPlan = null;
            if (IsTransactionalSlotWriterActive)
            {
                // When the manifest is null, the comparison is false and no session plan is built.
                // The plan is built before any mutation, so a failure here changes nothing.
                if (recovery.Manifest?.SchemaVersion >= SaveSchemaContracts.RunManifestSchemaVersionV3 &&
                    store.UsesCurrentSlotWriteCoordinator &&
                    !TryBuildRunSessionRehydratePlan(
                        recovery.Manifest,
                        store,
                        out sessionPlan,
                        out error))
                {
                    return false;
                }
            }
            RunCheckpointCommitCoordinator.ApplyIntegrityDowngrade(
                recovery,
                descriptor);
            if (IsTransactionalSlotWriterActive)
            {
                // The level save key is included in the snapshot because AddPermKey below changes
                // that entry too.
                List<RunProjectionCacheState> beforeMutation =
                    CaptureRunProjectionCacheState(sessionPlan, levelSaveKey);
                if (sessionPlan != null) ApplyRunSessionRehydratePlan(sessionPlan);
                AddPermKey(levelSaveKey, save);
                if (TryFlushDirtyOnly())
                {
                    // Reports true only when a session plan actually went out in this flush, so
                    // the caller skips its own rehydrate.
                    sessionPublishedByDowngrade = sessionPlan != null;
                    return true;
                }
                RestoreRunProjectionCacheState(beforeMutation);
                error = "The non-competitive standard recovery transaction was deferred.";
                return false;
            }
            // Outside transactional mode, the downgraded save is stored as a new checkpoint at the
            // next sequence and the resulting manifest is discarded.
            return TryCommitStandardLevelSave(
                save,
                levelSaveKey,
                out _,
                out error);
        }

        /// <summary>
        /// Serializes the save with its commit header cleared and puts the header back in finally,
        /// even when serialization throws. Replica bytes therefore never carry a header, and
        /// restore rebuilds one from the manifest.
        /// </summary>
        internal static byte[] BuildStandardLevelSaveReplicaPayload(LevelSaveData save)
        {
            if (save == null) throw new ArgumentNullException(nameof(save));
            RunCommitHeader originalHeader = save.runCommitHeader;
            try
            {
                save.runCommitHeader = null;
                return ES3.Serialize(save, settings: null);
            }
            finally { save.runCommitHeader = originalHeader; }
        }

        internal static LevelSaveData RestoreStandardLevelSaveReplicaPayload(
            byte[] payload,
            RunCommitManifest manifest)
        {
            if (payload == null || manifest == null) throw new ArgumentNullException();
            // Both arguments are required. The deserialized save always gets a header built from
            // the manifest, replacing any it held.
            var save = ES3.Deserialize<LevelSaveData>(payload);
            ApplyLevelSaveCommitHeader(save, manifest);
            return save;
        }

        internal static void ApplyLevelSaveCommitHeader(
            LevelSaveData save,
            RunCommitManifest manifest)
        {
            // A new header object is created, so the save never shares a header instance with
            // another save.
            save.runCommitHeader = new RunCommitHeader
            {
                RunId = manifest.RunId,
                CheckpointId = manifest.CheckpointId,
                CommitSequence = manifest.CommitSequence,
                RunCommitHash = manifest.RunCommitHash,
                State = manifest.State
            };
        }

        /// <summary>
        /// Activates true-slot file transactions. Endless storage remains on its
        /// separate legacy path. This switch must be enabled before any save reads
        /// or writes occur.
        /// </summary>
        public static bool TransactionalSlotWriterEnabled { get; set; }

        /// <summary>
        /// Independent deployment gate for Endless Arena's empty-schema migration.
        /// </summary>
        public static bool TransactionalEndlessWriterEnabled { get; set; }

        /// <summary>
        /// Active only when the flag is set, the storage reports writer capability, and the slot is
        /// file-backed. If any one is missing, the non-transactional paths are used.
        /// </summary>
        public static bool IsTransactionalSlotWriterActive =>
            TransactionalSlotWriterEnabled &&
            TransactionStorage.Capabilities.TransactionWriterEnabled &&
            SlotSettings.location == ES3.Location.File;

        /// <summary>
        /// The endless writer also requires the slot writer to be active, so its flag alone does
        /// nothing.
        /// </summary>
        public static bool IsTransactionalEndlessWriterActive =>
            IsTransactionalSlotWriterActive && TransactionalEndlessWriterEnabled;

        internal static bool IsCurrentSlotWriteProtected =>
            !SlotWriteGuard.IsWriteAllowed(CurrentSlotIndex);

        /// <summary>
        /// Only the integrity-failure and ambiguous-recovery read-only reasons count as protection
        /// that standard repair addresses.
        /// </summary>
        internal static bool IsCurrentSlotStandardRepairProtection =>
            SlotWriteGuard.TryGetProtection(CurrentSlotIndex, out SlotWriteProtection protection) &&
            protection.Reason is SlotWriteBlockReason.ReadOnlyIntegrityFailure
                or SlotWriteBlockReason.ReadOnlyRecoveryAmbiguous;

        public static SaveHealthReport AnalyzeCurrentSlotHealth(
            string preferredLevelSaveKey = null)
        {
            // Analyzes the current slot's live path and settings, passing through the optional
            // preferred level save key.
            var analyzer = new SlotSaveHealthAnalyzer(TransactionStorage);
            return analyzer.Analyze(
                CurrentSlotIndex,
                SlotSettings.FullPath,
                SlotSettings,
                preferredLevelSaveKey);
        }


        public static SaveHealthReport AnalyzeSlotHealth(int slotIndex, string livePath)
        {
            // Only slots 1 to 3 are accepted. The settings copy the current slot settings but
            // point at the given live path, and no preferred key is passed.
            if (slotIndex < 1 || slotIndex > 3) throw new ArgumentOutOfRangeException(nameof(slotIndex));
            if (string.IsNullOrEmpty(livePath)) throw new ArgumentException("Live slot path is required.", nameof(livePath));
            var settings = new ES3Settings(livePath, SlotSettings);
            var analyzer = new SlotSaveHealthAnalyzer(TransactionStorage);
            return analyzer.Analyze(slotIndex, livePath, settings, null);
        }

        public static SlotRepairPreview DryRunCurrentStandardSlotRepair()
        {
            // Previews repair of the current slot's standard level save key without applying it.
            var repair = new SlotRepairService(TransactionStorage);
            return repair.DryRunStandard(CurrentSlotIndex, SlotSettings.FullPath,
                SlotSettings, LevelSaveKey);
        }

        public static SlotRepairResult ApplyCurrentStandardSlotRepair()
        {
            var repair = new SlotRepairService(TransactionStorage);
            var result = repair.ApplyStandard(CurrentSlotIndex, SlotSettings.FullPath,
                SlotSettings, LevelSaveKey);
            // On success, the repaired save is cached as a permanent entry that is neither dirty
            // nor deleted but persisted, so the next flush does not write it again.
            if (result.Success)
            {
                lock (_syncLock)
                {
                    _cache[LevelSaveKey] = result.RepairedLevelSave;
                    _scopeOf[LevelSaveKey] = SaveScope.Permanent;
                    _dirty.Remove(LevelSaveKey);
                    _deleted.Remove(LevelSaveKey);
                    _persisted.Add(LevelSaveKey);
                }
            }
            return result;
        }

        /// <summary>
        /// Makes sure the run is durably revoked in the ledger. An unreadable ledger fails, and an
        /// already revoked run succeeds without a second append. Otherwise one revocation entry is
        /// appended, keyed by a command id built from the operation, slot, run, sequence and hash.
        /// </summary>
        private static bool TryEnsureRunRevokedDurably(
            LevelSaveData levelSave,
            RunIntegrityRevocationReason reason,
            string sourceOperation,
            out string error)
        {
            error = null;
            string runId = levelSave?.generationDescriptor?.RunId;
            if (string.IsNullOrEmpty(runId))
            {
                error = "Run revocation requires a RunId.";
                return false;
            }
            RunIntegrityLedgerQueryResult query =
                RunIntegrityRevocationStore.Query(CurrentSlotIndex, runId);
            if (!query.IsReadable)
            {
                error = query.Error ?? "Run revocation ledger is unreadable.";
                return false;
            }
            if (query.IsRevoked) return true;
            RunCommitHeader header = levelSave.runCommitHeader;
            // A save without a header is revoked at sequence 0 with no hash.
            long commitSequence = header?.CommitSequence ?? 0L;
            string commitHash = header?.RunCommitHash;
            // For source "standard-recovery", slot 2, run "r" and no header, the command id is
            // "standard-recovery:2:r:0:none". A null source becomes "run-revocation".
            string commandId = string.Join(
                ":",
                sourceOperation ?? "run-revocation",
                CurrentSlotIndex,
                runId,
                commitSequence,
                string.IsNullOrEmpty(commitHash) ? "none" : commitHash);
            return RunIntegrityRevocationStore.TryAppend(
                CurrentSlotIndex,
                runId,
                reason,
                commandId,
                commitSequence,
                commitHash,
                out _,
                out error);
        }

    }
}
