namespace DALROVO
{
    /// <summary>
    /// Raised with a relic that the player just lost.
    /// </summary>
    public sealed class RemovePlayerRelicEvent : BaseEvent<RemovePlayerRelicEvent, RelicDataSO>
    {
    }
}
