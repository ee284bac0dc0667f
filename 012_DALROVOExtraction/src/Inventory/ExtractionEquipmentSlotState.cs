using System;

namespace DALROVO.Extraction
{
    /// <summary>
    /// One filled equipment slot and the receipt of the effect its item applied.
    /// </summary>
    [Serializable]
    public sealed class ExtractionEquipmentSlotState
    {
        public string SlotId;
        public string ItemInstanceId;
        public string EffectReceiptId;

        public ExtractionEquipmentSlotState()
        {
        }

        public ExtractionEquipmentSlotState(string slotId, string itemInstanceId, string effectReceiptId)
        {
            SlotId = slotId;
            ItemInstanceId = itemInstanceId;
            EffectReceiptId = effectReceiptId;
        }
    }
}
