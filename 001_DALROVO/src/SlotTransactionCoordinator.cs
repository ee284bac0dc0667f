/*
 * Publishes a new version of a slot's live file through a journaled transaction that can be rolled
 * back. Execute checks the request, the slot's write guard and the adapter's capabilities, then
 * takes a per-slot gate without waiting, so a concurrent call on the same slot gets Busy.
 * ExecuteLocked refuses to start while an unfinished journal or unexplained artifacts exist. It
 * then builds a candidate, lets the caller write and validate it, and swaps it into live with a
 * rollback copy, writing the journal after each step. If anything fails, the base is restored and
 * the journal is closed, or the slot is made read-only when the base cannot be restored. The gates
 * are static, so they are shared by every coordinator instance in the process.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DALROVO
{
    public sealed class SlotTransactionCoordinator
    {
        /// <summary>
        /// GatesLock guards only the SlotGates dictionary; the objects stored in it are the
        /// per-slot locks. Entries are added but never removed, so each slot index keeps one gate
        /// for the life of the process.
        /// </summary>
        private static readonly object GatesLock = new object();
        private static readonly Dictionary<int, object> SlotGates =
            new Dictionary<int, object>();

        /// <summary>
        /// All hashing, durability barriers, file replacement, quarantine and deletion go through
        /// this adapter.
        /// </summary>
        private readonly ISlotStorageAdapter _storage;

        public SlotTransactionCoordinator(ISlotStorageAdapter storage)
        {
            _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        }

        /// <summary>
        /// Checks run before the gate is taken. An invalid request returns Failed, a guarded slot
        /// returns ReadOnly unless the request opts out, and a disabled writer returns Deferred
        /// with the adapter's reason. Only then does ExecuteLocked run.
        /// </summary>
        public SlotTransactionResult Execute(SlotTransactionRequest request)
        {
            string validationError = ValidateRequest(request);
            if (validationError != null)
                return Failed(SlotTransactionStatus.Failed, validationError);

            if (!request.AllowProtectedSlotWrite &&
                !SlotWriteGuard.IsWriteAllowed(request.SlotIndex))
            {
                return Failed(SlotTransactionStatus.ReadOnly,
                    "The slot is protected read-only.");
            }

            if (!_storage.Capabilities.TransactionWriterEnabled)
            {
                return Failed(SlotTransactionStatus.Deferred,
                    _storage.Capabilities.DisabledReason);
            }

            object gate = GetGate(request.SlotIndex);
            // TryEnter with no timeout returns at once, so a second caller for the same slot is
            // refused rather than queued.
            if (!System.Threading.Monitor.TryEnter(gate))
                return Failed(SlotTransactionStatus.Busy,
                    "Another slot transaction is active.");

            try
            {
                return ExecuteLocked(request);
            }
            finally
            {
                // Releases the gate even when ExecuteLocked throws from a step outside its own try
                // blocks, such as computing the base digest.
                System.Threading.Monitor.Exit(gate);
            }
        }


        /// <summary>
        /// The journal moves through Prepared, CandidateWritten, CandidateValidated, Publishing,
        /// Committed and Cleaned. Each state is written before the next step starts, so a later
        /// recovery can tell how far a crashed transaction got.
        /// </summary>
        private SlotTransactionResult ExecuteLocked(SlotTransactionRequest request)
        {
            SlotTransactionJournalStore journalStore =
                new SlotTransactionJournalStore(request.LivePath, _storage);

            SlotTransactionJournal previous;
            try
            {
                // A journal that exists but cannot be read is treated as ambiguous, and the slot
                // is locked read-only instead of being overwritten.
                previous = journalStore.Read();
            }
            catch (Exception error)
            {
                SlotWriteGuard.Protect(
                    request.SlotIndex,
                    SlotWriteBlockReason.ReadOnlyRecoveryAmbiguous,
                    "Transaction journal is unreadable: " + error.Message);
                return Failed(SlotTransactionStatus.ReadOnly, error.Message);
            }

            // With no journal, any leftover candidate or rollback files cannot be explained, so
            // the slot is protected rather than cleaned blindly.
            if (previous == null &&
                _storage.EnumerateTransactionArtifacts(request.LivePath).Count > 0)
            {
                SlotWriteGuard.Protect(
                    request.SlotIndex,
                    SlotWriteBlockReason.ReadOnlyRecoveryAmbiguous,
                    "Transaction artifacts exist without a readable authoritative journal.");
                return Failed(SlotTransactionStatus.ReadOnly,
                    "Transaction artifacts exist without a readable authoritative journal.");
            }

            // Only the terminal states Cleaned, Aborted and RolledBack allow a new transaction.
            // Any other state means an earlier one stopped partway, and startup recovery must
            // resolve it first.
            if (previous != null &&
                previous.State != SlotTransactionState.Cleaned &&
                previous.State != SlotTransactionState.Aborted &&
                previous.State != SlotTransactionState.RolledBack)
            {
                return Failed(SlotTransactionStatus.Deferred,
                    $"Transaction {previous.TransactionId} is still {previous.State}; startup recovery is required.");
            }

            long strongMarkerSequence;
            try
            {
                // The optional callback reads the sequence held in the live file's own marker;
                // without a callback the sequence is 0.
                strongMarkerSequence = request.ReadLiveTransactionSequence?.Invoke(request.LivePath) ?? 0;
            }
            catch (Exception error)
            {
                SlotWriteGuard.Protect(
                    request.SlotIndex,
                    SlotWriteBlockReason.ReadOnlyRecoveryAmbiguous,
                    "Live transaction marker is unreadable: " + error.Message);
                return Failed(SlotTransactionStatus.ReadOnly, error.Message);
            }

            string transactionId = Guid.NewGuid().ToString("N");
            // The new sequence is one past the highest of the request minimum, the previous
            // journal and the live marker. For example, minimum 3, journal 7 and marker 5 give 8.
            long transactionSequence = Math.Max(
                Math.Max(request.MinimumTransactionSequence,
                    previous != null ? previous.SlotTransactionSequence : 0),
                strongMarkerSequence) + 1;
            string candidatePath = SlotTransactionPaths.Candidate(request.LivePath, transactionId);
            string rollbackPath = SlotTransactionPaths.Rollback(request.LivePath, transactionId);
            // The base digest is taken before anything is written. It is used to detect a
            // concurrent change to live and to verify the rollback copy.
            string baseSha = _storage.ComputeSha256(request.LivePath);

            SlotTransactionJournal journal = new SlotTransactionJournal
            {
                SlotIndex = request.SlotIndex,
                TransactionId = transactionId,
                SlotTransactionSequence = transactionSequence,
                State = SlotTransactionState.Prepared,
                BaseLiveSha256 = baseSha,
                TargetSaveSchemaVersion = request.TargetSaveSchemaVersion,
                RunId = request.RunId,
                RunCommitSequence = request.RunCommitSequence,
                RunCommitHash = request.RunCommitHash,
                LastDurableStep = "Prepared",
                CandidateFileName = Path.GetFileName(candidatePath),
                RollbackFileName = Path.GetFileName(rollbackPath)
            };

            // Tells the catch block whether live may already have been touched, which decides
            // between Aborted with no restore and RolledBack with a restore.
            bool mutatingPublish = false;
            try
            {
                // The candidate is created only after the Prepared journal write returns, so any
                // candidate left behind has a journal that names it.
                journalStore.Write(journal);
                request.AfterPrepared?.Invoke(journal.Copy());

                _storage.CreateCandidateFromLive(request.LivePath, candidatePath);

                SlotTransactionMarker marker = new SlotTransactionMarker
                {
                    SlotIndex = request.SlotIndex,
                    TransactionId = transactionId,
                    SlotTransactionSequence = transactionSequence,
                    BaseLiveSha256 = baseSha,
                    SaveSchemaVersion = request.TargetSaveSchemaVersion,
                    RunId = request.RunId,
                    RunCommitSequence = request.RunCommitSequence,
                    RunCommitHash = request.RunCommitHash
                };
                // WriteCandidate receives a marker with the same sequence, base digest and run
                // identity as the journal.
                request.WriteCandidate(candidatePath, marker);

                SlotStorageOperationResult candidateDurable =
                    _storage.PersistFile(candidatePath);
                // A failed durability barrier throws, so the catch aborts the transaction before
                // live is touched.
                if (!candidateDurable.Success)
                    throw new IOException("Candidate durability barrier failed: " + candidateDurable.Error);

                // The recorded candidate digest is used after publish to confirm that live holds
                // exactly the bytes that were validated.
                journal.CandidateSha256 = _storage.ComputeSha256(candidatePath);
                journal.State = SlotTransactionState.CandidateWritten;
                journal.LastDurableStep = "CandidateWritten";
                journalStore.Write(journal);

                if (!request.ValidateSlot(candidatePath))
                    throw new InvalidDataException("Candidate readback validation failed.");

                journal.State = SlotTransactionState.CandidateValidated;
                journal.LastDurableStep = "CandidateValidated";
                journalStore.Write(journal);

                // If live changed since the base digest was taken, another writer got in.
                // Publishing now would discard that change, so the transaction aborts while live
                // is still untouched.
                string currentLiveSha = _storage.ComputeSha256(request.LivePath);
                if (!StringComparer.Ordinal.Equals(currentLiveSha, baseSha))
                    throw new IOException("Canonical live changed after candidate creation (stale writer conflict).");

                if (_storage.FileExists(request.LivePath))
                    journal.RollbackSha256 = baseSha;
                else
                    journal.RollbackSha256 = "<missing>";

                journal.State = SlotTransactionState.Publishing;
                journal.LastDurableStep = "Publishing";
                journalStore.Write(journal);

                // Set before the replace call, so an exception thrown from inside the replace is
                // handled as if live may have changed.
                mutatingPublish = true;
                _storage.ReplaceLiveWithBackup(candidatePath, request.LivePath, rollbackPath);

                SlotStorageOperationResult liveDurable =
                    _storage.PersistFile(request.LivePath);
                if (!liveDurable.Success)
                    throw new IOException("Live durability barrier failed: " + liveDurable.Error);

                // The published file must match the candidate digest and also pass content
                // validation. Either failure throws, which leads to a rollback.
                string publishedSha = _storage.ComputeSha256(request.LivePath);
                if (!StringComparer.Ordinal.Equals(publishedSha, journal.CandidateSha256) ||
                    !request.ValidateSlot(request.LivePath))
                {
                    throw new InvalidDataException("Published live failed digest or content validation.");
                }

                journal.State = SlotTransactionState.Committed;
                journal.LastDurableStep = "Committed";
                journalStore.Write(journal);

                // Committed and Cleaned are written one after the other. Artifact cleanup and
                // clearing the guard happen only after Cleaned has been written.
                journal.State = SlotTransactionState.Cleaned;
                journal.LastDurableStep = "Cleaned";
                journalStore.Write(journal);
                CleanupSupersededArtifacts(request.LivePath, journal);
                SlotWriteGuard.Clear(request.SlotIndex);

                return new SlotTransactionResult
                {
                    Status = SlotTransactionStatus.Committed,
                    Journal = journal.Copy()
                };
            }
            catch (Exception error)
            {
                // Before the publish began, live was never touched, so no restore is needed and
                // the journal is closed as Aborted.
                bool restored = !mutatingPublish ||
                    TryRestoreBase(request, journal, rollbackPath, transactionId);
                if (restored)
                {
                    // Whether the journal write succeeds or not, the caller gets Deferred, because
                    // live holds the base content again.
                    TryTerminate(journalStore, journal,
                        mutatingPublish ? SlotTransactionState.RolledBack : SlotTransactionState.Aborted,
                        error.Message);
                    return Failed(SlotTransactionStatus.Deferred, error.Message, journal);
                }

                // When the restore fails, the content of live is unknown, so the slot is blocked
                // until recovery.
                SlotWriteGuard.Protect(
                    request.SlotIndex,
                    SlotWriteBlockReason.ReadOnlyRecoveryAmbiguous,
                    "Transaction " + transactionId + " failed during publish: " + error.Message);
                return Failed(SlotTransactionStatus.ReadOnly, error.Message, journal);
            }
        }

        /// <summary>
        /// Returns true once live holds the base content again, and false on any exception or
        /// failed check.
        /// </summary>
        private bool TryRestoreBase(
            SlotTransactionRequest request,
            SlotTransactionJournal journal,
            string rollbackPath,
            string transactionId)
        {
            try
            {
                string currentSha = _storage.ComputeSha256(request.LivePath);
                // If live still matches the base, the swap never took effect and nothing needs
                // undoing.
                if (StringComparer.Ordinal.Equals(currentSha, journal.BaseLiveSha256))
                    return true;

                // When the base had no live file, any published file is quarantined and deleted.
                // Success then depends on the live digest reading "<missing>" afterwards.
                if (journal.BaseLiveSha256 == "<missing>")
                {
                    if (_storage.FileExists(request.LivePath))
                    {
                        _storage.Quarantine(request.LivePath, "failed-publish-" + transactionId);
                        _storage.DeleteFile(request.LivePath);
                    }

                    return StringComparer.Ordinal.Equals(
                        _storage.ComputeSha256(request.LivePath), "<missing>");
                }

                // Otherwise the failed live file is quarantined, and the adapter restores the
                // rollback copy, checking it against the base digest.
                if (_storage.FileExists(request.LivePath))
                {
                    _storage.Quarantine(request.LivePath,
                        "failed-publish-" + transactionId);
                }

                return _storage.RestoreVerifiedRollback(
                    rollbackPath,
                    request.LivePath,
                    journal.BaseLiveSha256);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Journal write failures are swallowed. The journal left on disk keeps its last
        /// non-terminal state, so ExecuteLocked keeps deferring new transactions on this slot.
        /// </summary>
        private static void TryTerminate(
            SlotTransactionJournalStore store,
            SlotTransactionJournal journal,
            SlotTransactionState terminalState,
            string error)
        {
            try
            {
                journal.State = terminalState;
                journal.LastDurableStep = terminalState + ": " + error;
                store.Write(journal);
            }
            catch
            {
                // Recovery can resolve the surviving authoritative journal later.
            }
        }

        /// <summary>
        /// Runs after Cleaned is written. It deletes every .candidate artifact, but deletes older
        /// .rollback files only when this transaction's rollback file exists and matches the base
        /// digest. The current rollback file is always kept. Errors are ignored because the commit
        /// is already complete.
        /// </summary>
        private void CleanupSupersededArtifacts(
            string livePath,
            SlotTransactionJournal current)
        {
            try
            {
                string currentRollback = SlotTransactionPaths.ResolveSibling(
                    livePath, current.RollbackFileName);
                bool currentRollbackValid =
                    !StringComparer.Ordinal.Equals(current.BaseLiveSha256, "<missing>") &&
                    _storage.FileExists(currentRollback) &&
                    StringComparer.Ordinal.Equals(
                        _storage.ComputeSha256(currentRollback),
                        current.BaseLiveSha256);

                foreach (string path in _storage.EnumerateTransactionArtifacts(livePath))
                {
                    // Paths are compared ignoring case, so the current rollback file is skipped
                    // even if the listing differs in case.
                    if (StringComparer.OrdinalIgnoreCase.Equals(path, currentRollback))
                        continue;

                    if (path.EndsWith(".candidate", StringComparison.OrdinalIgnoreCase) ||
                        (currentRollbackValid &&
                         path.EndsWith(".rollback", StringComparison.OrdinalIgnoreCase)))
                    {
                        _storage.DeleteFile(path);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the first problem found, or null when the request is usable. A slot index of
        /// zero is rejected, and so is any negative one.
        /// </summary>
        private static string ValidateRequest(SlotTransactionRequest request)
        {
            if (request == null)
                return "Transaction request is required.";
            if (request.SlotIndex <= 0)
                return "SlotIndex must be positive.";
            if (string.IsNullOrEmpty(request.LivePath))
                return "LivePath is required.";
            if (request.WriteCandidate == null)
                return "WriteCandidate callback is required.";
            if (request.ValidateSlot == null)
                return "ValidateSlot callback is required.";
            return null;
        }

        /// <summary>
        /// The dictionary lock makes two threads asking for the same new slot receive the same gate
        /// object.
        /// </summary>
        private static object GetGate(int slotIndex)
        {
            lock (GatesLock)
            {
                if (!SlotGates.TryGetValue(slotIndex, out object gate))
                {
                    gate = new object();
                    SlotGates[slotIndex] = gate;
                }
                return gate;
            }
        }

        /// <summary>
        /// A journal is attached only when the failure happened after one was built, so the caller
        /// can see its last recorded state.
        /// </summary>
        private static SlotTransactionResult Failed(
            SlotTransactionStatus status, string error,
            SlotTransactionJournal journal = null)
        {
            return new SlotTransactionResult
            {
                Status = status,
                Error = error,
                Journal = journal?.Copy()
            };
        }
    }
}
