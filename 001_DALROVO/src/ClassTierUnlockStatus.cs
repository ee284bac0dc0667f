/*
 * Five unlock statuses, with InProduction as 0 and the default.
 */
namespace DALROVO
{
    public enum ClassTierUnlockStatus
    {
        InProduction,
        Unlocked,
        ResourceLocked,
        QuestLocked,
        QuestReady,
    }
}
