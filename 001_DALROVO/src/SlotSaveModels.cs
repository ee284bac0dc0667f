/*
 * Declares the status enums for slot saving, each member with an explicit value: save health,
 * transaction steps, transaction outcome, storage operation support and, internal to the assembly,
 * write block reasons.
 */
namespace DALROVO
{
    public enum SlotSaveHealthStatus
    {
        Empty = 0,
        HealthyLegacy = 1,
        HealthyTransactional = 2,
        RepairableNonCompetitive = 3,
        ReadOnlyFutureSchema = 4,
        ReadOnlyAmbiguous = 5,
        Corrupt = 6
    }

    /// <summary>
    /// Steps 0 to 8 follow declaration order; Committed here is 5, unlike
    /// SlotTransactionStatus.Committed, which is 0.
    /// </summary>
    public enum SlotTransactionState
    {
        None = 0,
        Prepared = 1,
        CandidateWritten = 2,
        CandidateValidated = 3,
        Publishing = 4,
        Committed = 5,
        Cleaned = 6,
        Aborted = 7,
        RolledBack = 8
    }

    public enum SlotTransactionStatus
    {
        Committed = 0,
        Busy = 1,
        Deferred = 2,
        ReadOnly = 3,
        Failed = 4
    }

    public enum SlotStorageOperationStatus
    {
        Supported = 0,
        Unsupported = 1,
        Failed = 2
    }

    internal enum SlotWriteBlockReason
    {
        None = 0,
        ReadOnlyUnknownSchema = 1,
        ReadOnlyIntegrityFailure = 2,
        ReadOnlyRecoveryAmbiguous = 3,
        ReadOnlyDeletionPending = 4
    }
}
