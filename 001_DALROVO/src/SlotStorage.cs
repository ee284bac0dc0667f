/*
 * Keeps a per-slot transaction journal beside a live save file and decides how to recover a slot
 * after an interruption. SlotTransactionJournalStore reads the journal and rewrites it through a
 * temp file, refusing any state change that ValidateTransition rejects. SlotTransactionPaths
 * derives the journal, candidate, rollback and failed-publish file names from the live path.
 * SlotTransactionRecoveryResolver compares the evidence's digests and validity flags with the
 * digests recorded in the journal and picks one recovery action, falling back to read-only
 * protection when nothing matches. SlotWriteGuard holds an in-memory map of blocked slots, and
 * every access goes through one lock.
 */
using System;
using System.IO;
using UnityEngine;

namespace DALROVO
{
    public sealed class SlotStorageCapabilities
    {
        public bool SupportsAtomicReplace;
        public bool SupportsFileDurabilityBarrier;
        public bool SupportsDirectoryDurabilityBarrier;
        public bool TransactionWriterEnabled;
        public string DisabledReason;
    }

    public sealed class SlotTransactionJournalStore
    {
        private readonly string _journalPath;
        private readonly ISlotStorageAdapter _storage;

        public SlotTransactionJournalStore(string livePath, ISlotStorageAdapter storage)
        {
            if (string.IsNullOrEmpty(livePath))
                throw new ArgumentException("Live path is required.", nameof(livePath));

            _storage = storage ?? throw new ArgumentNullException(nameof(storage));
            // For example, the live path "slot1.sav" gives the journal path
            // "slot1.sav.txn.journal.json".
            _journalPath = SlotTransactionPaths.Journal(livePath);
        }

        public string JournalPath => _journalPath;

        /// <summary>
        /// Returns null only when no journal file exists. A file that parses to nothing, has a
        /// schema version other than 1 or lacks a transaction id throws instead, so a damaged
        /// journal is never read as "no transaction pending".
        /// </summary>
        public SlotTransactionJournal Read()
        {
            if (!_storage.FileExists(_journalPath))
                return null;

            string json = File.ReadAllText(_journalPath, System.Text.Encoding.UTF8);
            var journal = JsonUtility.FromJson<SlotTransactionJournal>(json);
            if (journal == null || journal.JournalSchemaVersion != 1 || string.IsNullOrEmpty(journal.TransactionId))
                throw new InvalidDataException("Slot transaction journal is invalid.");
            return journal;
        }

        /// <summary>
        /// Deletes leftover files named "&lt;journal file name&gt;.tmp.&lt;anything&gt;" in the
        /// journal's directory. These are the temp names Write creates, and they remain if the
        /// process stops before the swap or the finally block runs.
        /// </summary>
        public void CleanupOrphanedTemps()
        {
            string directory = Path.GetDirectoryName(_journalPath) ?? string.Empty;
            if (!Directory.Exists(directory))
                return;

            string pattern = Path.GetFileName(_journalPath) + ".tmp.*";
            foreach (string orphan in Directory.GetFiles(directory, pattern, SearchOption.TopDirectoryOnly))
                _storage.DeleteFile(orphan);
        }

