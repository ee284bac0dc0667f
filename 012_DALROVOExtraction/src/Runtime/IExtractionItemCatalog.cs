namespace DALROVO.Extraction
{
    /// <summary>
    /// Looks item definitions up by id.
    /// </summary>
    public interface IExtractionItemCatalog
    {
        bool TryGetItemDefinition(string definitionId, out ExtractionItemDefinition definition);
    }
}
