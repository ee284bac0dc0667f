namespace DALROVO
{
    /// <summary>
    /// Raised with the slot index after a save slot's files are deleted. Listeners are independent, so one that throws
    /// doesn't keep the others from hearing of the deletion.
    /// </summary>
    public sealed class SlotDeletedEvent : BaseEvent<SlotDeletedEvent, int>
    {
        public static void TriggerSafely(int slotIndex)
        {
            POBEventManager.TriggerSafely<SlotDeletedEvent, int>(slotIndex);
        }
    }
}
