namespace DALROVO
{
    /// <summary>
    /// Raised with the number of the endless cycle that was just completed.
    /// </summary>
    public sealed class EndlessCycleCompletedEvent : BaseEvent<EndlessCycleCompletedEvent, int>
    {
    }
}
