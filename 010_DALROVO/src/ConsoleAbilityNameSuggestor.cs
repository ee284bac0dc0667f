/*
 * Supplies ability ids and player ability names as console completions for arguments tagged
 * through ConsoleAbilityNameAttribute, which supplies ConsoleAbilityNameTag.
 */
using QFSW.QC;
using System.Collections.Generic;

namespace DALROVO
{
    /// <summary>
    /// Provides Quantum Console ability ids/targets for console commands.
    /// </summary>
    public sealed class ConsoleAbilityNameSuggestor : BasicCachedQcSuggestor<string>
    {
        protected override bool CanProvideSuggestions(SuggestionContext context, SuggestorOptions options)
        {
            return context.HasTag<ConsoleAbilityNameTag>();
        }

        protected override IQcSuggestion ItemToSuggestion(string abilityInput)
        {
            // Passing true marks each input as a single literal argument when it is completed.
            return new RawSuggestion(abilityInput, true);
        }

        protected override IEnumerable<string> GetItems(SuggestionContext context, SuggestorOptions options)
        {
            // Ids and names arrive together in one sequence.
            return QuantumConsoleSuggestionData.GetConsoleAbilityInputs();
        }
    }
}
