/*
 * Declares the data passed around a single slot-write transaction. These are the persisted journal
 * with its state, digests and file names, the marker handed to the candidate writer, and the
 * request, result, recovery evidence and recovery decision records. The two persisted types are
 * [Serializable] with public fields and schema-version fields that start at 1.
 */
using System;

namespace DALROVO
{
    [Serializable]
    public sealed class SlotTransactionJournal
    {
        public int JournalSchemaVersion = 1;
        public int SlotIndex;
        public string TransactionId;
        public long SlotTransactionSequence;
        public SlotTransactionState State;
        public string BaseLiveSha256;
        public string CandidateSha256;
        public string RollbackSha256;
        public int TargetSaveSchemaVersion;
        public string RunId;
        public long RunCommitSequence;
        public string RunCommitHash;
        public string LastDurableStep;
        public string CandidateFileName;
        public string RollbackFileName;

        /// <summary>
        /// MemberwiseClone gives a field-by-field copy. Every field is a value type, an enum or an
        /// immutable string, so the copy can be changed without touching the original.
        /// </summary>
        public SlotTransactionJournal Copy()
        {
            return (SlotTransactionJournal)MemberwiseClone();
        }
    }

    [Serializable]
    public sealed class SlotTransactionMarker
    {
        public int MarkerSchemaVersion = 1;
        public int SlotIndex;
        public string TransactionId;
        public long SlotTransactionSequence;
        public string BaseLiveSha256;
        public int SaveSchemaVersion;
        public string RunId;
        public long RunCommitSequence;
        public string RunCommitHash;
    }

    public sealed class SlotTransactionResult
    {
        public SlotTransactionStatus Status;
        public SlotTransactionJournal Journal;
        public string Error;

        /// <summary>
        /// Only Committed counts as success. Every other status, along with Error, is left for the
        /// caller to interpret.
        /// </summary>
        public bool Success => Status == SlotTransactionStatus.Committed;
    }

    /// <summary>
    /// The delegates are supplied by the caller. They let the transaction write and validate the
    /// candidate and read the live file's sequence number without knowing the save format.
    /// </summary>
    public sealed class SlotTransactionRequest
    {
        public int SlotIndex;
        public string LivePath;
        public long MinimumTransactionSequence;
        public Func<string, long> ReadLiveTransactionSequence;
        /// <summary>
        /// Defaults to save schema version 3 unless the caller sets another.
        /// </summary>
        public int TargetSaveSchemaVersion = 3;
        public string RunId;
        public long RunCommitSequence;
        public string RunCommitHash;
        public Action<string, SlotTransactionMarker> WriteCandidate;
        public Func<string, bool> ValidateSlot;
        public Action<SlotTransactionJournal> AfterPrepared;
        public bool AllowProtectedSlotWrite;
    }

    /// <summary>
    /// Gathers the digests, the live marker and the validity flags for the live, candidate and
    /// rollback files. SlotRecoveryDecision records the chosen action and a text reason.
    /// </summary>
    public sealed class SlotRecoveryEvidence
    {
        public SlotTransactionJournal Journal;
        public bool HasUnjournaledArtifacts;
        public string LiveSha256;
        public string CandidateSha256;
        public string RollbackSha256;
        public SlotTransactionMarker LiveTransactionMarker;
        public bool LiveValid;
        public bool CandidateValid;
        public bool RollbackValid;
    }

    public sealed class SlotRecoveryDecision
    {
        public SlotRecoveryAction Action;
        public string Reason;
    }
}
