/*
 * Runs the Steam side of the platform service: achievements, leaderboards, the Steam Deck floating
 * keyboard, diagnostics and server time. Readiness is checked through IsSteamReady, and any
 * exception from the Steamworks layer sets a session-wide flag, after which calls fall back or
 * return early. Achievement unlocks are queued in pendingAchievementUnlocks and written only after
 * a stats request succeeds and OnUserStatsReceived has loaded the schema, with at most one
 * automatic stats refresh per failure chain. Leaderboard reads resolve handles through
 * FindOrCreateLeaderboard with a name-keyed handle cache and a 30-second result cache.
 * Weekly-challenge methods keep their own handle map and await Steam call results by pumping
 * callbacks each frame.
 */
using Cysharp.Threading.Tasks;
using DALROVO;
using DALROVO.POBUtilities;
using System;
using System.Collections.Generic;
using Steamworks;
using TelnoLio.Core;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace DALROVO.Platform.Steam
{
    public sealed class SteamPlatformService : IPlatformService
    {
        /// <summary>
        /// Set once the first pass of Initialize has created the player-count call result and the
        /// achievement sink, so that pass never repeats.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// True while a RequestCurrentStats call is outstanding; TryInitializeSteamStats checks it
        /// so no second request is sent before OnUserStatsReceived clears it.
        /// </summary>
        private bool steamStatsInitializing;
        /// <summary>
        /// True only after a successful stats callback has filled the achievement sets;
        /// FlushPendingAchievementUnlocks writes nothing while it is false.
        /// </summary>
        private bool steamStatsInitialized;
        /// <summary>
        /// Limits the automatic stats refresh to one per failure chain:
        /// RetryPendingAchievementUnlocksOnce sets it, and a clean flush, an unload or a reset
        /// clears it.
        /// </summary>
        private bool steamStatsRetryRequested;
        /// <summary>
        /// Set by DisableSteamForSession after any Steam exception; no code in this class sets it
        /// back to false, so once set every readiness check returns false for the life of this
        /// instance.
        /// </summary>
        private bool steamUnavailable;
        /// <summary>
        /// Bound to OnPlayers; GetNumberOfCurrentPlayers reuses this one object for each request
        /// and skips the request while it is null.
        /// </summary>
        private CallResult<NumberOfCurrentPlayers_t> crPlayers;
        /// <summary>
        /// Held in fields so the registrations stay alive; Initialize creates each at most once,
        /// and only after Steam reports ready.
        /// </summary>
        private Callback<FloatingGamepadTextInputDismissed_t> floatingGamepadTextInputDismissed;
        private Callback<UserStatsReceived_t> userStatsReceived;
        private Callback<UserStatsUnloaded_t> userStatsUnloaded;
        private SteamAchievementSink achievementSink;
        /// <summary>
        /// Seconds of Time.unscaledTime a resultCache entry stays valid; an entry written at 100 s
        /// is served while the clock reads under 130 s and is refetched from 130 s on.
        /// </summary>
        private const float ResultCacheTTL = 30f;
        /// <summary>
        /// Passed only to BIsSubscribedApp in AppendDiagnostics, so only that diagnostic line
        /// depends on it.
        /// </summary>
        private const uint AppIdPlaceholder = 0u;

        /// <summary>
        /// Re-evaluated on every read, so it turns false as soon as Steam drops or the session flag
        /// is set.
        /// </summary>
        public bool IsInitialized => IsSteamReady();
        public bool SupportsLeaderboards => IsInitialized;
        public bool IsSteamDeck
        {
            get
            {
                if (!IsSteamReady())
                {
                    return false;
                }

                // Any exception from the Steam query disables Steam for the whole session, not
                // just this read.
                try
                {
                    return SteamUtils.IsSteamRunningOnSteamDeck();
                }
                catch (Exception ex)
                {
                    DisableSteamForSession(ex);
                }

                return false;
            }
        }
        /// <summary>
        /// Carries IsSteamDeck's exception handling, so reading it can also disable Steam for the
        /// session.
        /// </summary>
        public bool SupportsFloatingGamepadTextInput => IsSteamDeck;
        public string PlatformName => "Steam";
        /// <summary>
        /// Raised from the Steam dismiss callback, which exists only after Initialize has run while
        /// Steam was ready.
        /// </summary>
        public event Action FloatingGamepadTextInputDismissed;

        public void Initialize()
        {
            // Once Steam has been disabled nothing here runs again, including the sink setup if it
            // had not happened yet.
            if (steamUnavailable)
            {
                return;
            }

            try
            {
                // The player-count call result and the sink are set up even when Steam is not
                // ready yet, so unlocks can queue before Steam comes up.
                if (!initialized)
                {
                    crPlayers = CallResult<NumberOfCurrentPlayers_t>.Create(OnPlayers);
                    initialized = true;
                    // The achievement manager's unlocks go to the sink, which queues them until
                    // Steam is ready. Its InitializeAsync calls Initialize again, which skips this
                    // block now that initialized is set.
                    achievementSink = new SteamAchievementSink();
                    EventManager.Subscribe<string>("Achievement.Unlocked", achievementSink.Unlock);
                    achievementSink.InitializeAsync().Forget();
                }

                // Callbacks are registered only once Steam reports ready; the ??= lets later calls
                // fill in any still missing without duplicating existing registrations.
                if (IsSteamReady())
                {
                    floatingGamepadTextInputDismissed ??= Callback<FloatingGamepadTextInputDismissed_t>.Create(
                        OnFloatingGamepadTextInputDismissed);
                    userStatsReceived ??= Callback<UserStatsReceived_t>.Create(OnUserStatsReceived);
                    userStatsUnloaded ??= Callback<UserStatsUnloaded_t>.Create(OnUserStatsUnloaded);
                }

                // Runs on every call, so each Initialize also retries the stats request when it is
                // neither done nor in flight.
                TryInitializeSteamStats();
            }
            catch (Exception ex)
            {
                // A failure anywhere in setup marks Steam unavailable for the session; initialized
                // may already be true by then.
                DisableSteamForSession(ex);
            }
        }

        public void AppendDiagnostics(System.Text.StringBuilder sb)
        {
            // A null builder is ignored rather than throwing.
            if (sb == null)
            {
                return;
            }

            // These properties go through IsSteamReady and IsSteamDeck, so an exception there can
            // disable Steam while the report is being built.
            sb.AppendLine($"platform_name: {PlatformName}");
            sb.AppendLine($"platform_initialized: {IsInitialized}");
            sb.AppendLine($"platform_supports_leaderboards: {SupportsLeaderboards}");
            sb.AppendLine($"platform_is_steam_deck: {IsSteamDeck}");
            sb.AppendLine($"platform_supports_floating_gamepad_text_input: {SupportsFloatingGamepadTextInput}");

            bool steamReady = IsSteamReady();
            sb.AppendLine($"steam_initialized: {steamReady}");
            sb.AppendLine($"steam_stats_initialized: {steamStatsInitialized}");
            // The schema count stays zero until a successful stats callback has run
            // InitAchievements, while the pending count includes unlocks queued before Steam was
            // ready.
            sb.AppendLine($"steam_achievement_schema_count: {availableAchievements.Count}");
            sb.AppendLine($"steam_achievement_pending_unlocks: {pendingAchievementUnlocks.Count}");

            // Identity keys are still written with empty values when Steam is not ready, so the
            // report has the same keys either way.
            if (!steamReady)
            {
                sb.AppendLine("steam_id:");
                sb.AppendLine("persona_name:");
                sb.AppendLine("is_subscribed_app:");
                sb.AppendLine("app_build_id:");
                sb.AppendLine("steam_status: not_initialized");
                return;
            }

            try
            {
                sb.AppendLine($"steam_id: {SteamUser.GetSteamID()}");
                sb.AppendLine($"persona_name: {SteamFriends.GetPersonaName()}");
                sb.AppendLine($"is_subscribed_app: {SteamApps.BIsSubscribedApp(new AppId_t(AppIdPlaceholder))}");
                sb.AppendLine($"app_build_id: {SteamApps.GetAppBuildId()}");
                sb.AppendLine($"is_steam_deck: {SteamUtils.IsSteamRunningOnSteamDeck()}");
            }
            catch (Exception ex)
            {
                // A Steam error ends the identity section early and goes into the report instead
                // of being thrown; lines already appended remain.
                sb.AppendLine($"steam_diagnostics_error: {ex.GetType().Name}: {ex.Message}");
            }
        }

        public string GetPersonaName(string fallbackName)
        {
            if (IsSteamReady())
            {
                try
                {
                    string personaName = SteamFriends.GetPersonaName();
                    // A blank persona from Steam falls through to the fallback, same as an error;
                    // errors here only log and do not disable Steam.
                    if (!string.IsNullOrWhiteSpace(personaName))
                    {
                        return personaName;
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[SteamPlatformService] Failed to read Steam persona name: {ex.Message}");
                }
            }

            // A null or whitespace-only fallback yields "Player"; any other fallback, such as
            // "Guest", is returned as given.
            return string.IsNullOrWhiteSpace(fallbackName) ? "Player" : fallbackName;
        }

        public bool TryShowFloatingGamepadTextInput(PlatformTextInputRequest request)
        {
            // Initialize runs first so the dismiss callback is registered before the keyboard
            // opens, letting FloatingGamepadTextInputDismissed fire when it closes.
            Initialize();
            if (!SupportsFloatingGamepadTextInput)
            {
                return false;
            }

            try
            {
                // Returns Steam's own result; the request's position and size pass through
                // unchanged.
                return SteamUtils.ShowFloatingGamepadTextInput(
                    ToSteamTextInputMode(request.Mode),
                    request.X,
                    request.Y,
                    request.Width,
                    request.Height);
            }
            catch (Exception ex)
            {
                // An exception disables Steam for the session and the method reports false.
                DisableSteamForSession(ex);
            }

            return false;
        }

        private static EFloatingGamepadTextInputMode ToSteamTextInputMode(PlatformTextInputMode mode)
        {
            // SingleLine and any value not listed map to Steam's single-line mode.
            switch (mode)
            {
                case PlatformTextInputMode.MultipleLines:
                    return EFloatingGamepadTextInputMode.k_EFloatingGamepadTextInputModeModeMultipleLines;
                case PlatformTextInputMode.Email:
                    return EFloatingGamepadTextInputMode.k_EFloatingGamepadTextInputModeModeEmail;
                case PlatformTextInputMode.Numeric:
                    return EFloatingGamepadTextInputMode.k_EFloatingGamepadTextInputModeModeNumeric;
                default:
                    return EFloatingGamepadTextInputMode.k_EFloatingGamepadTextInputModeModeSingleLine;
            }
        }

        private void OnFloatingGamepadTextInputDismissed(FloatingGamepadTextInputDismissed_t data)
        {
            FloatingGamepadTextInputDismissed?.Invoke();
        }

        private bool IsSteamReady()
        {
            // Checked first so that, after a failure, SteamManager is not touched again.
            if (steamUnavailable)
            {
                return false;
            }

            try
            {
                return SteamManager.Initialized;
            }
            catch (Exception ex)
            {
                DisableSteamForSession(ex);
                return false;
            }
        }

        private void DisableSteamForSession(Exception ex)
        {
            // Only the first failure is logged; later exceptions are dropped without a message.
            if (steamUnavailable)
            {
                return;
            }

            steamUnavailable = true;
            Debug.LogWarning($"[SteamPlatformService] Steam platform disabled for this session: {ex.Message}");
        }

        private void TryInitializeSteamStats()
        {
            // Skips when stats are loaded, a request is outstanding, or Steam is not ready, so
            // callers can invoke this freely.
            if (steamStatsInitialized || steamStatsInitializing || !IsSteamReady())
            {
                return;
            }

            // Set before the request so a re-entrant call sees it as outstanding;
            // OnUserStatsReceived clears it when Steam answers.
            steamStatsInitializing = true;
            try
            {
                // A false return means no callback will come, so the in-flight flag is cleared
                // here to let the next Initialize or unlock try again; queued unlocks stay in
                // pendingAchievementUnlocks.
                if (!SteamUserStats.RequestCurrentStats())
                {
                    steamStatsInitializing = false;
                    Debug.LogWarning("[SteamPlatformService] Steam rejected the current-stats request; pending achievement unlocks remain queued.");
                }
            }
            catch (Exception ex)
            {
                steamStatsInitializing = false;
                DisableSteamForSession(ex);
            }
        }

        private void OnUserStatsReceived(UserStatsReceived_t data)
        {
            // This callback also fires for other games and users; only this app's stats for the
            // signed-in user are handled.
            if (data.m_nGameID != new CGameID(SteamUtils.GetAppID()).m_GameID ||
                data.m_steamIDUser != SteamUser.GetSteamID())
            {
                return;
            }

            // Any answer for this user ends the outstanding request, success or not.
            steamStatsInitializing = false;
            // A failed load triggers one refresh; if the refresh already happened,
            // RetryPendingAchievementUnlocksOnce only logs and the queue waits.
            if (data.m_eResult != EResult.k_EResultOK)
            {
                steamStatsInitialized = false;
                Debug.LogWarning($"[SteamPlatformService] Steam stats request failed with {data.m_eResult}.");
                RetryPendingAchievementUnlocksOnce();
                return;
            }

            // The schema and unlocked sets are rebuilt before steamStatsInitialized is set,
            // because the flush that follows checks pending IDs against them.
            InitAchievements();
            steamStatsInitialized = true;
            // A flush that still has work gets one more stats refresh; a clean flush re-arms the
            // retry for the next failure.
            if (FlushPendingAchievementUnlocks())
            {
                RetryPendingAchievementUnlocksOnce();
            }
            else
            {
                steamStatsRetryRequested = false;
            }
        }

        private void OnUserStatsUnloaded(UserStatsUnloaded_t data)
        {
            // Only an unload for the current user matters.
            if (data.m_steamIDUser != SteamUser.GetSteamID())
            {
                return;
            }

            // Cached schema and unlock state are dropped and all stats flags reset, so the next
            // successful stats callback rebuilds everything.
            availableAchievements.Clear();
            unlockedAchievements.Clear();
            steamStatsInitialized = false;
            steamStatsInitializing = false;
            steamStatsRetryRequested = false;
            // A new request is made right away only when unlocks are waiting; otherwise the next
            // Initialize requests stats.
            if (pendingAchievementUnlocks.Count > 0)
            {
                TryInitializeSteamStats();
            }
        }

        /// <summary>
        /// The first call runs the full Initialize. Later calls run it again, which registers any
        /// callbacks still missing and retries the stats request.
        /// </summary>
        private void EnsureInitialized()
        {
            // After Steam is disabled this does nothing, and callers go straight to their own
            // readiness checks.
            if (steamUnavailable)
            {
                return;
            }

            if (!initialized)
            {
                Initialize();
                return;
            }

            Initialize();
        }

        private static void OnPlayers(NumberOfCurrentPlayers_t data, bool ioFailure)
        {
            // Only failure is reported; a successful count is not stored or passed on anywhere in
            // this class.
            if (ioFailure || data.m_bSuccess == 0)
            {
                Debug.LogWarning("获取玩家数失败或 IO 错误");
                return;
            }
        }

        private void InitAchievements()
        {
            if (IsSteamReady())
            {
                // Both sets are rebuilt from scratch, so an achievement that Steam now reports as
                // locked drops out of unlockedAchievements.
                availableAchievements.Clear();
                unlockedAchievements.Clear();
                uint achievementCount = SteamUserStats.GetNumAchievements();
                // Walks every index in Steam's schema; a count of 3 reads names at 0, 1 and 2.
                for (uint i = 0; i < achievementCount; i++)
                {
                    string achievementId = SteamUserStats.GetAchievementName(i);
                    // An empty name is skipped and never enters availableAchievements.
                    if (string.IsNullOrEmpty(achievementId))
                    {
                        continue;
                    }

                    availableAchievements.Add(achievementId);
                    // Counts as unlocked only when the read succeeds and reports true; a failed
                    // read leaves it out of unlockedAchievements.
                    if (SteamUserStats.GetAchievement(achievementId, out bool unlocked) && unlocked)
                    {
                        unlockedAchievements.Add(achievementId);
                    }
                }
            }
        }

        private bool FlushPendingAchievementUnlocks()
        {
            // Returns false when stats are not loaded or nothing is queued; true means some IDs
            // remain that a stats refresh might clear.
            if (!steamStatsInitialized || pendingAchievementUnlocks.Count == 0)
            {
                return false;
            }

            // Iterates a copy because IDs are removed from pendingAchievementUnlocks inside the
            // loop.
            List<string> pendingIds = new List<string>(pendingAchievementUnlocks);
            List<string> localIdsToStore = new List<string>();
            List<string> missingLocalIds = new List<string>();
            bool retryNeeded = false;

            // For example, pending {A, B, C} where A is not in the schema, B is already unlocked
            // and C sets and stores fine leaves the queue empty and returns false.
            foreach (string achievementID in pendingIds)
            {
                // IDs missing from the schema leave the queue for good;
                // reportedUnavailableAchievements makes sure each is named in the warning only
                // once.
                if (!availableAchievements.Contains(achievementID))
                {
                    pendingAchievementUnlocks.Remove(achievementID);
                    if (reportedUnavailableAchievements.Add(achievementID))
                    {
                        missingLocalIds.Add(achievementID);
                    }
                    continue;
                }

                // A failed read keeps the ID queued and asks for a retry.
                if (!SteamUserStats.GetAchievement(achievementID, out bool unlocked))
                {
                    retryNeeded = true;
                    continue;
                }

                // Already unlocked on Steam, so nothing is written; only local bookkeeping
                // changes.
                if (unlocked)
                {
                    pendingAchievementUnlocks.Remove(achievementID);
                    unlockedAchievements.Add(achievementID);
                    continue;
                }

                // SetAchievement only changes the local stats copy; the ID stays queued until
                // StoreStats succeeds.
                if (SteamUserStats.SetAchievement(achievementID))
                {
                    localIdsToStore.Add(achievementID);
                }
                else
                {
                    retryNeeded = true;
                }
            }

            if (missingLocalIds.Count > 0)
            {
                Debug.LogWarning($"[SteamPlatformService] {missingLocalIds.Count} local achievement IDs are absent from the published Steam schema and were skipped: {string.Join(", ", missingLocalIds)}");
            }

            // With nothing newly set there is no StoreStats call, and the result reflects only
            // failed reads or sets.
            if (localIdsToStore.Count == 0)
            {
                return retryNeeded;
            }

            // If the store fails, every set ID stays queued and a retry is requested.
            if (!SteamUserStats.StoreStats())
            {
                return true;
            }

            // Only after a successful store do the set IDs move from pending to unlocked.
            foreach (string achievementID in localIdsToStore)
            {
                pendingAchievementUnlocks.Remove(achievementID);
                unlockedAchievements.Add(achievementID);
            }
            return retryNeeded;
        }

        private void RetryPendingAchievementUnlocksOnce()
        {
            // With an empty queue there is nothing to retry, and the retry flag is left as it is.
            if (pendingAchievementUnlocks.Count == 0)
            {
                return;
            }

            // Second failure in the same chain: the queue is kept and only logged.
            if (steamStatsRetryRequested)
            {
                Debug.LogWarning($"[SteamPlatformService] {pendingAchievementUnlocks.Count} achievement unlocks still failed after a Steam stats refresh and remain queued for the next session.");
                return;
            }

            // Clearing steamStatsInitialized lets TryInitializeSteamStats send a fresh request,
            // whose callback flushes again.
            steamStatsRetryRequested = true;
            steamStatsInitialized = false;
            TryInitializeSteamStats();
        }

        public void UnlockDifficultyAchievement(DifficultyType difficultyType)
        {
        }

        public void ResetAllAchievements()
        {
            EnsureInitialized();
            if (!IsSteamReady())
            {
                return;
            }

            // ResetAllStats(true) resets achievements as well, and StoreStats sends the reset to
            // Steam; neither return value is checked.
            SteamUserStats.ResetAllStats(true);
            SteamUserStats.StoreStats();
            // The local queue and unlock set are emptied, but availableAchievements keeps the
            // schema.
            pendingAchievementUnlocks.Clear();
            unlockedAchievements.Clear();
            steamStatsRetryRequested = false;
        }

        public void UnlockAchievement(string achievementID)
        {
            // When official progress is not allowed the ID is not even queued.
            if (!WorkshopSessionIntegrity.CanAwardOfficialProgress) return;

            if (string.IsNullOrEmpty(achievementID))
            {
                return;
            }

            // Queued before any readiness check, so an unlock made while Steam is down waits in
            // the set, and repeated IDs collapse into one entry.
            pendingAchievementUnlocks.Add(achievementID);

            EnsureInitialized();
            if (!IsSteamReady())
            {
                return;
            }

            // Without loaded stats the unlock waits for OnUserStatsReceived to flush it.
            if (!steamStatsInitialized)
            {
                TryInitializeSteamStats();
                return;
            }

            // With stats loaded the whole queue is flushed now, including older IDs still waiting.
            if (FlushPendingAchievementUnlocks())
            {
                RetryPendingAchievementUnlocksOnce();
            }
        }

        public void UnlockAchievementById(string achievementID)
        {
            // Same behavior as UnlockAchievement, gate check included.
            UnlockAchievement(achievementID);
        }

        public void HandleResourceSpend(global::ResourceType type, int newTotal)
        {
        }

        public void HandleRoundResourceReduce(Dictionary<global::ResourceType, int> saveDataRoundResourceReduce)
        {
        }

        public void HandleCollectionCount(CollectionType type, int count)
        {
        }

        public void HandleBossBattleWith1HP()
        {
        }

        public void HandleBattlePerfect()
        {
        }

        public void HandleEntityCount(string entity, int count)
        {
        }

        public void QueueEntityCount(string entity, int count)
        {
        }

        public void FlushQueuedEntityCounts()
        {
        }

        public void UploadScore(string leaderboardName, int score, bool isDescending)
        {
            if (!WorkshopSessionIntegrity.CanAwardOfficialProgress) return;

            EnsureInitialized();
            if (!IsSteamReady())
            {
                Debug.LogWarning("Steam not initialized!");
                return;
            }

            ELeaderboardSortMethod sortMethod = isDescending ? ELeaderboardSortMethod.k_ELeaderboardSortMethodDescending : ELeaderboardSortMethod.k_ELeaderboardSortMethodAscending;
            // The cached read for this board is dropped before uploading, so the next
            // GetLeaderboardEntries downloads fresh data even if the upload then fails.
            resultCache.Remove(leaderboardName);
            // This path looks the board up each time and neither reads nor fills handleCache.
            SteamAPICall_t findLeaderboardCall = SteamUserStats.FindOrCreateLeaderboard(leaderboardName, sortMethod, ELeaderboardDisplayType.k_ELeaderboardDisplayTypeNumeric);
            CallResult<LeaderboardFindResult_t>.Create(delegate (LeaderboardFindResult_t result, bool failure)
            {
                if (failure || result.m_bLeaderboardFound == 0)
                {
                    Debug.LogWarning("无法找到或创建排行榜：" + leaderboardName);
                    return;
                }

                // KeepBest leaves a better existing score in place, judged by the board's sort
                // order; no detail values are attached.
                SteamAPICall_t uploadScoreCall = SteamUserStats.UploadLeaderboardScore(
                    result.m_hSteamLeaderboard,
                    ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodKeepBest,
                    score,
                    null, // no details
                    0
                );

                CallResult<LeaderboardScoreUploaded_t>.Create(delegate (LeaderboardScoreUploaded_t uploadResult, bool uploadFailure)
                {
                    if (uploadFailure)
                    {
                        Debug.LogWarning("upload failed");
                        return;
                    }

                    if (uploadResult.m_bSuccess == 0)
                    {
                        Debug.LogWarning("upload failed return: " + uploadResult.m_bSuccess.ToString());
                    }
                }).Set(uploadScoreCall);
            }).Set(findLeaderboardCall);
        }

        /// <summary>
        /// Achievement names from Steam's schema, filled by InitAchievements; queued IDs not found
        /// here are dropped by the flush.
        /// </summary>
        private readonly HashSet<string> availableAchievements = new HashSet<string>();

        /// <summary>
        /// Unlock requests not yet confirmed stored on Steam; kept through Steam outages, but only
        /// in memory.
        /// </summary>
        private readonly HashSet<string> pendingAchievementUnlocks = new HashSet<string>();

        /// <summary>
        /// IDs already warned about as missing from the schema; nothing removes entries, so each is
        /// reported once per instance.
        /// </summary>
        private readonly HashSet<string> reportedUnavailableAchievements = new HashSet<string>();

        /// <summary>
        /// Achievements known to be unlocked, from the schema read or a successful flush; cleared
        /// on unload and reset.
        /// </summary>
        private readonly HashSet<string> unlockedAchievements = new HashSet<string>();


        // 缓存已创建的排行榜句柄
        private readonly Dictionary<string, SteamLeaderboard_t> handleCache = new Dictionary<string, SteamLeaderboard_t>();

        // 二级缓存：排行榜名 → (全局Top N, 自己条目, 写入时间)
        private readonly Dictionary<string, (List<LeaderboardEntry> entries, LeaderboardEntry selfEntry, float time)>
            resultCache = new Dictionary<string, (List<LeaderboardEntry> entries, LeaderboardEntry selfEntry, float time)>();

        // 周挑战：缓存每个赛季的周挑战排行榜句柄
        private readonly Dictionary<string, SteamLeaderboard_t> weeklyBoards = new Dictionary<string, SteamLeaderboard_t>();
        
        /// 取排行榜前 maxEntries 条排名和自己的排名
        public void GetLeaderboardEntries(
        string leaderboardName,
        int maxEntries,
        Action<List<LeaderboardEntry>, LeaderboardEntry> onEntries, // 回调里带着自己的存盘排名
        Action<LeaderboardEntry> onSelfEntry = null,                // 回调里带着自己的存盘排名
        bool isDescending = true)
        {
            // The cache is checked before anything else, so a hit answers synchronously even if
            // Steam has since become unavailable, and both callbacks get the cached self entry.
            EnsureInitialized();

            // 0. 命中 ⇒ 直接回调
            if (resultCache.TryGetValue(leaderboardName, out var cache) &&
                Time.unscaledTime - cache.time < ResultCacheTTL)
            {
                onEntries?.Invoke(cache.entries, cache.selfEntry);
                onSelfEntry?.Invoke(cache.selfEntry);
                return;
            }

            // On a miss the board handle is resolved first, then two downloads run side by side:
            // global ranks 1 to maxEntries, and the current user's own row.
            FindOrCreateLeaderboard(leaderboardName, isDescending, leaderboardHandle =>
            {
                List<LeaderboardEntry> allEntries = null;
                LeaderboardEntry selfEntry = null;
                // Counts finished downloads; the cache is written only after both callbacks have
                // run, in whatever order they arrive.
                int done = 0;

                // 两批数据都回来后，把结果写进二级缓存
                void MarkDone()
                {
                    // Failed downloads still count, so a failure is cached as an empty list or
                    // null self entry for the full TTL.
                    if (++done >= 2)
                    {
                        resultCache[leaderboardName] = (
                            allEntries ?? new List<LeaderboardEntry>(),
                            selfEntry,
                            Time.unscaledTime);
                    }
                }

                // 1. 下载 Top-N 全局
                SteamAPICall_t topCall = SteamUserStats.DownloadLeaderboardEntries(
                    leaderboardHandle,
                    ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobal,
                    1,
                    maxEntries);

                CallResult<LeaderboardScoresDownloaded_t>.Create((result, failure) =>
                {
                    // ① 收集 Top-N
                    if (!failure && result.m_cEntryCount > 0)
                    {
                        // Ranks here come from position in the downloaded batch: the first entry
                        // is rank 1 and the i-th is i + 1.
                        allEntries = new List<LeaderboardEntry>(result.m_cEntryCount);
                        for (int i = 0; i < result.m_cEntryCount; i++)
                        {
                            SteamUserStats.GetDownloadedLeaderboardEntry(result.m_hSteamLeaderboardEntries, i, out var e, null, 0);
                            allEntries.Add(new LeaderboardEntry
                            {
                                Rank = i + 1,
                                Username = SteamFriends.GetFriendPersonaName(e.m_steamIDUser),
                                Score = e.m_nScore
                            });
                        }
                    }

                    // Top-N 回调立即调用
                    onEntries?.Invoke(allEntries ?? new List<LeaderboardEntry>(), selfEntry);
                    // The selfEntry handed to onEntries above is null unless the user's own
                    // download finished first; onSelfEntry receives it once that download returns.
                    MarkDone();
                }).Set(topCall);

                // 2. 下载自己的真实排名
                SteamAPICall_t userCall = SteamUserStats.DownloadLeaderboardEntriesForUsers(
                    leaderboardHandle,
                    new[] { SteamUser.GetSteamID() },
                    1);

                CallResult<LeaderboardScoresDownloaded_t>.Create((res, fail) =>
                {
                    if (!fail && res.m_cEntryCount > 0)
                    {
                        // The user's own row uses Steam's global rank rather than a batch
                        // position; a user with no score leaves selfEntry null.
                        SteamUserStats.GetDownloadedLeaderboardEntry(res.m_hSteamLeaderboardEntries, 0, out var e, null, 0);

                        selfEntry = new LeaderboardEntry
                        {
                            Rank = e.m_nGlobalRank,
                            Username = SteamFriends.GetFriendPersonaName(e.m_steamIDUser),
                            Score = e.m_nScore
                        };
                    }

                    // Called with null when the download fails or the user has no entry.
                    onSelfEntry?.Invoke(selfEntry);
                    MarkDone();
                }).Set(userCall);

            }, onFailure: () =>
            {
                // 预创建失败时回调空列表
                onEntries?.Invoke(new List<LeaderboardEntry>(), null);
                // If the board cannot be found or created, both callbacks still run, with an empty
                // list and null, and nothing is cached.
                onSelfEntry?.Invoke(null);
            });
        }


        /// <summary>
        /// 下载当前玩家自己的排名
        /// </summary>
        public void GetSelfLeaderboardEntry(string leaderboardName, Action<LeaderboardEntry> onComplete, bool isDescending = true)
        {
            EnsureInitialized();
            // Unlike GetLeaderboardEntries, this always downloads and neither reads nor writes
            // resultCache.
            FindOrCreateLeaderboard(leaderboardName, isDescending, leaderboardHandle => {
                CSteamID mySteamID = SteamUser.GetSteamID();
                SteamAPICall_t callHandle = SteamUserStats.DownloadLeaderboardEntriesForUsers(
                    leaderboardHandle,
                    new[] { mySteamID },
                    1
                );

                CallResult<LeaderboardScoresDownloaded_t>.Create((result, failure) => {
                    // A failed download, no row for the user, or a missing board all report null.
                    if (failure || result.m_cEntryCount == 0)
                    {
                        onComplete?.Invoke(null);
                        return;
                    }

                    SteamUserStats.GetDownloadedLeaderboardEntry(
                        result.m_hSteamLeaderboardEntries,
                        0,
                        out var entry,
                        null,
                        0
                    );

                    onComplete?.Invoke(new LeaderboardEntry
                    {
                        Rank = entry.m_nGlobalRank,
                        Username = SteamFriends.GetFriendPersonaName(entry.m_steamIDUser),
                        Score = entry.m_nScore
                    });
                }).Set(callHandle);
            }, onFailure: () => {
                onComplete?.Invoke(null);
            });
        }

        public void GetNumberOfCurrentPlayers()
        {
            EnsureInitialized();
            // crPlayers stays null when Steam was disabled before Initialize's first pass, so this
            // check covers that case.
            if (!IsSteamReady() || crPlayers == null)
            {
                return;
            }

            SteamAPICall_t handle = SteamUserStats.GetNumberOfCurrentPlayers();
            // The count reaches only OnPlayers, which logs failures; nothing is returned to the
            // caller.
            crPlayers.Set(handle);
        }

        /// 清空当前玩家在所有难度排行榜的分数
        public void ClearAllLeaderboardScores()
        {
            EnsureInitialized();
            if (!IsSteamReady())
            {
                Debug.LogWarning("Steam not initialized!");
                return;
            }
            // 排行榜名 → 是否 descending
            var boardsToClear = new List<(string name, bool isDescending, int? clearScoreOverride)>();

            // 每个赛季 × {EndlessLB、每个 difficulty 的 SpeedRunLB、每个 tower level 的 TowerLB}
            var seasons = Managers.SeasonManager.Instance?.AllSeasons;
            // With no season manager, only the unseasoned and weekly boards are cleared.
            if (seasons != null)
            {
                foreach (var season in seasons)
                {
                    boardsToClear.Add((LeaderboardNameBuilder.NewEndless(season), true, null));
                    foreach (DifficultyType diff in Enum.GetValues(typeof(DifficultyType)))
                        boardsToClear.Add((LeaderboardNameBuilder.SpeedRun(season, diff), false, null));
                    foreach (TowerLevelType towerLevel in Enum.GetValues(typeof(TowerLevelType)))
                        boardsToClear.Add((LeaderboardNameBuilder.Tower(season, towerLevel), false, null));
                }
            }

            // Unseasoned names, built as the enum name followed by SpeedRun or Tower, are cleared
            // alongside the seasonal ones.
            foreach (DifficultyType diff in Enum.GetValues(typeof(DifficultyType)))
                boardsToClear.Add(($"{diff}SpeedRun", false, null));
            foreach (TowerLevelType towerLevel in Enum.GetValues(typeof(TowerLevelType)))
                boardsToClear.Add(($"{towerLevel}Tower", false, null));

            var wcm = Managers.WeeklyChallengeManager.Instance;
            // Weekly boards are added only when the weekly manager is ready, each with a fixed
            // override score instead of one chosen by sort order.
            if (wcm != null && wcm.IsReady)
            {
                // Covers the board names returned for 100 historical cycles; the cycle value
                // itself is discarded.
                foreach (var (_, boardName) in wcm.ComputeHistoricalCycles(100))
                    boardsToClear.Add((boardName, false, 360000));
            }

            // Duplicates are removed by name with the first entry winning, so an earlier tuple's
            // sort flag and override apply when two sources build the same name.
            var uniqueBoards = new HashSet<string>();
            var dedupedBoardsToClear = new List<(string name, bool isDescending, int? clearScoreOverride)>();
            foreach (var board in boardsToClear)
            {
                if (uniqueBoards.Add(board.name))
                {
                    dedupedBoardsToClear.Add(board);
                }
            }

            if (dedupedBoardsToClear.Count == 0)
            {
                return;
            }

            // The batch is told how many boards to expect; its summary callback here does nothing
            // with the result.
            var logBatch = new LeaderboardClearLogBatch(
                dedupedBoardsToClear.Count,
                summary => { });

            // Each clear runs as its own asynchronous Steam call; this method returns before any
            // of them finish.
            foreach (var board in dedupedBoardsToClear)
            {
                ClearSelfScoreSmart(board.name, board.isDescending, logBatch, board.clearScoreOverride);
            }
        }

        /// 通用分数清除：按排行榜的排序方式强制写入清除分数
        private static void ClearSelfScoreSmart(
            string leaderboardName,
            bool isDescending,
            LeaderboardClearLogBatch logBatch = null,
            int? clearScoreOverride = null)
        {
            // Being static, this reads SteamManager.Initialized directly and does not see
            // steamUnavailable or handleCache.
            if (!SteamManager.Initialized)
            {
                Debug.LogWarning("Steam not initialized!");
                return;
            }
            // The sort passed here is used if the board has to be created; for an existing board
            // the actual sort is read back below.
            var findHandle = SteamUserStats.FindOrCreateLeaderboard(
                leaderboardName,
                isDescending
                    ? ELeaderboardSortMethod.k_ELeaderboardSortMethodDescending
                    : ELeaderboardSortMethod.k_ELeaderboardSortMethodAscending,
                ELeaderboardDisplayType.k_ELeaderboardDisplayTypeNumeric);

            CallResult<LeaderboardFindResult_t>.Create((result, failure) =>
            {
                if (failure || result.m_bLeaderboardFound == 0)
                {
                    Debug.LogWarning($"no leaderboard for {leaderboardName}");
                    logBatch?.RecordFailure();
                    return;
                }

                // The clear score follows the board's actual sort, not the isDescending argument.
                ELeaderboardSortMethod sortMethod = SteamUserStats.GetLeaderboardSortMethod(result.m_hSteamLeaderboard);
                // For example, an ascending board with no override gets 3600, a descending one
                // gets 0, and a weekly board gets its override of 360000 whatever its sort.
                int clearScore = clearScoreOverride ?? (sortMethod == ELeaderboardSortMethod.k_ELeaderboardSortMethodAscending
                    ? 3600
                    : 0);
                // ForceUpdate writes the clear score even when the stored score is better.
                var uploadHandle = SteamUserStats.UploadLeaderboardScore(
                    result.m_hSteamLeaderboard,
                    ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodForceUpdate,
                    clearScore,
                    null, 0);

                CallResult<LeaderboardScoreUploaded_t>.Create((res, uploadFail) =>
                {
                    if (uploadFail || res.m_bSuccess == 0)
                    {
                        Debug.LogWarning($"clear {leaderboardName} fail！");
                        logBatch?.RecordFailure();
                        return;
                    }
                    // Successes are recorded with the score written, so the batch can report what
                    // each board was set to.
                    logBatch?.RecordSuccess(leaderboardName, clearScore);
                }).Set(uploadHandle);

            }).Set(findHandle);
        }

        public void CheckLeaderboardExists(string leaderboardName, Action<bool> callback, bool isDescending = false)
        {
            EnsureInitialized();
            // Uses FindOrCreateLeaderboard, so a board that does not exist yet is created before
            // being checked.
            FindOrCreateLeaderboard(leaderboardName, isDescending, leaderboardHandle => {
                SteamAPICall_t call = SteamUserStats.DownloadLeaderboardEntries(
                    leaderboardHandle,
                    ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobal,
                    1, 1
                );

                CallResult<LeaderboardScoresDownloaded_t>.Create((result, failure) => {
                    // Exists here means the board has at least one global entry; a board with no
                    // scores reports false, as do lookup and download failures.
                    bool exists = !failure && result.m_cEntryCount > 0;
                    callback?.Invoke(exists);
                }).Set(call);
            }, onFailure: () => {
                callback?.Invoke(false);
            });
        }

        private void FindOrCreateLeaderboard(
            string leaderboardName,
            bool isDescending,
            Action<SteamLeaderboard_t> onSuccess,
            Action onFailure = null)
        {
            // Not ready reports failure synchronously, before any Steam call.
            if (!IsSteamReady())
            {
                Debug.LogWarning("Steam not initialized!");
                onFailure?.Invoke();
                return;
            }

            // 命中缓存
            if (handleCache.TryGetValue(leaderboardName, out var cachedHandle))
            {
                // A cache hit calls onSuccess synchronously; the key is only the name, so
                // isDescending has no effect once a handle is cached.
                onSuccess?.Invoke(cachedHandle);
                return;
            }

            ELeaderboardSortMethod sortMethod = isDescending
                ? ELeaderboardSortMethod.k_ELeaderboardSortMethodDescending
                : ELeaderboardSortMethod.k_ELeaderboardSortMethodAscending;
            SteamAPICall_t findHandle = SteamUserStats.FindOrCreateLeaderboard(leaderboardName, sortMethod, ELeaderboardDisplayType.k_ELeaderboardDisplayTypeNumeric);
            CallResult<LeaderboardFindResult_t>.Create((result, failure) =>
            {
                // Failed lookups are not cached, so the next call asks Steam again.
                if (failure || result.m_bLeaderboardFound == 0)
                {
                    Debug.LogWarning($"无法找到或创建排行榜：{leaderboardName}");
                    onFailure?.Invoke();
                    return;
                }

                // 缓存句柄，下次直接命中
                handleCache[leaderboardName] = result.m_hSteamLeaderboard;
                onSuccess?.Invoke(result.m_hSteamLeaderboard);
            }).Set(findHandle);
        }

        // ===== 周挑战专用：服务器时间 / 按需建榜 / 上传 / 自检 =====

        /// <summary>
        /// 取权威时间：Steam 服务器时间（秒级）优先；不可用回退 fallbackUtc。
        /// Steam 的 GetServerRealTime() 返回 uint32 Unix 秒，可作权威源。
        /// 失败/未初始化一律回退 fallbackUtc，确保周挑战永不因时间异常而失效。
        /// </summary>
        public DateTime GetServerUtcNowOrFallback(DateTime fallbackUtc)
        {
            EnsureInitialized();
            if (IsSteamReady())
            {
                try
                {
                    uint serverSec = SteamUtils.GetServerRealTime();
                    // A zero from Steam is treated as no time and falls back to fallbackUtc.
                    if (serverSec != 0)
                    {
                        // Converted from whole Unix seconds, so the result has no sub-second part.
                        var dto = System.DateTimeOffset.FromUnixTimeSeconds((long)serverSec);
                        return dto.UtcDateTime;
                    }
                    Debug.LogWarning("[WeeklyChallenge] Steam time unavailable, fallback to UTC.");
                }
                catch (Exception ex)
                {
                    // 防御性：Steam API 在极端情况下可能抛异常，回退到本地时间
                    Debug.LogWarning($"[WeeklyChallenge] Steam time unavailable, fallback to UTC: {ex.Message}");
                }
            }
            else
            {
                Debug.LogWarning("[WeeklyChallenge] Steam not initialized, fallback to UTC.");
            }
            // fallbackUtc is returned unchanged, Kind included.
            return fallbackUtc;
        }

        /// <summary>
        /// 确保周挑战排行榜存在（Ascending）。句柄缓存在 weeklyBoards。
        /// 失败时 weeklyBoards 不被写入。
        /// </summary>
        public async UniTask EnsureWeeklyLeaderboardAsync(string leaderboardName)
        {
            EnsureInitialized();
            // Returns without a handle when Steam is not ready or the name is empty;
            // UploadWeeklyChallengeScoreAsync therefore checks weeklyBoards afterwards.
            if (!IsSteamReady() || string.IsNullOrEmpty(leaderboardName)) return;

            // 已有有效句柄则直接返回
            if (weeklyBoards.TryGetValue(leaderboardName, out var existed) && existed.m_SteamLeaderboard != 0)
                return;

            // CallResult 回调里直接 TrySetResult/TrySetException
            var tcs = new UniTaskCompletionSource<LeaderboardFindResult_t>();

            // Weekly boards are always found or created as ascending, independent of handleCache
            // and FindOrCreateLeaderboard.
            SteamAPICall_t findCall = SteamUserStats.FindOrCreateLeaderboard(
                leaderboardName,
                ELeaderboardSortMethod.k_ELeaderboardSortMethodAscending,
                ELeaderboardDisplayType.k_ELeaderboardDisplayTypeNumeric);

            // crLocal 是局部变量，await 期间保持引用
            CallResult<LeaderboardFindResult_t> crLocal = CallResult<LeaderboardFindResult_t>.Create(
                (LeaderboardFindResult_t data, bool ioFail) =>
                {
                    if (ioFail || data.m_bLeaderboardFound == 0)
                        tcs.TrySetException(new Exception("Find/create failed"));
                    else
                        tcs.TrySetResult(data);
                }
            );
            crLocal.Set(findCall);

            // Throws TimeoutException after 15 seconds without completion, leaving weeklyBoards
            // untouched.
            await PumpUntilAsync(findCall, timeoutSec: 15f);
            // Awaiting the completion source rethrows a find failure, and also waits if the
            // callback has not been dispatched when the pump loop ends.
            var result = await tcs.Task;
            // Keeps the call result reachable until after the callback has run, so it is not
            // collected while Steam still refers to it.
            GC.KeepAlive(crLocal);

            weeklyBoards[leaderboardName] = result.m_hSteamLeaderboard;
        }

        /// <summary>
        /// 上传周挑战成绩（KeepBest）。
        /// 失败抛异常给调用方处理。
        /// </summary>
        public async UniTask UploadWeeklyChallengeScoreAsync(string leaderboardName, int score)
        {
            // Gate check first, so nothing is created or uploaded when official progress is not
            // allowed.
            if (!WorkshopSessionIntegrity.CanAwardOfficialProgress) return;

            EnsureInitialized();
            // Not ready returns quietly, while a failed upload throws.
            if (!IsSteamReady()) return;

            // 不先查 handle，让 Ensure 内部自己处理缓存命中（避免不一致）
            await EnsureWeeklyLeaderboardAsync(leaderboardName);

            // Ensure 成功后 weeklyBoards 必然有效，但保守兜底
            if (!weeklyBoards.TryGetValue(leaderboardName, out var handle) || handle.m_SteamLeaderboard == 0)
                return;

            var tcs = new UniTaskCompletionSource<LeaderboardScoreUploaded_t>();

            // KeepBest on an ascending weekly board keeps the lower of the old and new scores.
            SteamAPICall_t uploadCall = SteamUserStats.UploadLeaderboardScore(
                handle,
                ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodKeepBest,
                score,
                null, // no details
                0);

            CallResult<LeaderboardScoreUploaded_t> crLocal = CallResult<LeaderboardScoreUploaded_t>.Create(
                (LeaderboardScoreUploaded_t data, bool ioFail) =>
                {
                    if (ioFail || data.m_bSuccess == 0)
                        tcs.TrySetException(new Exception($"upload fail"));
                    else
                        tcs.TrySetResult(data);
                }
            );
            crLocal.Set(uploadCall);

            // A timeout or failed upload throws here or at the next await, and resultCache is then
            // left as it was.
            await PumpUntilAsync(uploadCall, timeoutSec: 15f);
            await tcs.Task;
            GC.KeepAlive(crLocal);

            // 上传成功后失效缓存（让下次 GetEntries 拿到新数据）
            resultCache.Remove(leaderboardName);
        }

        /// <summary>
        /// 轮询直到 API call 完成，每帧 Yield（UniTask）。
        /// 每帧调用 SteamAPI.RunCallbacks()，否则回调不触发。
        /// </summary>
        private static async UniTask PumpUntilAsync(SteamAPICall_t call, float timeoutSec = 15f)
        {
            // realtimeSinceStartup is used so pausing or scaling game time does not stretch the
            // timeout.
            float start = Time.realtimeSinceStartup;
            // The failure flag is not used; a failed call still ends the loop, and the caller
            // learns of the failure from its own callback.
            while (!SteamUtils.IsAPICallCompleted(call, out bool failed))
            {
                // With the default 15 s, a call started at 100 s throws on the first check after
                // 115 s.
                if (Time.realtimeSinceStartup - start > timeoutSec)
                    throw new TimeoutException($"Steam API call timed out after {timeoutSec}s");
                SteamAPI.RunCallbacks();
                // Yields to the next Update so the wait does not block the frame.
                await UniTask.Yield(PlayerLoopTiming.Update);
            }
        }

        /// <summary>
        /// Leaderboard Audit 诊断：对所有排行榜名做无副作用的 FindLeaderboard 查询，
        /// 核对已存在排行榜的排序方式是否符合预期。
        /// 不调用 FindOrCreateLeaderboard，不产生任何写权限需求。
        /// </summary>
        public void LeaderboardAudit()
        {
            EnsureInitialized();
            if (!IsSteamReady())
            {
                Debug.LogWarning("[LeaderboardAudit] Steam 未初始化");
                return;
            }

            // Both caches are emptied, so later reads resolve handles and download entries again
            // even though the audit itself uses neither.
            handleCache.Clear();
            resultCache.Clear();

            // 构建所有 (boardName, expectedSortMethod) 枚举
            var boardsToQuery = new List<(string name, ELeaderboardSortMethod expectedSort)>();

            // 每个赛季 × {EndlessLB Desc、SpeedRunLB per diff Asc、TowerLB per level Asc}
            var seasons = Managers.SeasonManager.Instance?.AllSeasons;
            if (seasons != null)
            {
                foreach (var season in seasons)
                {
                    boardsToQuery.Add((LeaderboardNameBuilder.NewEndless(season), ELeaderboardSortMethod.k_ELeaderboardSortMethodDescending));
                    foreach (DifficultyType diff in Enum.GetValues(typeof(DifficultyType)))
                        boardsToQuery.Add((LeaderboardNameBuilder.SpeedRun(season, diff), ELeaderboardSortMethod.k_ELeaderboardSortMethodAscending));
                    foreach (TowerLevelType towerLevel in Enum.GetValues(typeof(TowerLevelType)))
                        boardsToQuery.Add((LeaderboardNameBuilder.Tower(season, towerLevel), ELeaderboardSortMethod.k_ELeaderboardSortMethodAscending));
                }
            }

            // Legacy 无赛季 SpeedRun
            foreach (DifficultyType diff in Enum.GetValues(typeof(DifficultyType)))
                boardsToQuery.Add(($"{diff}SpeedRun", ELeaderboardSortMethod.k_ELeaderboardSortMethodAscending));
            foreach (TowerLevelType towerLevel in Enum.GetValues(typeof(TowerLevelType)))
                boardsToQuery.Add(($"{towerLevel}Tower", ELeaderboardSortMethod.k_ELeaderboardSortMethodAscending));

            // Weekly boards are not in the audit list, and names are not deduplicated, so total
            // counts every name built above.
            int total = boardsToQuery.Count;
            int done = 0, found = 0, wrong = 0;
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"[LeaderboardAudit] 开始查询 {total} 个排行榜...");

            foreach (var (name, expectedSort) in boardsToQuery)
            {
                var capturedName = name;
                var capturedExpected = expectedSort;
                // One lookup per name is sent at once; replies complete in any order.
                var handle = SteamUserStats.FindLeaderboard(capturedName);
                CallResult<LeaderboardFindResult_t>.Create((result, failure) =>
                {
                    // Every reply counts toward done whether or not the board was found, so the
                    // summary is logged once the last reply arrives.
                    done++;
                    // Boards not found only add to done and get no line of their own.
                    if (!failure && result.m_bLeaderboardFound != 0)
                    {
                        found++;
                        var sort = SteamUserStats.GetLeaderboardSortMethod(result.m_hSteamLeaderboard);
                        // Any sort other than ascending is printed as Desc.
                        string expStr = capturedExpected == ELeaderboardSortMethod.k_ELeaderboardSortMethodAscending ? "Asc" : "Desc";
                        string actStr = sort == ELeaderboardSortMethod.k_ELeaderboardSortMethodAscending ? "Asc" : "Desc";
                        if (sort != capturedExpected)
                        {
                            wrong++;
                            sb.AppendLine($"  [WRONG] {capturedName}: Steam={actStr}, 期望={expStr}");
                        }
                        else
                        {
                            sb.AppendLine($"  [OK]    {capturedName}: {actStr}");
                        }
                    }
                    if (done == total)
                    {
                        // For example, 10 boards with 8 found and 1 mismatched log "8/10 found, 1
                        // wrong".
                        sb.AppendLine($"[LeaderboardAudit] done: {found}/{total} found, {wrong} wrong");
                        Debug.Log(sb.ToString());
                    }
                }).Set(handle);
            }
        }
    }
}
