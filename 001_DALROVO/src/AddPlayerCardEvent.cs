namespace DALROVO
{
    /// <summary>
    /// Raised with a card that the player just gained.
    /// </summary>
    public sealed class AddPlayerCardEvent : BaseEvent<AddPlayerCardEvent, CardDataSO>
    {
    }
}
