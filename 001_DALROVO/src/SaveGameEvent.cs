namespace DALROVO
{
    /// <summary>
    /// Asks every system to write its state into the save.
    /// </summary>
    public sealed class SaveGameEvent : BaseEvent<SaveGameEvent>
    {
    }
}
