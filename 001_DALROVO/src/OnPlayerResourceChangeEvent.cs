namespace DALROVO
{
    /// <summary>
    /// Raised with a player resource and the amount by which it changed.
    /// </summary>
    public sealed class OnPlayerResourceChangeEvent : BaseEvent<OnPlayerResourceChangeEvent, (ResourceType type, int amount)>
    {
    }
}
