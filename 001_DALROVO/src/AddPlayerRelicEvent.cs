namespace DALROVO
{
    /// <summary>
    /// Raised with a relic that the player just gained.
    /// </summary>
    public sealed class AddPlayerRelicEvent : BaseEvent<AddPlayerRelicEvent, RelicDataSO>
    {
    }
}
