// Stand-in for Steamworks.NET (Steamworks): the Steam client API. No Steam client runs here, so
// SteamAPI.Init fails and every call that would ask the client throws as Steamworks.NET does when
// it is not initialized. Nothing reports a user, an ownership, a stat or an achievement.
using System;

namespace Steamworks
{
    public static class SteamAPI
    {
        public static bool Init() => false;
        /// <summary>Dispatches pending callbacks; with no client none ever arrive.</summary>
        public static void RunCallbacks() { }
    }

    internal static class SteamClient
    {
        /// <summary>
        /// Each client call in these stubs goes through here first, so the values they return and
        /// the out arguments they set never reach a caller; Steamworks.NET throws this only while
        /// the API is not initialized, and here Init never succeeds.
        /// </summary>
        internal static void Require() => throw new InvalidOperationException("Steamworks is not initialized.");
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() { SteamClient.Require(); return default; }
    }

    public static class SteamFriends
    {
        public static string GetPersonaName() { SteamClient.Require(); return null; }
        public static string GetFriendPersonaName(CSteamID steamIDFriend) { SteamClient.Require(); return null; }
    }

    public static class SteamApps
    {
        public static bool BIsSubscribedApp(AppId_t appID) { SteamClient.Require(); return false; }
        public static int GetAppBuildId() { SteamClient.Require(); return 0; }
    }

    public static class SteamUtils
    {
        public static bool IsSteamRunningOnSteamDeck() { SteamClient.Require(); return false; }
        public static AppId_t GetAppID() { SteamClient.Require(); return default; }
        public static uint GetServerRealTime() { SteamClient.Require(); return 0; }
        public static bool IsAPICallCompleted(SteamAPICall_t hSteamAPICall, out bool pbFailed) { pbFailed = true; SteamClient.Require(); return false; }
        public static bool ShowFloatingGamepadTextInput(EFloatingGamepadTextInputMode eKeyboardMode, int nTextFieldXPosition, int nTextFieldYPosition, int nTextFieldWidth, int nTextFieldHeight) { SteamClient.Require(); return false; }
    }

    public static class SteamUserStats
    {
        public static bool RequestCurrentStats() { SteamClient.Require(); return false; }
        public static bool StoreStats() { SteamClient.Require(); return false; }
        public static bool ResetAllStats(bool bAchievementsToo) { SteamClient.Require(); return false; }
        public static uint GetNumAchievements() { SteamClient.Require(); return 0; }
        public static string GetAchievementName(uint iAchievement) { SteamClient.Require(); return null; }
        public static bool GetAchievement(string pchName, out bool pbAchieved) { pbAchieved = false; SteamClient.Require(); return false; }
        public static bool SetAchievement(string pchName) { SteamClient.Require(); return false; }
        public static SteamAPICall_t GetNumberOfCurrentPlayers() { SteamClient.Require(); return default; }
        public static SteamAPICall_t FindLeaderboard(string pchLeaderboardName) { SteamClient.Require(); return default; }
        public static SteamAPICall_t FindOrCreateLeaderboard(string pchLeaderboardName, ELeaderboardSortMethod eLeaderboardSortMethod, ELeaderboardDisplayType eLeaderboardDisplayType) { SteamClient.Require(); return default; }
        public static ELeaderboardSortMethod GetLeaderboardSortMethod(SteamLeaderboard_t hSteamLeaderboard) { SteamClient.Require(); return default; }
        public static SteamAPICall_t UploadLeaderboardScore(SteamLeaderboard_t hSteamLeaderboard, ELeaderboardUploadScoreMethod eLeaderboardUploadScoreMethod, int nScore, int[] pScoreDetails, int cScoreDetailsCount) { SteamClient.Require(); return default; }
        public static SteamAPICall_t DownloadLeaderboardEntries(SteamLeaderboard_t hSteamLeaderboard, ELeaderboardDataRequest eLeaderboardDataRequest, int nRangeStart, int nRangeEnd) { SteamClient.Require(); return default; }
        public static SteamAPICall_t DownloadLeaderboardEntriesForUsers(SteamLeaderboard_t hSteamLeaderboard, CSteamID[] prgUsers, int cUsers) { SteamClient.Require(); return default; }
        public static bool GetDownloadedLeaderboardEntry(SteamLeaderboardEntries_t hSteamLeaderboardEntries, int index, out LeaderboardEntry_t pLeaderboardEntry, int[] pDetails, int cDetailsMax) { pLeaderboardEntry = default; SteamClient.Require(); return false; }
    }
}