        /// <summary>
        /// Writes through a uniquely named temp file and then swaps it into place, so the journal
        /// path is only ever replaced by a fully written and flushed copy.
        /// </summary>
        public void Write(SlotTransactionJournal journal)
        {
            if (journal == null)
                throw new ArgumentNullException(nameof(journal));

            // Reading first means that an existing journal failing Read's checks makes every write
            // throw. It also means the new record must be a legal successor of the stored one.
            ValidateTransition(Read(), journal);

            // The "N" format gives 32 hex digits with no dashes, which keeps the name within the
            // pattern that CleanupOrphanedTemps matches.
            string tempPath = _journalPath + ".tmp." + Guid.NewGuid().ToString("N");
            string directory = Path.GetDirectoryName(_journalPath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            try
            {
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(JsonUtility.ToJson(journal));
                // CreateNew fails rather than overwrite an existing file. WriteThrough together
                // with Flush(true) pushes the bytes to disk before the swap.
                using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }

                // File.Replace needs an existing destination, so the first journal is moved into
                // place instead. No backup copy is kept.
                if (File.Exists(_journalPath))
                    File.Replace(tempPath, _journalPath, null, true);
                else
                    File.Move(tempPath, _journalPath);

                // The file barrier must report success, or the write throws even though the new
                // journal is already in place.
                SlotStorageOperationResult fileResult = _storage.PersistFile(_journalPath);
                if (!fileResult.Success)
                    throw new IOException("Journal durability barrier failed: " + fileResult.Error);

                // The directory barrier only fails the write on an explicit Failed status, so any
                // other status, such as an unsupported one, still lets the write pass.
                SlotStorageOperationResult directoryResult = _storage.PersistDirectoryIfSupported(directory);
                if (directoryResult.Status == SlotStorageOperationStatus.Failed)
                    throw new IOException("Journal directory durability barrier failed: " + directoryResult.Error);
            }
            finally
            {
                // Runs on both success and failure. After a successful swap the temp is gone, so
                // this only removes a temp left by an exception before or during the swap.
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
        }

        public void Delete()
        {
            _storage.DeleteFile(_journalPath);
        }

        /// <summary>
        /// Checks run in this order: identity fields, the first journal, a switch to a new
        /// transaction id, then moves within one transaction. Same-transaction rules compare
        /// SlotTransactionState numerically, so they depend on the enum's declared order.
        /// </summary>
        private static void ValidateTransition(SlotTransactionJournal current, SlotTransactionJournal next)
        {
            if (next.JournalSchemaVersion != 1 ||
                next.SlotIndex <= 0 || string.IsNullOrEmpty(next.TransactionId) ||
                next.SlotTransactionSequence <= 0)
                throw new InvalidDataException("Journal identity is incomplete.");

            // With no journal on disk, only a Prepared record can be written.
            if (current == null)
            {
                if (next.State != SlotTransactionState.Prepared)
                    throw new InvalidOperationException("A transaction must begin at Prepared.");
                return;
            }

            // A different id may replace the stored journal only after that one ended in Cleaned,
            // Aborted or RolledBack. It must also start at Prepared with a strictly higher
            // sequence. For example, a stored Cleaned journal at sequence 4 accepts a new id at
            // Prepared with sequence 5 but rejects sequence 4.
            if (!StringComparer.Ordinal.Equals(current.TransactionId, next.TransactionId))
            {
                if (current.State != SlotTransactionState.Cleaned &&
                    current.State != SlotTransactionState.Aborted &&
                    current.State != SlotTransactionState.RolledBack)
                    throw new InvalidOperationException("A prior transaction is still active.");
                if (next.State != SlotTransactionState.Prepared || next.SlotTransactionSequence <= current.SlotTransactionSequence)
                    throw new InvalidOperationException("A new transaction requires a higher sequence.");
                return;
            }

            if (next.SlotTransactionSequence != current.SlotTransactionSequence)
                throw new InvalidOperationException("A transaction sequence cannot change in place.");

            // Rewriting the same state is accepted, so repeating a write after a crash does not
            // fail.
            if (next.State == current.State)
                return;

            // Abort is reachable from any state numerically below Committed.
            if (next.State == SlotTransactionState.Aborted && current.State < SlotTransactionState.Committed)
                return;

            // Rollback is reachable from Publishing through Cleaned, inclusive.
            if (next.State == SlotTransactionState.RolledBack &&
                current.State >= SlotTransactionState.Publishing && current.State <= SlotTransactionState.Cleaned)
                return;

            // Every other move must advance exactly one enum step; skipping a step or going
            // backwards throws.
            if (next.State != current.State + 1)
                throw new InvalidOperationException($"Illegal journal transition: {current.State} -> {next.State}.");
        }
    }

    public static class SlotTransactionPaths
    {
        public static string Journal(string livePath)
        {
            return livePath + ".txn.journal.json";
        }

        /// <summary>
        /// The sanitized id gives each transaction its own candidate, rollback and failed-live
        /// files next to the live file. For example, "slot1.sav" with id "a/b" gives
        /// "slot1.sav.txn.a_b.candidate".
        /// </summary>
        public static string Candidate(string livePath, string transactionId)
        {
            return livePath + ".txn." + SanitizeId(transactionId) + ".candidate";
        }

        public static string Rollback(string livePath, string transactionId)
        {
            return livePath + ".txn." + SanitizeId(transactionId) + ".rollback";
        }

        public static string FailedPublish(string livePath, string transactionId)
        {
            return livePath + ".txn." + SanitizeId(transactionId) + ".failed-live";
        }

        /// <summary>
        /// Returns null for a missing name. Otherwise it places the name in the live file's
        /// directory, or returns it bare when the live path has no directory part.
        /// </summary>
        public static string ResolveSibling(string livePath, string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return null;
            return Path.Combine(Path.GetDirectoryName(livePath) ?? string.Empty, fileName);
        }

