/*
 * Holds one exchange rate: how many of an extraction item are paid and how much of a named
 * mainline resource is received. The constructor copies every value unchecked, and IsValid is the
 * only check.
 */
using System;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Trades an extraction item for a mainline resource.
    /// </summary>
    [Serializable]
    public sealed class ExtractionMetaExchangeDefinition
    {
        public string ExchangeId;
        public string ExtractionItemDefinitionId;
        public int ExtractionQuantity;
        public string MainlineResourceName;
        public int MainlineQuantity;

        public ExtractionMetaExchangeDefinition(string exchangeId, string extractionItemDefinitionId, int extractionQuantity, string mainlineResourceName, int mainlineQuantity)
        {
            ExchangeId = exchangeId;
            ExtractionItemDefinitionId = extractionItemDefinitionId;
            ExtractionQuantity = extractionQuantity;
            MainlineResourceName = mainlineResourceName;
            MainlineQuantity = mainlineQuantity;
        }

        /// <summary>
        /// Every id and name must be non-blank and both quantities at least 1. For example, 3 items
        /// for 0 of the resource is rejected, and so is 0 items for 5.
        /// </summary>
        public bool IsValid =>
            !string.IsNullOrWhiteSpace(ExchangeId) && !string.IsNullOrWhiteSpace(ExtractionItemDefinitionId) &&
            !string.IsNullOrWhiteSpace(MainlineResourceName) && ExtractionQuantity > 0 && MainlineQuantity > 0;
    }
}
