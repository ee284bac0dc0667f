/*
 * Supplies spawned-pickup target names as console completions, only where an argument carries
 * PickupSpawnTargetNameTag.
 */
using QFSW.QC;
using System.Collections.Generic;

namespace DALROVO
{
    /// <summary>
    /// Provides spawned-pickup target name suggestions for Quantum Console commands.
    /// </summary>
    public sealed class PickupSpawnTargetNameSuggestor : BasicCachedQcSuggestor<string>
    {
        protected override bool CanProvideSuggestions(SuggestionContext context, SuggestorOptions options)
        {
            // Returning false means this suggestor adds nothing for that argument.
            return context.HasTag<PickupSpawnTargetNameTag>();
        }

        protected override IQcSuggestion ItemToSuggestion(string target)
        {
            // Passing true completes each target name as one literal.
            return new RawSuggestion(target, true);
        }

        protected override IEnumerable<string> GetItems(SuggestionContext context, SuggestorOptions options)
        {
            // Targets come from the shared suggestion data, like the ability and pickup id lists.
            return QuantumConsoleSuggestionData.GetPickupSpawnTargets();
        }
    }
}
