/*
 * Pairs an item instance with its definition for a raid pickup. IsValid decides whether the pair
 * can be used.
 */
namespace DALROVO.Extraction
{
    /// <summary>
    /// An item ready to be picked up in a raid, with its definition.
    /// </summary>
    public sealed class ExtractionLootPickup
    {
        public ExtractionLootPickup(ExtractionItemInstance item, ExtractionItemDefinition definition, bool canEnterSecureContainer)
        {
            Item = item;
            Definition = definition;
            CanEnterSecureContainer = canEnterSecureContainer;
        }

        public ExtractionItemInstance Item { get; }
        public ExtractionItemDefinition Definition { get; }
        public bool CanEnterSecureContainer { get; }

        /// <summary>
        /// The definition ids must be equal, and the quantity must lie between 1 and MaxStack
        /// inclusive. For example, with MaxStack 5, quantities 1 to 5 pass, while 0 and 6 fail.
        /// </summary>
        public bool IsValid =>
            Item != null && Definition != null &&
            !string.IsNullOrEmpty(Item.InstanceId) &&
            Item.DefinitionId == Definition.DefinitionId &&
            Item.Quantity > 0 && Item.Quantity <= Definition.MaxStack;
    }
}
