namespace DALROVO
{
    /// <summary>
    /// Asks every system to read its state back from the save. TriggerVersion counts the triggers, so a listener that
    /// registers late can tell that it missed one and replay it.
    /// </summary>
    public sealed class LoadGameEvent : BaseEvent<LoadGameEvent>
    {
        public static int TriggerVersion { get; private set; }

        public new static void Trigger()
        {
            TriggerVersion++;
            BaseEvent<LoadGameEvent>.Trigger();
        }
    }
}
