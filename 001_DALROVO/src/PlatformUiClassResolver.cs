/*
 * Picks the UI class (Mobile, SteamDeck or Desktop) from the mobile-platform flag, a command-line
 * override and the Steam Deck flag. Listeners can react through Refreshed. Current recomputes the
 * class on every read, while Refresh reads it once and broadcasts the result.
 */
using System;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Resolves the run-time UI class used to choose platform-specific prefab variants.
    /// </summary>
    public static class PlatformUiClassResolver
    {
        private const string DesktopOverride = "--pob-ui-profile=desktop";
        private const string SteamDeckOverride = "--pob-ui-profile=steamdeck";
        private const string MobileOverride = "--pob-ui-profile=mobile";

        public static event Action<PlatformUiClass> Refreshed;

        /// <summary>
        /// Re-reads the command line and platform flags each time it is accessed.
        /// </summary>
        public static PlatformUiClass Current => Resolve(
            System.Environment.GetCommandLineArgs(),
            Application.isMobilePlatform,
            PlatformServiceFactory.Instance.IsSteamDeck);

        public static PlatformUiClass Resolve(bool isMobilePlatform, bool isSteamDeck)
        {
            if (isMobilePlatform)
                return PlatformUiClass.Mobile;
            return isSteamDeck ? PlatformUiClass.SteamDeck : PlatformUiClass.Desktop;
        }

        /// <summary>
        /// A mobile platform always gives Mobile. Otherwise the first override argument found wins,
        /// and failing that the Steam Deck flag decides. Matching is exact but case-insensitive, so
        /// "--POB-UI-PROFILE=STEAMDECK" forces SteamDeck on a desktop. Null args count as none.
        /// </summary>
        public static PlatformUiClass Resolve(string[] commandLineArgs, bool isMobilePlatform, bool isSteamDeck)
        {
            if (isMobilePlatform)
                return PlatformUiClass.Mobile;

            var args = commandLineArgs ?? Array.Empty<string>();
            foreach (string arg in args)
            {
                if (string.Equals(arg, DesktopOverride, StringComparison.OrdinalIgnoreCase))
                    return PlatformUiClass.Desktop;
                if (string.Equals(arg, SteamDeckOverride, StringComparison.OrdinalIgnoreCase))
                    return PlatformUiClass.SteamDeck;
                if (string.Equals(arg, MobileOverride, StringComparison.OrdinalIgnoreCase))
                    return PlatformUiClass.Mobile;
            }

            return Resolve(false, isSteamDeck);
        }

        /// <summary>
        /// Subscribed controllers reapply their layout with the class returned here.
        /// </summary>
        public static PlatformUiClass Refresh()
        {
            PlatformUiClass uiClass = Current;
            Refreshed?.Invoke(uiClass);
            return uiClass;
        }
    }
}
