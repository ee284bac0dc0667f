/*
 * Supplies ability mode strings as console completions, but only for arguments carrying the
 * ConsoleAbilityModeTag that ConsoleAbilityModeAttribute attaches.
 */
using QFSW.QC;
using System.Collections.Generic;

namespace DALROVO
{
    /// <summary>
    /// Provides ability modes for Quantum Console commands.
    /// </summary>
    public sealed class ConsoleAbilityModeSuggestor : BasicCachedQcSuggestor<string>
    {
        protected override bool CanProvideSuggestions(SuggestionContext context, SuggestorOptions options)
        {
            // Without that tag, no modes are suggested for the argument.
            return context.HasTag<ConsoleAbilityModeTag>();
        }

        protected override IQcSuggestion ItemToSuggestion(string mode)
        {
            return new RawSuggestion(mode, true);
        }

        protected override IEnumerable<string> GetItems(SuggestionContext context, SuggestorOptions options)
        {
            // The mode list comes from the shared suggestion data class.
            return QuantumConsoleSuggestionData.GetConsoleAbilityModes();
        }
    }
}
