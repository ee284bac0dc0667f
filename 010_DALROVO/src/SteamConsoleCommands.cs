/*
 * Provides debug console commands for achievements and leaderboards. Each command first calls
 * TryGetSteamPlatform, which only logs a warning unless the active platform service is named
 * "Steam". The player-count and leaderboard commands also require leaderboard support.
 * UnlockAchievement sends known canonical IDs through the game's own achievement path, and writes
 * Steam directly only for other IDs or when forceSteam is set.
 */
using QFSW.QC;
using UnityEngine;
namespace DALROVO{
    static class SteamConsoleCommands
    {
        [Command]
        static void ResetAllAchievements()
        {
            if (!TryGetSteamPlatform(out var platformService)) return;
            platformService.ResetAllAchievements();
        }

        [Command]
        static void UnlockAchievement([AchievementId] string achievementID, bool forceSteam = false)
        {
            // A null or blank ID is ignored without a warning.
            if (string.IsNullOrWhiteSpace(achievementID)) return;

            if (!forceSteam && POBAchievementCatalog.IsKnownCanonicalId(achievementID))
            {
                // A failed canonical trigger only logs; it does not fall back to Steam, which
                // needs forceSteam=true.
                if (!POBAchievements.TriggerCanonical(achievementID))
                    UnityEngine.Debug.LogWarning($"[SteamConsoleCommands] ZE achievement trigger failed for '{achievementID}'. Use forceSteam=true to write Steam directly.");
                return;
            }

            if (!TryGetSteamPlatform(out var platformService)) return;
            platformService.UnlockAchievement(achievementID);
        }

        [Command]
        static void GetNumberOfCurrentPlayers()
        {
            // The player-count query is gated on leaderboard support, like the leaderboard
            // commands.
            if (!TryGetSteamPlatform(out var platformService, true)) return;
            platformService.GetNumberOfCurrentPlayers();
        }

        [Command]
        static void ClearAllLeaderboardScores()
        {
            if (!TryGetSteamPlatform(out var platformService, true)) return;
            platformService.ClearAllLeaderboardScores();
        }

        [Command]
        static void LeaderboardAudit()
        {
            if (!TryGetSteamPlatform(out var platformService, true)) return;
            platformService.LeaderboardAudit();
        }

        static bool TryGetSteamPlatform(out IPlatformService platform, bool requireLeaderboards = false)
        {
            // The out value is assigned even when the method returns false.
            platform = PlatformServiceFactory.Instance;

            // This is an exact, case-sensitive name check.
            if (platform.PlatformName != "Steam")
            {
                UnityEngine.Debug.LogWarning("Steam platform service is not available.");
                return false;
            }

            // Only callers that pass true need leaderboard support; the achievement commands skip
            // this check.
            if (requireLeaderboards && !platform.SupportsLeaderboards)
            {
                UnityEngine.Debug.LogWarning("Steam leaderboards are not available.");
                return false;
            }

            return true;
        }
    }
}
