using System;

namespace DALROVO.Extraction
{
    /// <summary>
    /// One rolled item in a raid container and its place in the reveal order.
    /// </summary>
    [Serializable]
    public sealed class ExtractionContainerLootEntry
    {
        public string EntryId;
        public string DefinitionId;
        public int Quantity;
        public ExtractionItemRarity Rarity;
        public int RevealOrder;
        public bool CanEnterSecureContainer;
        public ExtractionContainerLootEntryState State;
    }
}
