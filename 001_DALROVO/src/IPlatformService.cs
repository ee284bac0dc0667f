/*
 * A platform service contract, grouped as readiness and capability flags, an Initialize call
 * separate from the IsInitialized flag, and a dismissal event for floating gamepad text input. It
 * also covers achievement unlocks and counters, and leaderboard upload and query calls.
 * Leaderboard queries return their results through callbacks, while the two weekly members return
 * UniTasks to await.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Cysharp.Threading.Tasks;
using DG.Tweening.Core.Easing;
using UnityEngine;

namespace DALROVO
{
    public interface IPlatformService
    {
        bool IsInitialized { get; }
        bool SupportsLeaderboards { get; }
        bool IsSteamDeck { get; }
        bool SupportsFloatingGamepadTextInput { get; }
        string PlatformName { get; }

        void Initialize();
        event Action FloatingGamepadTextInputDismissed;

        void AppendDiagnostics(StringBuilder sb);
        string GetPersonaName(string fallbackName);
        bool TryShowFloatingGamepadTextInput(PlatformTextInputRequest request);
        void UnlockDifficultyAchievement(DifficultyType difficultyType);
        void ResetAllAchievements();
        void UnlockAchievement(string achievementID);
        void UnlockAchievementById(string achievementID);
        // 根据资源的花费进行相关成就的解锁
        void HandleResourceSpend(global::ResourceType type,int newTotal);
        // 根据资源扣减量进行成就解锁-系统生成
        void HandleRoundResourceReduce(Dictionary<global::ResourceType, int> saveDataRoundResourceReduce);
        void HandleCollectionCount(CollectionType type, int count);
        void HandleBossBattleWith1HP();
        void HandleBattlePerfect();
        void HandleEntityCount(string entity, int count);
        void QueueEntityCount(string entity, int count);
        void FlushQueuedEntityCounts();

        /// <summary>
        /// isDescending is required here, unlike the query methods, which give it a default.
        /// </summary>
        void UploadScore(string leaderboardName, int score, bool isDescending);
        /// <summary>
        /// onEntries receives a list plus a separate LeaderboardEntry; onSelfEntry defaults to null
        /// and isDescending to true.
        /// </summary>
        void GetLeaderboardEntries(string leaderboardName, int maxEntries, Action<List<LeaderboardEntry>, LeaderboardEntry> onEntries, Action<LeaderboardEntry> onSelfEntry = null, bool isDescending = true);
        void GetSelfLeaderboardEntry(string leaderboardName, Action<LeaderboardEntry> onComplete, bool isDescending = true);
        void GetNumberOfCurrentPlayers();
        void ClearAllLeaderboardScores();
        /// <summary>
        /// Unlike the other leaderboard methods, isDescending defaults to false here.
        /// </summary>
        void CheckLeaderboardExists(string leaderboardName, Action<bool> callback, bool isDescending = false);
        void LeaderboardAudit();
        DateTime GetServerUtcNowOrFallback(DateTime fallbackUtc);
        UniTask EnsureWeeklyLeaderboardAsync(string leaderboardName);
        UniTask UploadWeeklyChallengeScoreAsync(string leaderboardName, int score);
    }
}
