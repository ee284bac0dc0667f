/*
 * Four progress events, from StepCompleted as 0 through Removed as 3.
 */
namespace DALROVO
{
    public enum SequenceProgressType
    {
        StepCompleted,
        Completed,
        Reset,
        Removed
    }
}