        /// <summary>
        /// Replaces each character the platform forbids in file names with '_', so two ids that
        /// differ only in such characters map to the same name.
        /// </summary>
        private static string SanitizeId(string transactionId)
        {
            if (string.IsNullOrEmpty(transactionId))
                throw new ArgumentException("TransactionId is required.", nameof(transactionId));
            foreach (char c in Path.GetInvalidFileNameChars())
                transactionId = transactionId.Replace(c, '_');
            return transactionId;
        }
    }
    public static class SlotTransactionRecoveryResolver
    {
        /// <summary>
        /// Decides from the evidence alone and touches no file. Any case not matched below falls
        /// through to ProtectReadOnly.
        /// </summary>
        public static SlotRecoveryDecision Resolve(SlotRecoveryEvidence evidence)
        {
            if (evidence == null)
                throw new ArgumentNullException(nameof(evidence));

            var journal = evidence.Journal;
            // Without a journal, the slot is accepted only when live validates and no transaction
            // artifacts are present.
            if (journal == null)
            {
                if (!evidence.LiveValid)
                    return Protect("The canonical slot is unreadable even though no transaction is pending.");
                return evidence.HasUnjournaledArtifacts
                    ? Protect("Transaction artifacts exist without a readable journal.")
                    : new SlotRecoveryDecision { Action = SlotRecoveryAction.AcceptLive, Reason = "No transaction is pending." };
            }

            // Same is false whenever the evidence digest is empty, so a missing digest never
            // counts as a match, even if the journal's digest is empty too.
            bool liveIsBase = Same(evidence.LiveSha256, journal.BaseLiveSha256);
            bool liveIsCandidate = Same(evidence.LiveSha256, journal.CandidateSha256);
            bool candidateMatches = Same(evidence.CandidateSha256, journal.CandidateSha256);
            bool rollbackMatchesBase = Same(evidence.RollbackSha256, journal.BaseLiveSha256);

            switch (journal.State)
            {
                // Before publishing, the only automatic path is keeping live and dropping the
                // candidate, and only while live still matches the base and validates.
                case SlotTransactionState.Prepared:
                case SlotTransactionState.CandidateWritten:
                case SlotTransactionState.CandidateValidated:
                    if (liveIsBase && evidence.LiveValid)
                        return new SlotRecoveryDecision { Action = SlotRecoveryAction.AbortCandidateKeepLive, Reason = "Publishing never began; canonical live still matches the base digest." };
                    break;

                // Checked in order: live already equals the candidate, then live is still the base
                // with a valid matching candidate to republish, then a verified base rollback when
                // live is invalid or still the base. Because retry comes first, restoring from a
                // base live happens only when the candidate cannot be used.
                case SlotTransactionState.Publishing:
                    if (liveIsCandidate && evidence.LiveValid)
                        return new SlotRecoveryDecision { Action = SlotRecoveryAction.FinalizePublishedLive, Reason = "The candidate is already the validated canonical live." };
                    if (liveIsBase && evidence.LiveValid && candidateMatches && evidence.CandidateValid)
                        return new SlotRecoveryDecision { Action = SlotRecoveryAction.RetryCandidatePublish, Reason = "Live is unchanged and the validated candidate is available." };
                    if ((!evidence.LiveValid || liveIsBase) && rollbackMatchesBase && evidence.RollbackValid)
                        return new SlotRecoveryDecision { Action = SlotRecoveryAction.RestoreRollback, Reason = "Publishing was interrupted and the verified base rollback is available." };
                    break;

                case SlotTransactionState.Committed:
                case SlotTransactionState.Cleaned:
                    if (liveIsCandidate && evidence.LiveValid)
                        return new SlotRecoveryDecision { Action = SlotRecoveryAction.FinalizePublishedLive, Reason = "Committed live matches the journal candidate digest." };
                    // A Cleaned journal also accepts a live file that has moved past the
                    // candidate, as long as its marker names exactly this completed transaction.
                    if (journal.State == SlotTransactionState.Cleaned &&
                        evidence.LiveValid &&
                        MatchesCompletedTransaction(evidence.LiveTransactionMarker, journal))
                        return new SlotRecoveryDecision { Action = SlotRecoveryAction.RetireCompletedEvidence, Reason = "Live contains the exact completed transaction marker and was legitimately updated after commit." };
                    // A rollback is restored only when committed live fails validation; a valid
                    // live that matches neither the candidate nor the marker is protected.
                    if (!evidence.LiveValid && rollbackMatchesBase && evidence.RollbackValid)
                        return new SlotRecoveryDecision { Action = SlotRecoveryAction.RestoreRollback, Reason = "Committed live failed validation; a verified rollback is available." };
                    break;

                case SlotTransactionState.Aborted:
                case SlotTransactionState.RolledBack:
                    // A terminated transaction is accepted only if live still matches the base.
                    if (liveIsBase && evidence.LiveValid)
                        return new SlotRecoveryDecision { Action = SlotRecoveryAction.AcceptLive, Reason = "The terminated transaction preserved or restored its base live." };
                    break;
            }

            return Protect("Transaction evidence is ambiguous or digest validation failed.");
        }

