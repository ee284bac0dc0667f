namespace DALROVO.Extraction
{
    /// <summary>
    /// A world object's request to become an Extraction item: the instance id to use, the item and
    /// quantity, and where it came from.
    /// </summary>
    public sealed class ExtractionPickupAdapterRequest
    {
        public ExtractionPickupAdapterRequest(string itemInstanceId, string definitionId, int quantity, bool canEnterSecureContainer, string sourceKind, string sourceId)
        {
            ItemInstanceId = itemInstanceId;
            DefinitionId = definitionId;
            Quantity = quantity;
            CanEnterSecureContainer = canEnterSecureContainer;
            SourceKind = sourceKind;
            SourceId = sourceId;
        }

        public string ItemInstanceId { get; }
        public string DefinitionId { get; }
        public int Quantity { get; }
        public bool CanEnterSecureContainer { get; }
        public string SourceKind { get; }
        public string SourceId { get; }
    }
}
