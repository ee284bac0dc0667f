namespace DALROVO
{
    /// <summary>
    /// Raised when a modifier that applies to every item changes.
    /// </summary>
    public sealed class ItemGlobalModifiedEvent : BaseEvent<ItemGlobalModifiedEvent>
    {
    }
}