        private static SlotRecoveryDecision Protect(string reason)
        {
            return new SlotRecoveryDecision { Action = SlotRecoveryAction.ProtectReadOnly, Reason = reason };
        }

        private static bool Same(string left, string right)
        {
            return !string.IsNullOrEmpty(left) && StringComparer.Ordinal.Equals(left, right);
        }

        /// <summary>
        /// Every required journal field must be set and equal to the marker's. The run fields are
        /// optional but must agree, so a marker from another run or sequence does not match.
        /// </summary>
        private static bool MatchesCompletedTransaction(SlotTransactionMarker marker, SlotTransactionJournal journal)
        {
            return marker != null &&
                   marker.MarkerSchemaVersion == 1 &&
                   journal.SlotIndex > 0 &&
                   journal.SlotTransactionSequence > 0 &&
                   journal.TargetSaveSchemaVersion > 0 &&
                   !string.IsNullOrEmpty(journal.BaseLiveSha256) &&
                   marker.SlotIndex == journal.SlotIndex &&
                   marker.SlotTransactionSequence == journal.SlotTransactionSequence &&
                   marker.SaveSchemaVersion == journal.TargetSaveSchemaVersion &&
                   !string.IsNullOrEmpty(journal.CandidateSha256) &&
                   StringComparer.Ordinal.Equals(marker.TransactionId, journal.TransactionId) &&
                   StringComparer.Ordinal.Equals(marker.BaseLiveSha256, journal.BaseLiveSha256) &&
                   SameOptional(marker.RunId, journal.RunId) &&
                   marker.RunCommitSequence == journal.RunCommitSequence &&
                   SameOptional(marker.RunCommitHash, journal.RunCommitHash);
        }

        /// <summary>
        /// Null and empty are treated alike: two empty values match, and a non-empty left must
        /// equal right ordinally.
        /// </summary>
        private static bool SameOptional(string left, string right)
        {
            return !string.IsNullOrEmpty(left)
                ? StringComparer.Ordinal.Equals(left, right)
                : string.IsNullOrEmpty(right);
        }
    }

    internal readonly struct SlotWriteProtection
    {
        public SlotWriteProtection(SlotWriteBlockReason reason, string details, System.DateTime protectedAtUtc)
        {
            Reason = reason;
            // Null details are stored as an empty string, so readers need no null check.
            Details = details ?? string.Empty;
            ProtectedAtUtc = protectedAtUtc;
        }

        public SlotWriteBlockReason Reason { get; }
        public string Details { get; }
        public System.DateTime ProtectedAtUtc { get; }
    }

    internal static class SlotWriteGuard
    {
        private static readonly object Sync = new object();
        private static readonly System.Collections.Generic.Dictionary<int, SlotWriteProtection> ProtectedSlots =
            new System.Collections.Generic.Dictionary<int, SlotWriteProtection>();

        /// <summary>
        /// Clears every block at the start of each play session, so entries do not carry over when
        /// Unity keeps static fields between sessions.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetAtRuntimeStart()
        {
            lock (Sync)
                ProtectedSlots.Clear();
        }

        internal static void Protect(int slotIndex, SlotWriteBlockReason reason, string details)
        {
            // None is rejected. A later call for the same slot overwrites the earlier reason,
            // details and time.
            if (reason == SlotWriteBlockReason.None) throw new ArgumentOutOfRangeException(nameof(reason));
            lock (Sync) ProtectedSlots[slotIndex] = new SlotWriteProtection(reason, details, System.DateTime.UtcNow);
        }

        internal static bool IsWriteAllowed(int slotIndex)
        {
            lock (Sync) return !ProtectedSlots.ContainsKey(slotIndex);
        }

        internal static bool TryGetProtection(int slotIndex, out SlotWriteProtection protection)
        {
            lock (Sync) return ProtectedSlots.TryGetValue(slotIndex, out protection);
        }

        internal static void Clear(int slotIndex)
        {
            // Removing a slot that is not blocked does nothing.
            lock (Sync) ProtectedSlots.Remove(slotIndex);
        }
    }
}
