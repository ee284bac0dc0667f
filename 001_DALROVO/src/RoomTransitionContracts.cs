/*
 * Two enums: transition outcome, with Committed as 0, and visual stage, with None, Active and
 * Ended.
 */
using Cysharp.Threading.Tasks;

namespace DALROVO
{
    public enum RoomTransitionOutcome
    {
        Committed,
        Cancelled,
        Failed
    }

    public enum RoomTransitionVisualStage
    {
        None,
        Active,
        Ended
    }

}
