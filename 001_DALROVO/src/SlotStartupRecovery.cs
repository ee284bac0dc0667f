/*
 * Decides at startup what to do with a save slot whose write transaction may have been cut short,
 * and carries out that decision. Recover reads the journal next to the live file and gathers
 * hashes and validity for the live, candidate and rollback files. It passes that evidence to
 * SlotTransactionRecoveryResolver, and the chosen action finishes, aborts, retries or rolls back
 * the transaction, advancing the journal state through the store. Each successful path clears
 * SlotWriteGuard for the slot. An unreadable journal, a slot mismatch, an unhandled decision or a
 * thrown action goes through Protect, which leaves the slot read-only instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DALROVO
{
    /// <summary>Resolves interrupted slot transactions at startup.</summary>
    public sealed class SlotStartupRecovery
    {
        /// <summary>
        /// Most existence, hashing, persistence and deletion checks go through this adapter, but
        /// the archive step also copies files and creates directories directly through System.IO.
        /// </summary>
        private readonly ISlotStorageAdapter _storage;

        public SlotStartupRecovery(ISlotStorageAdapter storage)
        {
            _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        }

        /// <summary>
        /// Failures while reading the journal or running the chosen action come back as read-only
        /// results rather than exceptions. Only the null check on validateSlot runs before any file
        /// work, and the optional marker reader may be null.
        /// </summary>
        public SlotStartupRecoveryResult Recover(
            int slotIndex,
            string livePath,
            Func<string, bool> validateSlot,
            Func<string, SlotTransactionMarker> readLiveTransactionMarker = null)
        {
            if (validateSlot == null)
                throw new ArgumentNullException(nameof(validateSlot));
            var store = new SlotTransactionJournalStore(livePath, _storage);

            SlotTransactionJournal journal;
            // Orphan cleanup and the journal read share one try, so a failure in either makes the
            // slot read-only with the exception message as the reason.
            try
            {
                store.CleanupOrphanedTemps();
                journal = store.Read();
            }
            catch (Exception ex)
            {
                return Protect(slotIndex,
                    "Unreadable transaction journal: " + ex.Message);
            }

            // A null journal passes this check, and the evidence then depends on any leftover
            // artifacts. A journal recorded for slot 2 while slot 0 is being recovered protects
            // slot 0.
            if (journal != null && journal.SlotIndex != slotIndex)
            {
                return Protect(slotIndex,
                    $"Transaction journal belongs to Slot {journal.SlotIndex}, not Slot {slotIndex}.");
            }

            var artifacts = _storage.EnumerateTransactionArtifacts(livePath);
            // Without a journal, the candidate and rollback paths stay null, and they are still
            // passed to the hashing and existence calls below.
            string candidatePath = journal == null
                ? null
                : SlotTransactionPaths.ResolveSibling(livePath, journal.CandidateFileName);
            string rollbackPath = journal == null
                ? null
                : SlotTransactionPaths.ResolveSibling(livePath, journal.RollbackFileName);
            // This is true only when there is no journal and at least one enumerated artifact
            // differs ordinally from the journal path.
            bool hasUnjournaledArtifacts = journal == null && artifacts.Any(path =>
                !StringComparer.Ordinal.Equals(path, store.JournalPath));
            bool liveExists = _storage.FileExists(livePath);

            // A missing live file counts as valid only if there is no journal or the journal's
            // base live hash is the literal "<missing>". The candidate and rollback files count as
            // valid only if they exist and pass validation.
            var evidence = new SlotRecoveryEvidence
            {
                Journal = journal,
                HasUnjournaledArtifacts = hasUnjournaledArtifacts,
                LiveSha256 = _storage.ComputeSha256(livePath),
                CandidateSha256 = _storage.ComputeSha256(candidatePath),
                RollbackSha256 = _storage.ComputeSha256(rollbackPath),
                LiveTransactionMarker = SafeReadMarker(livePath, readLiveTransactionMarker),
                LiveValid = liveExists
                    ? SafeValidate(livePath, validateSlot)
                    : journal == null || StringComparer.Ordinal.Equals(
                        journal.BaseLiveSha256, "<missing>"),
                CandidateValid = _storage.FileExists(candidatePath) &&
                    SafeValidate(candidatePath, validateSlot),
                RollbackValid = _storage.FileExists(rollbackPath) &&
                    SafeValidate(rollbackPath, validateSlot)
            };
            var decision = SlotTransactionRecoveryResolver.Resolve(evidence);

            try
            {
                switch (decision.Action)
                {
                    case SlotRecoveryAction.AcceptLive:
                        SlotWriteGuard.Clear(slotIndex);
                        return Success(decision);

                    // The live file is kept, and the journal is marked Aborted and rewritten. No
                    // files are deleted here.
                    case SlotRecoveryAction.AbortCandidateKeepLive:
                        journal.State = SlotTransactionState.Aborted;
                        journal.LastDurableStep = "StartupAborted";
                        store.Write(journal);
                        SlotWriteGuard.Clear(slotIndex);
                        return Success(decision);

                    // This relies on the enum order of states. A state below Committed is written
                    // as Committed and then advanced to Cleaned, so the journal passes through
                    // each step in turn. A journal already at Committed gets a single write, and
                    // one past Committed gets none.
                    case SlotRecoveryAction.FinalizePublishedLive:
                        if (journal.State < SlotTransactionState.Committed)
                        {
                            journal.State = SlotTransactionState.Committed;
                            journal.LastDurableStep = "StartupCommitted";
                            store.Write(journal);
                        }
                        if (journal.State == SlotTransactionState.Committed)
                        {
                            journal.State = SlotTransactionState.Cleaned;
                            journal.LastDurableStep = "StartupCleaned";
                            store.Write(journal);
                        }
                        SlotWriteGuard.Clear(slotIndex);
                        return Success(decision);

                    // The candidate replaces the live file, and the old live file goes to the
                    // rollback path. The publish counts only if persisting succeeds, the live hash
                    // equals the journal's candidate hash, and validation passes. Otherwise the
                    // throw reaches the catch below, and the journal keeps its prior state.
                    case SlotRecoveryAction.RetryCandidatePublish:
                        _storage.ReplaceLiveWithBackup(candidatePath, livePath, rollbackPath);
                        if (!_storage.PersistFile(livePath).Success ||
                            !StringComparer.Ordinal.Equals(_storage.ComputeSha256(livePath),
                                journal.CandidateSha256) ||
                            !SafeValidate(livePath, validateSlot))
                        {
                            throw new InvalidDataException(
                                "Retried candidate publish failed validation.");
                        }
                        journal.State = SlotTransactionState.Committed;
                        journal.LastDurableStep = "StartupCommitted";
                        store.Write(journal);
                        journal.State = SlotTransactionState.Cleaned;
                        journal.LastDurableStep = "StartupCleaned";
                        store.Write(journal);
                        SlotWriteGuard.Clear(slotIndex);
                        return Success(decision);

                    // A false return from the hash-checked restore, or a failing validation,
                    // throws into the catch, so RolledBack is written only after a verified
                    // restore.
                    case SlotRecoveryAction.RestoreRollback:
                        if (!_storage.RestoreVerifiedRollback(rollbackPath, livePath,
                                journal.BaseLiveSha256) ||
                            !SafeValidate(livePath, validateSlot))
                        {
                            throw new InvalidDataException("Verified rollback restore failed.");
                        }
                        journal.State = SlotTransactionState.RolledBack;
                        journal.LastDurableStep = "StartupRollbackRestored";
                        store.Write(journal);
                        SlotWriteGuard.Clear(slotIndex);
                        return Success(decision);

                    case SlotRecoveryAction.RetireCompletedEvidence:
                        // The live hash captured in the evidence is the expected value, so
                        // archiving refuses if the live file changed after the decision was made.
                        ArchiveAndRetireCompletedEvidence(
                            slotIndex, livePath, store.JournalPath, artifacts, evidence.LiveSha256);
                        SlotWriteGuard.Clear(slotIndex);
                        return Success(decision);

                    // Any other action, including ProtectReadOnly, keeps the resolver's own
                    // decision and reason.
                    default:
                        return Protect(slotIndex, decision.Reason, decision);
                }
            }
            catch (Exception ex)
            {
                // The decision is kept, so the caller can see which action failed, and the action
                // name is added to the reason.
                return Protect(slotIndex,
                    $"Startup recovery action {decision.Action} failed: {ex.Message}",
                    decision);
            }
        }

        /// <summary>
        /// A missing file and a throwing validator both count as invalid.
        /// </summary>
        private bool SafeValidate(string path, Func<string, bool> validateSlot)
        {
            if (!_storage.FileExists(path))
                return false;
            try { return validateSlot(path); }
            catch { return false; }
        }

        /// <summary>
        /// Returns null when there is no reader, no file, or the reader throws.
        /// </summary>
        private SlotTransactionMarker SafeReadMarker(
            string path,
            Func<string, SlotTransactionMarker> readMarker)
        {
            if (readMarker == null || !_storage.FileExists(path))
                return null;
            try { return readMarker(path); }
            catch { return null; }
        }

        /// <summary>
        /// The steps run in order: verify the live file, copy the live file and every artifact into
        /// a fresh archive, persist and hash-check each copy, recheck the live file, then delete
        /// artifacts with the journal last. Any failure throws before a later step runs.
        /// </summary>
        private void ArchiveAndRetireCompletedEvidence(
            int slotIndex,
            string livePath,
            string journalPath,
            IReadOnlyList<string> artifacts,
            string expectedLiveSha256)
        {
            if (!_storage.FileExists(livePath))
                throw new FileNotFoundException("Completed transaction live disappeared.", livePath);
            if (!StringComparer.Ordinal.Equals(_storage.ComputeSha256(livePath), expectedLiveSha256))
                throw new IOException("Completed transaction live changed before evidence archive.");

            // For a path with no directory part this falls back to the empty string, which makes
            // the archive folder relative.
            string directory = Path.GetDirectoryName(livePath) ?? string.Empty;
            // A UTC timestamp to the millisecond plus a GUID keeps each archive folder distinct
            // between runs.
            string archive = Path.Combine(
                Path.Combine(directory, "SaveRecovery"),
                $"Slot_{slotIndex}_CompletedTransaction_{DateTime.UtcNow:yyyyMMddTHHmmssfffZ}_{Guid.NewGuid():N}");
            Directory.CreateDirectory(archive);
            // Duplicates are removed case-insensitively, and the journal is added if the
            // enumeration missed it, so it is always archived.
            var evidence = artifacts
                .Where(path => !string.IsNullOrEmpty(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (!evidence.Contains(journalPath, StringComparer.OrdinalIgnoreCase))
                evidence.Add(journalPath);
            // The live file is copied first but is never in the deletion set below.
            var archiveSources = new List<string>(evidence.Count + 1) { livePath };
            archiveSources.AddRange(evidence);

            foreach (var source in archiveSources)
            {
                if (!_storage.FileExists(source))
                    throw new FileNotFoundException("Completed transaction evidence disappeared before archive.", source);
                string destination = Path.Combine(archive, Path.GetFileName(source));
                // With overwrite off, an existing destination raises IOException. The filter
                // catches it only when the destination exists, and keeps that copy only if its
                // hash matches the source. Other IO errors propagate.
                try { File.Copy(source, destination, false); }
                catch (IOException ex) when (File.Exists(destination))
                {
                    if (!StringComparer.Ordinal.Equals(
                            _storage.ComputeSha256(source), _storage.ComputeSha256(destination)))
                    {
                        throw new IOException(
                            "Completed transaction evidence destination conflicts with the source.",
                            ex);
                    }
                }
                // Each copy is persisted and then hash-compared with its source, so the deletions
                // below start only after every copy checks out.
                var durability = _storage.PersistFile(destination);
                if (!durability.Success)
                    throw new IOException(
                        "Completed transaction evidence durability barrier failed: " +
                        durability.Error);
                if (!StringComparer.Ordinal.Equals(
                        _storage.ComputeSha256(source), _storage.ComputeSha256(destination)))
                {
                    throw new IOException("Completed transaction evidence digest verification failed.");
                }
            }

            // This second check catches a live file that changed while copying was in progress.
            if (!StringComparer.Ordinal.Equals(_storage.ComputeSha256(livePath), expectedLiveSha256))
                throw new IOException("Completed transaction live changed during evidence archive.");
            // After the archive barrier, delete only the exact entries
            // enumerated at startup. Never wildcard-delete.
            foreach (string artifact in evidence.Where(path =>
                         !StringComparer.OrdinalIgnoreCase.Equals(path, journalPath)))
                _storage.DeleteFile(artifact);
            // The journal is deleted only after re-enumeration shows nothing else left. If an
            // artifact deletion fails, this throws while the journal is still on disk.
            if (_storage.EnumerateTransactionArtifacts(livePath).Any(path =>
                    !StringComparer.OrdinalIgnoreCase.Equals(path, journalPath)))
                throw new IOException(
                    "Completed transaction artifacts could not be retired before the journal.");
            _storage.DeleteFile(journalPath);
            if (_storage.EnumerateTransactionArtifacts(livePath).Count > 0)
                throw new IOException("Completed transaction evidence could not be retired after archive.");
            // A pruning failure is only logged, so recovery still reports success.
            if (!SlotStorageInventory.TryPruneCompletedTransactionEvidence(
                    directory, slotIndex, out var pruneError))
            {
                UnityEngine.Debug.LogWarning(
                    $"[Save] Slot {slotIndex} completed transaction evidence retention failed: {pruneError}");
            }
        }

        private static SlotStartupRecoveryResult Success(SlotRecoveryDecision decision)
        {
            return new SlotStartupRecoveryResult { Decision = decision, Success = true };
        }

        /// <summary>
        /// Every cause of protection uses the same ReadOnlyRecoveryAmbiguous block reason. Without
        /// a decision, a ProtectReadOnly decision carrying the reason is created.
        /// </summary>
        private static SlotStartupRecoveryResult Protect(
            int slotIndex,
            string reason,
            SlotRecoveryDecision decision = null)
        {
            SlotWriteGuard.Protect(slotIndex, SlotWriteBlockReason.ReadOnlyRecoveryAmbiguous, reason);
            return new SlotStartupRecoveryResult
            {
                Decision = decision ?? new SlotRecoveryDecision
                {
                    Action = SlotRecoveryAction.ProtectReadOnly,
                    Reason = reason
                },
                IsReadOnly = true,
                Error = reason
            };
        }
    }
}
