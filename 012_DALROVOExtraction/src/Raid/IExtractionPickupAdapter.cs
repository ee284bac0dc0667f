namespace DALROVO.Extraction
{
    /// <summary>
    /// Turns a pickup request into an item the raid inventory can take.
    /// </summary>
    public interface IExtractionPickupAdapter
    {
        bool TryCreatePickup(ExtractionPickupAdapterRequest request, IExtractionItemCatalog catalog, out ExtractionLootPickup pickup);
    }
}
