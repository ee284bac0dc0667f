namespace DALROVO
{
    /// <summary>
    /// Asks the player to read its run state (buffs, vitals) back from the save. TriggerVersion counts the triggers, so a listener that
    /// registers late can tell that it missed one and replay it.
    /// </summary>
    public sealed class LoadPlayerEvent : BaseEvent<LoadPlayerEvent>
    {
        public static int TriggerVersion { get; private set; }

        public new static void Trigger()
        {
            TriggerVersion++;
            BaseEvent<LoadPlayerEvent>.Trigger();
        }
    }
}
