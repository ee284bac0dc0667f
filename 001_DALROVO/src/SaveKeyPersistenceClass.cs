/*
 * Three enums: the key persistence class, with RunTransactional as the zero default; the hub
 * recovery status; and the hub recovery trigger, with None as 0.
 */
namespace DALROVO
{
    public enum SaveKeyPersistenceClass
    {
        RunTransactional,
        SlotMonotonicIdempotent,
        SlotImmediate
    }

    public enum RunToHubRecoveryStatus
    {
        NotRequired,
        Repaired,
        Failed
    }

    public enum RunToHubRecoveryTrigger
    {
        None,
        TrainingStateInHub,
        LegacyWeeklyUnsupported,
        WeeklyTowerInterrupted
    }

}
