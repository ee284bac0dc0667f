namespace DALROVO.Extraction
{
    /// <summary>
    /// Makes the pickup from the item catalog: the definition must exist and the quantity must fit
    /// one stack. The new instance records the request's source.
    /// </summary>
    public sealed class ExtractionCatalogPickupAdapter : IExtractionPickupAdapter
    {
        public bool TryCreatePickup(ExtractionPickupAdapterRequest request, IExtractionItemCatalog catalog, out ExtractionLootPickup pickup)
        {
            pickup = null;
            if (request == null || catalog == null || string.IsNullOrEmpty(request.ItemInstanceId) ||
                !catalog.TryGetItemDefinition(request.DefinitionId, out ExtractionItemDefinition definition))
            {
                return false;
            }

            var item = new ExtractionItemInstance(request.ItemInstanceId, request.DefinitionId, request.Quantity, request.SourceKind, request.SourceId);
            ExtractionItemActionPolicyService.ApplyDefinitionPolicyToInstance(definition, item);
            var candidate = new ExtractionLootPickup(item, definition, request.CanEnterSecureContainer);
            pickup = candidate.IsValid ? candidate : null;
            return pickup != null;
        }
    }
}
