namespace DALROVO
{
    /// <summary>
    /// Raised on an item's key (its data object or id) when the stat modifiers that apply to that item change.
    /// </summary>
    public sealed class ItemModifiedEvent<TKey> : SubjectEvent<ItemModifiedEvent<TKey>, TKey>
    {
    }
}
