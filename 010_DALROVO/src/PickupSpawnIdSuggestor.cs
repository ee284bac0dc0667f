/*
 * Supplies pickup ids as console completions, limited to arguments carrying the PickupSpawnIdTag
 * from PickupSpawnIdAttribute.
 */
using QFSW.QC;
using System.Collections.Generic;

namespace DALROVO
{
    /// <summary>
    /// Provides pickup ids for Quantum Console commands.
    /// </summary>
    public sealed class PickupSpawnIdSuggestor : BasicCachedQcSuggestor<string>
    {
        protected override bool CanProvideSuggestions(SuggestionContext context, SuggestorOptions options)
        {
            // This tag check keeps pickup ids out of the completions for other arguments.
            return context.HasTag<PickupSpawnIdTag>();
        }

        protected override IQcSuggestion ItemToSuggestion(string pickupId)
        {
            // Passing true completes each id as a single literal.
            return new RawSuggestion(pickupId, true);
        }

        protected override IEnumerable<string> GetItems(SuggestionContext context, SuggestorOptions options)
        {
            return QuantumConsoleSuggestionData.GetPickupSpawnIds();
        }
    }
}
