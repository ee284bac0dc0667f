/*
 * Fallback platform service that reports itself initialized and offers no leaderboards, Steam Deck
 * or gamepad text input. Every achievement, stat and upload call does nothing. Query methods that
 * take callbacks still invoke them once with empty, null or false results, and async methods
 * return already-completed tasks, so callers' flows finish without a platform.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace DALROVO
{
    public sealed class NullPlatformService : IPlatformService
    {
        public bool IsInitialized => true;

        public bool SupportsLeaderboards => false;

        public bool IsSteamDeck => false;

        public bool SupportsFloatingGamepadTextInput => false;

        public string PlatformName => "Standalone";

        /// <summary>
        /// Handlers are discarded on add, so subscribers are never called.
        /// </summary>
        public event Action FloatingGamepadTextInputDismissed
        {
            add { }
            remove { }
        }

        public void Initialize()
        {
            // no-op
        }

        public void AppendDiagnostics(StringBuilder sb)
        {
            // A null builder is ignored rather than causing an exception.
            if (sb == null)
            {
                return;
            }

            // Writes four key: value lines, and the status line always reads unavailable.
            sb.AppendLine($"platform_name: {PlatformName}");
            sb.AppendLine($"platform_initialized: {IsInitialized}");
            sb.AppendLine($"platform_supports_leaderboards: {SupportsLeaderboards}");
            sb.AppendLine("platform_status: unavailable");
        }

        public string GetPersonaName(string fallbackName)
        {
            // Null, empty or whitespace input yields "Player"; any other input comes back
            // unchanged, so "Guest" stays "Guest".
            return string.IsNullOrWhiteSpace(fallbackName) ? "Player" : fallbackName;
        }

        public bool TryShowFloatingGamepadTextInput(PlatformTextInputRequest request)
        {
            // Always reports that no input overlay was shown, matching
            // SupportsFloatingGamepadTextInput.
            return false;
        }
        public void UnlockDifficultyAchievement(DifficultyType difficultyType)
        {
        }

        public void ResetAllAchievements()
        {
            // no-op
        }

        public void UnlockAchievement(string achievementID)
        {
            // no-op
        }

        public void UnlockAchievementById(string achievementID)
        {
            // no-op
        }

        public void HandleResourceSpend(ResourceType type, int newTotal)
        {
            // no-op
        }

        public void HandleRoundResourceReduce(Dictionary<ResourceType, int> saveDataRoundResourceReduce)
        {
            // no-op
        }

        public void HandleCollectionCount(CollectionType type, int count)
        {
            // no-op
        }

        public void HandleBossBattleWith1HP()
        {
            // no-op
        }

        public void HandleBattlePerfect()
        {
            // no-op
        }

        public void HandleEntityCount(string entity, int count)
        {
            // no-op
        }

        public void QueueEntityCount(string entity, int count)
        {
            // no-op
        }

        public void FlushQueuedEntityCounts()
        {
            // no-op
        }

        public void UploadScore(string leaderboardName, int score, bool isDescending)
        {
            // no-op
        }

        public void GetLeaderboardEntries(
            string leaderboardName,
            int maxEntries,
            Action<List<LeaderboardEntry>, LeaderboardEntry> onEntries,
            Action<LeaderboardEntry> onSelfEntry = null,
            bool isDescending = true)
        {
            // Both callbacks fire immediately: first an empty list with a null self entry, then a
            // null self entry on its own.
            onEntries?.Invoke(new List<LeaderboardEntry>(), null);
            onSelfEntry?.Invoke(null);
        }

        public void GetSelfLeaderboardEntry(string leaderboardName, Action<LeaderboardEntry> onComplete, bool isDescending = true)
        {
            onComplete?.Invoke(null);
        }

        public void GetNumberOfCurrentPlayers()
        {
            // no-op
        }

        public void ClearAllLeaderboardScores()
        {
            // no-op
        }

        public void CheckLeaderboardExists(string leaderboardName, Action<bool> callback, bool isDescending = false)
        {
            // Reports every board as missing.
            callback?.Invoke(false);
        }

        public void LeaderboardAudit()
        {
            // no-op
        }

        public DateTime GetServerUtcNowOrFallback(DateTime fallbackUtc)
        {
            // There is no server clock here, so the caller's fallback time is returned.
            return fallbackUtc;
        }

        public UniTask EnsureWeeklyLeaderboardAsync(string leaderboardName)
        {
            // Completes synchronously.
            return UniTask.CompletedTask;
        }

        public UniTask UploadWeeklyChallengeScoreAsync(string leaderboardName, int score)
        {
            return UniTask.CompletedTask;
        }
    }
}
