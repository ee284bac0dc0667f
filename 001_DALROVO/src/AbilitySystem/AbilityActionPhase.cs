/*
 * Action phases with explicit values; value 1 is unused, and Committed is 5.
 */
namespace DALROVO.AbilitySystem
{
    public enum AbilityActionPhase
    {
        Started = 0,
        Committed = 5,
        Finished = 2,
        Canceled = 3,
        Interrupted = 4
    }
}
