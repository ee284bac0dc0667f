namespace DALROVO
{
    /// <summary>
    /// Raised with a card that the player just lost.
    /// </summary>
    public sealed class RemovePlayerCardEvent : BaseEvent<RemovePlayerCardEvent, CardDataSO>
    {
    }
}
