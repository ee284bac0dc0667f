/*
 * Console commands to print or clear the Hub navigation state kept by HubNavigationService.
 * "pob-hub-nav" takes an action argument and sends it to the same two methods that are also
 * registered as separate subcommands.
 */
using QFSW.QC;

namespace DALROVO
{
    internal static class HubNavigationConsoleCommands
    {
        private enum HubNavigationAction
        {
            /// <summary>
            /// Member names are lowercase to match the subcommand words in the command names below.
            /// </summary>
            state,
            clear
        }

        [Command("pob-hub-nav", "Inspect or clear persisted Hub navigation state.", MonoTargetType.Single)]
        static string Run(HubNavigationAction action = HubNavigationAction.state)
        {
            // Only clear triggers a reset. The default, and any other value, prints the loaded
            // state.
            return action switch
            {
                HubNavigationAction.clear => Clear(),
                _ => State(),
            };
        }

        [Command("pob-hub-nav state", "Print persisted Hub navigation state.", QFSW.QC.MonoTargetType.Single)]
        static string State()
        {
            return HubNavigationService.FormatDebugState(HubNavigationService.Load());
        }

        [Command("pob-hub-nav clear", "Clear persisted Hub navigation state and remove its save key.", QFSW.QC.MonoTargetType.Single)]
        static string Clear()
        {
            HubNavigationService.ClearAndFlush();
            return "Hub navigation state cleared.";
        }
    }
}
