/*
 * Five commit, migration, replica and recovery enums. Only RunReplicaKind has explicit values, 1
 * to 5, so a zero or default RunReplicaKind matches no member. The other four each begin with None
 * at 0, which makes None their default.
 */
using System.Security.Cryptography;

namespace DALROVO
{
    public enum RunCommitState
    {
        None,
        Prepared,
        Complete,
    }

    public enum RunMigrationPhase
    {
        None,
        Prepared,
        PrefixBuilt,
        Generated,
        Committed,
        Complete,
        Failed
    }

    // 这些枚举值会持久化，禁止重排或复用旧值。
    public enum RunReplicaKind
    {
        LevelSave = 1,
        EndlessSave = 2,
        Shadow = 3,
        Session = 4,
        MigrationTarget = 5,
    }

    public enum RunRecoveryKind
    {
        None,
        Head,
        HighestComplete,
        PreviousCompleteAndRevoke,
    }

    public enum RunRecoveryFailureReason
    {
        None,
        NoCompleteCommit,
        FutureSchema,
        ConflictingGeneration,
        InvalidManifest,
    }

}
