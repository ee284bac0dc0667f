/*
 * One weighted row of a loot roll table: the item definition id, its weight, the quantity and
 * whether it may enter the secure container. The constructor copies the values unchecked.
 */
using System;

namespace DALROVO.Extraction
{
    [Serializable]
    public sealed class ExtractionLootTableEntry
    {
        public string DefinitionId;
        public int Weight;
        public int Quantity;
        public bool CanEnterSecureContainer;

        public ExtractionLootTableEntry(string definitionId, int weight, int quantity, bool canEnterSecureContainer)
        {
            DefinitionId = definitionId;
            Weight = weight;
            Quantity = quantity;
            CanEnterSecureContainer = canEnterSecureContainer;
        }
    }
}
