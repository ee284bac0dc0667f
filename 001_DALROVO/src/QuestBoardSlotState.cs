/*
 * Completed aliases Claimable, and both are 2; Empty is the zero default.
 */
namespace DALROVO
{
    public enum QuestBoardSlotState
    {
        Empty,
        Active,
        Claimable,
        Claimed,
        PendingRefill,
        Completed = Claimable,
    }
}
