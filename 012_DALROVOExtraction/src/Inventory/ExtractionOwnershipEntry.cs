using System;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Which container holds an item, with an optional sub-location (e.g. "base-equipment") and
    /// location id (e.g. a slot id).
    /// </summary>
    [Serializable]
    public sealed class ExtractionOwnershipEntry
    {
        public string ItemInstanceId;
        public ExtractionInventoryContainerType Container;
        public string LocationSubtype;
        public string LocationId;
    }
}
