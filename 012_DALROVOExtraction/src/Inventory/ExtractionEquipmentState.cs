using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// The filled equipment slots, at most one per slot id, and the effect receipts already
    /// applied for them.
    /// </summary>
    [Serializable]
    public sealed class ExtractionEquipmentState
    {
        public List<ExtractionEquipmentSlotState> Slots = new List<ExtractionEquipmentSlotState>();
        public List<string> AppliedReceiptIds = new List<string>();

        public bool TryGetItem(string slotId, out string itemInstanceId)
        {
            ExtractionEquipmentSlotState slot = Slots.Find(s => s != null && s.SlotId == slotId && !string.IsNullOrEmpty(s.ItemInstanceId));
            itemInstanceId = slot?.ItemInstanceId;
            return slot != null;
        }
    }
}
