using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// What a cost payment took, stack by stack, so it can be given back exactly: the amount taken
    /// and, for a stack used up entirely, the instance, its location and grid placement.
    /// </summary>
    public sealed class ExtractionCostConsumptionReceipt
    {
        public sealed class Entry
        {
            public string ItemInstanceId;
            public int Quantity;
            public ExtractionItemInstance RemovedItem;
            public ExtractionOwnershipEntry RemovedOwnership;
            public ExtractionItemPlacement RemovedPlacement;
        }

        public List<Entry> Entries { get; } = new List<Entry>();
    }
}
