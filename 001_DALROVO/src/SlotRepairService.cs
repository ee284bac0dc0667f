/*
 * Builds a noncompetitive salvage generation for a save slot whose readable LevelSave belongs to a
 * Basic or Weekly run. DryRunStandard reads the live file, records its SHA-256 and picks the next
 * commit sequence. ApplyStandard reruns that preview, copies and downgrades the LevelSave,
 * packages level and session replicas into a schema-3 run commit, and hands the resulting snapshot
 * to a slot transaction. The preview's digest is rechecked before the commit, so a live file that
 * changes meanwhile aborts the repair. A slot protected as recovery-ambiguous first has its live
 * file and transaction artifacts copied into a SaveRecovery folder by
 * TryRetireAmbiguousTransactionEvidence, which then deletes the artifacts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DALROVO.Utilities.BlueprintV2;

namespace DALROVO
{
    public sealed class SlotRepairService
    {
        /// <summary>
        /// Storage adapter used for digests, existence checks, artifact enumeration, persistence
        /// and deletion, and handed on to the slot transaction coordinator.
        /// </summary>
        private readonly FileSlotStorageAdapter _storage;

        public SlotRepairService(FileSlotStorageAdapter storage)
        {
            _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        }

        /// <summary>
        /// Reports whether standard salvage is possible without writing anything. Every failure,
        /// thrown or detected, ends as CanRepair false with a Reason, and TargetEligibility stays
        /// IntegrityFailure whatever the outcome.
        /// </summary>
        public SlotRepairPreview DryRunStandard(int slotIndex, string livePath, ES3Settings templateSettings, string levelSaveKey)
        {
            var preview = new SlotRepairPreview
            {
                SlotIndex = slotIndex,
                SourceLiveSha256 = _storage.ComputeSha256(livePath),
                TargetEligibility = CompetitiveEligibility.IntegrityFailure
            };

            try
            {
                var settings = new ES3Settings(livePath, templateSettings);
                // Both the slot file and the LevelSave key must exist; either one missing gives
                // the same reason.
                if (!ES3.FileExists(settings) || !ES3.KeyExists(levelSaveKey, settings))
                {
                    preview.Reason = "LevelSave is missing.";
                    return preview;
                }

                var level = ES3Compat.Load<LevelSaveData>(levelSaveKey, null!, settings);
                var descriptor = level?.generationDescriptor;
                // Requires a descriptor with an Identity and a RunMode of Basic or
                // WeeklyChallenge; a null level, null descriptor or other mode is rejected here.
                if (descriptor?.Identity == null || descriptor.RunMode is not (GameRunMode.Basic or GameRunMode.WeeklyChallenge))
                {
                    preview.Reason = "Only readable BP2 Basic/Weekly saves can use standard salvage.";
                    return preview;
                }

                preview.RunId = descriptor.RunId;
                // A missing commit header counts as sequence 0 with a null hash.
                preview.SourceCommitSequence = level!.runCommitHeader?.CommitSequence ?? 0L;
                preview.SourceCommitHash = level.runCommitHeader?.RunCommitHash;

                var store = new SaveUtilities.Es3RunCommitStore(settings);
                var existing = store.ReadManifests(descriptor.RunId) ?? Array.Empty<RunCommitManifest>();
                // Highest sequence among stored manifests for this run. Null manifests count as 0
                // and an empty list gives 0.
                long max = existing.Select(static manifest => manifest?.CommitSequence ?? 0L).DefaultIfEmpty(0L).Max();
                // The target must exceed both the stored manifests and the LevelSave header.
                // Example: manifests 3 and 5 with header 4 give max 5, so the target is 6; no
                // manifests and no header give 1.
                preview.TargetCommitSequence = Math.Max(max, preview.SourceCommitSequence) + 1L;
                preview.CanRepair = true;
                preview.Reason =
                    "A new v3 noncompetitive salvage generation can be built from the readable LevelSave and registered run projections.";
                return preview;
            }
            catch (Exception ex)
            {
                // The exception message becomes the Reason and CanRepair stays false.
                preview.Reason = ex.Message;
                return preview;
            }
        }

        /// <summary>
        /// Runs the repair for real. Only an unprotected slot, or one protected as
        /// ReadOnlyIntegrityFailure or ReadOnlyRecoveryAmbiguous, may proceed; any other protection
        /// reason is refused before anything is read.
        /// </summary>
        public SlotRepairResult ApplyStandard(int slotIndex, string livePath, ES3Settings templateSettings, string levelSaveKey)
        {
            if (SlotWriteGuard.TryGetProtection(slotIndex, out var existingProtection)
                && existingProtection.Reason is not SlotWriteBlockReason.ReadOnlyIntegrityFailure
                    and not SlotWriteBlockReason.ReadOnlyRecoveryAmbiguous)
            {
                return new SlotRepairResult
                {
                    Preview = new SlotRepairPreview
                    {
                        SlotIndex = slotIndex,
                        SourceLiveSha256 = _storage.ComputeSha256(livePath),
                        Reason = "The protected slot cannot use standard salvage."
                    },
                    Error = "The protected slot cannot use standard salvage."
                };
            }

            // The preview is recomputed here, so its target sequence and baseline digest are fresh
            // for this call.
            var preview = DryRunStandard(slotIndex, livePath, templateSettings, levelSaveKey);
            var result = new SlotRepairResult { Preview = preview };
            if (!preview.CanRepair)
            {
                result.Error = preview.Reason;
                return result;
            }

            try
            {
                var settings = new ES3Settings(livePath, templateSettings);
                var loadedLevel = ES3Compat.Load<LevelSaveData>(levelSaveKey, null!, settings);
                // Round-tripping through ES3 serialization yields a separate object, so the
                // downgrade and header changes below apply to the copy that gets written.
                var repairedLevel = ES3.Deserialize<LevelSaveData>(ES3.Serialize(loadedLevel, null!), null!);
                // Only an Eligible descriptor is downgraded, and its revision is bumped so the
                // change is visible. A descriptor that is already noncompetitive is left as it
                // was.
                if (repairedLevel.generationDescriptor.Eligibility == CompetitiveEligibility.Eligible)
                {
                    repairedLevel.generationDescriptor.Eligibility = CompetitiveEligibility.IntegrityFailure;
                    repairedLevel.generationDescriptor.EligibilityRevision += 1;
                }

                // Projection values come from the live file in ordinal key order and are captured
                // as a session snapshot at the target sequence.
                var values = ReadRunProjectionValues(settings);
                byte[] session = RunSessionSnapshotSerializer.Serialize(
                    RunSessionSnapshotSerializer.Capture(preview.RunId, preview.TargetCommitSequence, values));
                byte[] level = SaveUtilities.BuildStandardLevelSaveReplicaPayload(repairedLevel);
                // Both replicas are required and keyed by run id and target sequence. Example: run
                // "abc" at sequence 6 gives "__RROOM__:abc:6:level" and
                // "__RSESSION__:abc:6:session".
                var replicas = new List<RunCommitReplica>
                {
                    new()
                    {
                        Kind = RunReplicaKind.LevelSave,
                        StorageKey = $"__RROOM__:{preview.RunId}:{preview.TargetCommitSequence}:level",
                        Payload = level,
                        Required = true
                    },
                    new()
                    {
                        Kind = RunReplicaKind.Session,
                        StorageKey = $"__RSESSION__:{preview.RunId}:{preview.TargetCommitSequence}:session",
                        Payload = session,
                        Required = true
                    }
                };

                // The commit is only built in memory here. The expected previous sequence is the
                // target minus one, for example 5 when the target is 6.
                var commit = RunCheckpointCommitCoordinator.BuildInMemory(new RunCommitRequest
                {
                    ManifestSchemaVersion = 3,
                    Descriptor = repairedLevel.generationDescriptor,
                    SelectedWeeklyRules = repairedLevel.selectedWeeklyRules,
                    BlueprintHash = repairedLevel.blueprintHash,
                    HybridHash = repairedLevel.hybridHash,
                    CheckpointId = $"repair:{preview.RunId}:{preview.TargetCommitSequence}",
                    CommitSequence = preview.TargetCommitSequence,
                    Replicas = replicas
                }, preview.TargetCommitSequence - 1L);
                if (!commit.Success)
                {
                    result.Error = commit.Error;
                    return result;
                }
                // The header is stamped after the manifest exists, so the LevelSave that is
                // written names the same sequence and hash as the manifest.
                SaveUtilities.ApplyLevelSaveCommitHeader(repairedLevel, commit.Manifest);

                // The snapshot sets both RunHead and ActiveRunPointer to the new commit and
                // carries the repaired LevelSave as a single permanent-scope entry under the same
                // key.
                var snapshot = new SlotSnapshot
                {
                    SlotIndex = slotIndex,
                    LevelSaveKey = levelSaveKey,
                    LevelSave = repairedLevel,
                    RunCommit = commit.Manifest,
                    RunReplicas = replicas,
                    RunHead = new RunCommitHead
                    {
                        RunId = commit.Manifest.RunId,
                        CommitSequence = commit.Manifest.CommitSequence,
                        RunCommitHash = commit.Manifest.RunCommitHash
                    },
                    ActiveRunPointer = new RunCommitHead
                    {
                        RunId = commit.Manifest.RunId,
                        CommitSequence = commit.Manifest.CommitSequence,
                        RunCommitHash = commit.Manifest.RunCommitHash
                    },
                    Entries = new List<SlotSnapshotEntry>
                    {
                        new()
                        {
                            LogicalKey = levelSaveKey,
                            StoreKey = levelSaveKey,
                            Scope = SaveUtilities.SaveScope.Permanent,
                            Value = repairedLevel
                        }
                    }
                };
                // The writer provides the sequence-read, candidate-write and validation callbacks
                // used by the transaction below.
                var writer = new Es3SlotTransactionWriter(templateSettings, snapshot);
                // First guard: if the live bytes differ from the preview's digest, the prepared
                // commit is stale and nothing is written.
                if (!string.Equals(
                        _storage.ComputeSha256(livePath),
                        preview.SourceLiveSha256,
                        StringComparison.Ordinal))
                {
                    result.Error = "The live slot changed during repair preparation.";
                    return result;
                }

                // Protection is read again because it may have changed since the check at the top
                // of this method.
                if (SlotWriteGuard.TryGetProtection(slotIndex, out var currentProtection))
                {
                    if (currentProtection.Reason is not SlotWriteBlockReason.ReadOnlyIntegrityFailure
                        and not SlotWriteBlockReason.ReadOnlyRecoveryAmbiguous)
                    {
                        result.Error = "The protected slot can no longer use standard salvage.";
                        return result;
                    }
                    // An ambiguous slot has its leftover transaction evidence quarantined before
                    // the new transaction, using the preview digest as the expected live state.
                    if (currentProtection.Reason == SlotWriteBlockReason.ReadOnlyRecoveryAmbiguous
                        && !TryRetireAmbiguousTransactionEvidence(
                            slotIndex,
                            livePath,
                            "ManualRepair",
                            preview.SourceLiveSha256,
                            out string evidenceError))
                    {
                        result.Error = evidenceError;
                        return result;
                    }
                }

                // Final guard just before commit. Quarantine copies the live file without altering
                // it, so its digest must still match, and the protection must still be one of the
                // two salvageable reasons.
                if (!string.Equals(
                        _storage.ComputeSha256(livePath),
                        preview.SourceLiveSha256,
                        StringComparison.Ordinal)
                    || (SlotWriteGuard.TryGetProtection(slotIndex, out currentProtection)
                        && currentProtection.Reason is not SlotWriteBlockReason.ReadOnlyIntegrityFailure
                            and not SlotWriteBlockReason.ReadOnlyRecoveryAmbiguous))
                {
                    result.Error = "The live slot or its protection changed before repair commit.";
                    return result;
                }

                // AllowProtectedSlotWrite is needed because the slot may still carry an integrity
                // or ambiguity protection at this point.
                var coordinator = new SlotTransactionCoordinator(_storage);
                var transaction = coordinator.Execute(new SlotTransactionRequest
                {
                    SlotIndex = slotIndex,
                    LivePath = livePath,
                    RunId = commit.Manifest.RunId,
                    RunCommitSequence = commit.Manifest.CommitSequence,
                    RunCommitHash = commit.Manifest.RunCommitHash,
                    AllowProtectedSlotWrite = true,
                    ReadLiveTransactionSequence = writer.ReadTransactionSequence,
                    WriteCandidate = writer.WriteCandidate,
                    ValidateSlot = writer.Validate,
                    AfterPrepared = journal =>
                    {
                        // Once the journal is prepared, the source commit is recorded as revoked
                        // under the journal's transaction id. A failed append is thrown as an
                        // IOException from the callback instead of being returned.
                        if (!RunIntegrityRevocationStore.TryAppend(
                                slotIndex,
                                preview.RunId,
                                RunIntegrityRevocationReason.ManualRepair,
                                journal.TransactionId,
                                preview.SourceCommitSequence,
                                preview.SourceCommitHash,
                                out _,
                                out string revocationError))
                        {
                            throw new System.IO.IOException(
                                "Integrity revocation ledger append failed: " + revocationError);
                        }
                    }
                });
                // Success and Error mirror the transaction. The repaired LevelSave and manifest
                // are attached only when it succeeded.
                result.Transaction = transaction;
                result.Success = transaction.Success;
                result.Error = transaction.Error;
                if (transaction.Success)
                {
                    result.RepairedLevelSave = repairedLevel;
                    result.Manifest = commit.Manifest;
                }
                return result;
            }
            catch (Exception ex)
            {
                // An exception in this block is reported through Error, leaving Success unset.
                result.Error = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Returns true when nothing needs quarantining or when every artifact was copied,
        /// persisted, verified and deleted. All other outcomes return false with error set, and
        /// none of them deletes or moves the live file.
        /// </summary>
        internal bool TryRetireAmbiguousTransactionEvidence(
            int slotIndex,
            string livePath,
            string evidenceKind,
            string expectedLiveSha256,
            out string error)
        {
            error = null;
            var artifacts = _storage.EnumerateTransactionArtifacts(livePath);
            try
            {
                // Nothing is copied if the live file already differs from the expected digest.
                if (!string.Equals(_storage.ComputeSha256(livePath), expectedLiveSha256, StringComparison.Ordinal))
                {
                    throw new System.IO.IOException(
                        "The live slot changed before transaction evidence quarantine.");
                }
                // With no artifacts there is nothing to retire, so the live file is not copied
                // either.
                if (artifacts.Count == 0)
                {
                    return true;
                }

                // The folder name combines slot, evidence kind, UTC timestamp and a GUID, for
                // example Slot_2_ManualRepair_<time>_<guid>. Each attempt therefore gets its own
                // folder, and the non-overwriting copies below cannot collide with an earlier run.
                string recoveryDirectory = System.IO.Path.Combine(
                    System.IO.Path.Combine(
                        System.IO.Path.GetDirectoryName(livePath) ?? string.Empty,
                        "SaveRecovery"),
                    $"Slot_{slotIndex}_{evidenceKind}_{DateTime.UtcNow:yyyyMMddTHHmmssfffZ}_{Guid.NewGuid():N}");
                System.IO.Directory.CreateDirectory(recoveryDirectory);

                // The live file comes first when present, followed by every artifact.
                var moved = new List<string>(artifacts.Count + 1);
                if (_storage.FileExists(livePath))
                {
                    moved.Add(livePath);
                }
                moved.AddRange(artifacts);
                foreach (string source in moved)
                {
                    // A source that vanished between enumeration and copying aborts before the
                    // evidence set is incomplete.
                    if (!_storage.FileExists(source))
                    {
                        throw new System.IO.FileNotFoundException(
                            "Repair evidence disappeared before quarantine.",
                            source);
                    }
                    string target = System.IO.Path.Combine(
                        recoveryDirectory,
                        System.IO.Path.GetFileName(source));
                    // Preserve the live and reserved temp/candidate/rollback bytes.
                    System.IO.File.Copy(source, target, overwrite: false);
                    // Each copy is persisted, then its digest is compared with the source, before
                    // any deletion happens.
                    var persisted = _storage.PersistFile(target);
                    if (!persisted.Success)
                    {
                        throw new System.IO.IOException(
                            "Repair evidence durability barrier failed: " + persisted.Error);
                    }
                    if (!string.Equals(
                            _storage.ComputeSha256(source),
                            _storage.ComputeSha256(target),
                            StringComparison.Ordinal))
                    {
                        throw new System.IO.IOException(
                            "Repair evidence digest verification failed.");
                    }
                }

                // Rechecked after copying, so the quarantined live copy matches the state the
                // caller expects.
                if (!string.Equals(
                        _storage.ComputeSha256(livePath),
                        expectedLiveSha256,
                        StringComparison.Ordinal))
                {
                    throw new System.IO.IOException(
                        "The live slot changed during transaction evidence quarantine.");
                }
                // Only artifacts are deleted; the live file was copied but stays in place.
                foreach (string artifact in artifacts)
                {
                    // Delete only by stable per-session artifact name. Never remove a
                    // wildcard set or a whole temp directory.
                    _storage.DeleteFile(artifact);
                }
                // Re-enumeration confirms the deletions took effect; leftovers count as failure.
                if (_storage.EnumerateTransactionArtifacts(livePath).Count > 0)
                {
                    throw new System.IO.IOException(
                        "Ambiguous transaction evidence could not be removed after quarantine.");
                }
                if (!string.Equals(
                        _storage.ComputeSha256(livePath),
                        expectedLiveSha256,
                        StringComparison.Ordinal))
                {
                    throw new System.IO.IOException(
                        "The live slot changed after transaction evidence quarantine.");
                }
                return true;
            }
            catch (Exception ex)
            {
                // Every failure inside the try, including the deliberate throws above, is turned
                // into false with this prefix.
                error = "Ambiguous transaction evidence quarantine failed: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Collects every run projection key in the slot, sorted ordinally so the order does not
        /// depend on the order ES3 returns keys. Null values are skipped, and each kept value is
        /// stored under its logical key with its registry scope.
        /// </summary>
        private static List<RunSessionValue> ReadRunProjectionValues(ES3Settings settings)
        {
            var values = new List<RunSessionValue>();
            foreach(string key in (ES3.GetKeys(settings) ?? Array.Empty<string>())
                .Where(SaveKeyRegistry.IsRunProjectionStoreKey)
                .OrderBy(static key => key, StringComparer.Ordinal))
            {
                object? value = ES3Compat.Load<object>(key, null!, settings);
                if (value != null)
                {
                    values.Add(new RunSessionValue(
                        SaveKeyRegistry.ToLogicalProjectionKey(key),
                        SaveKeyRegistry.ProjectionScope(key),
                        value));
                }
            }
            return values;
        }
    }
}
