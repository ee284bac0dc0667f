namespace DALROVO
{
    /// <summary>
    /// Raised with the new slot index after the active save slot changes.
    /// </summary>
    public sealed class SlotSwitchedEvent : BaseEvent<SlotSwitchedEvent, int>
    {
    }
}
