/*
 * Keeps the quest board's daily and standing slots in step with the quest runtime's per-quest
 * states, and persists them under a single permanent save key. Initialization runs once through a
 * shared AsyncLazy. It waits for quest state to load, reloads the saved board, recreates slots for
 * active or completed daily and standing quests that no slot references, syncs slot states and
 * saves if anything changed. RefreshForLobbyAsync then accepts the initial main quests, rolls
 * daily slots over once the refresh window has passed, and tops up standing slots with weighted
 * random picks from the configured pools, accepting each pick in the runtime. Claims submit quests
 * through the runtime, advance the slot state or the main quest chain, save quest state and board
 * together, and raise BoardChanged.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using TelnoLio.Quest;

namespace DALROVO
{
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public sealed class QuestBoardService : PersistentSingleton<QuestBoardService>
    {
        private const string SaveKey = "QuestBoard";

        private readonly QuestBoardSaveData saveData = new QuestBoardSaveData();
        /// <summary>
        /// A scratch set rebuilt at the start of each FillSlotsAsync from the ids on both slot
        /// lists, then grown with every pick. One fill therefore never offers the same trimmed id
        /// twice, nor one already on the board.
        /// </summary>
        private readonly HashSet<string> usedQuestIds = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Set only at the end of InitializeInternalAsync, on both its success and fallback paths.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Created on the first call, so later callers await the same run instead of starting a
        /// second initialization.
        /// </summary>
        private AsyncLazy initializationTask;

        public event Action BoardChanged;

        public IReadOnlyList<QuestBoardSlot> DailySlots => saveData.DailySlots;
        public IReadOnlyList<QuestBoardSlot> StandingSlots => saveData.StandingSlots;

        public UniTask InitializeAfterQuestStateLoadedAsync()
        {
            if (initialized)
                return UniTask.CompletedTask;

            initializationTask ??= new AsyncLazy(InitializeInternalAsync);
            return initializationTask.Task;
        }

        private async UniTask InitializeInternalAsync()
        {
            if (initialized)
                return;

            // Polls every Update until the bridge reports quest state as loaded. There is no
            // timeout, so this waits as long as that flag stays false.
            await UniTask.WaitUntil(
                () => POBQuestBridge.IsQuestStateLoaded,
                PlayerLoopTiming.Update);

            // If the runtime cannot be made ready, the board is used exactly as saved: no
            // restoration, no state sync and no save.
            if (!await POBQuestRuntime.EnsureReadyAsync())
            {
                LoadFromSave();
                initialized = true;
                BoardChanged?.Invoke();
                return;
            }

            LoadFromSave();
            // Receives only the runtime's known configs that are POBQuestConfigSO. The refresh
            // hours default to 24 when no board config is current.
            bool changed = RestoreBoardManagedQuestSlots(
                saveData,
                POBQuestRuntime.GetKnownConfigs().OfType<POBQuestConfigSO>().ToArray(),
                POBQuestRuntime.GetState,
                DateTime.UtcNow,
                ConfigInitSingleton<QuestBoardConfig>.Current?.DailyRefreshHours ?? 24);
            // Syncs without saving here, so the single save below covers both restoration and
            // sync.
            changed |= SyncSlotStatesInternal(false);

            if (changed)
                SaveQuestAndBoard(true);

            initialized = true;
            BoardChanged?.Invoke();
        }

        public void LoadFromSave()
        {
            QuestBoardSaveData data = SaveUtilities.LoadPermKey<QuestBoardSaveData>(
                SaveKey,
                null);

            // The readonly saveData object is kept; only its timestamp and list references are
            // replaced. When nothing is loaded, the timestamp becomes 0 and the lists become
            // empty.
            saveData.LastDailyRefreshUtcTicks = data?.LastDailyRefreshUtcTicks ?? 0L;
            saveData.DailySlots = data?.DailySlots ?? new List<QuestBoardSlot>();
            saveData.StandingSlots = data?.StandingSlots ?? new List<QuestBoardSlot>();
            saveData.EnsureLists();
        }

        public void SaveToPermKey()
        {
            saveData.EnsureLists();
            SaveUtilities.AddPermKey(SaveKey, saveData);
        }

        public async UniTask RefreshForLobbyAsync()
        {
            // Awaits initialization first, so the steps below work on a restored and synced board.
            await InitializeAfterQuestStateLoadedAsync();

            bool changed = false;
            // Each step is awaited and runs even if an earlier one already reported a change; the
            // results are OR-ed into one save.
            changed |= await EnsureMainQuestsAcceptedAsync();
            changed |= await EnsureDailySlotsFreshAsync();
            changed |= await EnsureStandingSlotsPopulatedAsync();

            if (changed)
                SaveQuestAndBoard(true);

            // Saves again only if the sync changed a slot. BoardChanged is raised unconditionally
            // afterwards, so listeners can be notified twice.
            SyncSlotStates(true);
            BoardChanged?.Invoke();
        }

        public async UniTask<bool> ClaimSlotAsync(QuestBoardSlot slot)
        {
            // Only slots in Completed state that have a quest id can be claimed.
            if (slot == null || !slot.IsClaimable || string.IsNullOrWhiteSpace(slot.QuestId))
                return false;

            if (!await POBQuestRuntime.TrySubmitQuestAsync(slot.QuestId))
                return false;

            // Uses the same mapping SyncSlotList applies to Submitted quests: a standing slot
            // waits for a refill, and a daily slot stays visible as Claimed.
            slot.State = slot.Category == QuestCategory.Standing
                ? QuestBoardSlotState.PendingRefill
                : QuestBoardSlotState.Claimed;

            // The refill removes this PendingRefill slot and picks a replacement right away,
            // before the save below.
            if (slot.Category == QuestCategory.Standing)
                await EnsureStandingSlotsPopulatedAsync();

            SaveQuestAndBoard();
            SaveUtilities.FlushDirtyOnly();
            BoardChanged?.Invoke();
            return true;
        }

        public async UniTask<bool> ClaimMainQuestAsync(string questId)
        {
            if (string.IsNullOrWhiteSpace(questId))
                return false;

            // Only main quests the runtime reports as Completed can be claimed; this is checked
            // before submitting.
            if (POBQuestRuntime.GetState(questId) != QuestState.Completed)
                return false;

            if (!await POBQuestRuntime.TrySubmitQuestAsync(questId))
                return false;

            // The next quest in the chain is accepted before saving, so the written quest state
            // already includes it.
            await TryAcceptNextMainQuestAsync(questId);
            SaveQuestAndBoard();
            SaveUtilities.FlushDirtyOnly();
            BoardChanged?.Invoke();
            return true;
        }

        public void SyncSlotStates(bool saveWhenChanged)
        {
            if (!SyncSlotStatesInternal(saveWhenChanged))
                return;

            BoardChanged?.Invoke();
        }

        private bool SyncSlotStatesInternal(bool saveWhenChanged)
        {
            var changed = false;
            changed |= SyncSlotList(saveData.DailySlots, QuestCategory.Daily);
            changed |= SyncSlotList(saveData.StandingSlots, QuestCategory.Standing);

            if (!changed)
                return false;

            if (saveWhenChanged)
                SaveQuestAndBoard(true);

            return true;
        }

        public int GetClaimableCount()
        {
            // Counts claimable daily and standing slots plus main quests in Completed state. For
            // example, 1 completed daily, 0 standing and 2 completed main quests give 3.
            return saveData.DailySlots.Count(slot => slot?.IsClaimable == true) +
                   saveData.StandingSlots.Count(slot => slot?.IsClaimable == true) +
                   POBQuestRuntime.GetQuestSnapshotsByCategory(QuestCategory.Main)
                       .Count(snapshot => snapshot.State == QuestState.Completed);
        }

        private async UniTask<bool> EnsureMainQuestsAcceptedAsync()
        {
            QuestBoardConfig config = ConfigInitSingleton<QuestBoardConfig>.Current;
            if (config?.InitialMainQuests == null)
                return false;

            bool changed = false;
            using IDisposable _ = POBQuestNotifier.SuppressAcceptedAlertsScope();
            foreach (POBQuestConfigSO quest in config.InitialMainQuests)
            {
                // Only main-category configs still NotStarted are accepted. Quests already
                // accepted or finished are left alone, so repeated lobby refreshes add nothing
                // new.
                if (quest && quest.Category == QuestCategory.Main && 
                    POBQuestRuntime.GetState(quest.questId) == QuestState.NotStarted)
                {
                    changed |= await POBQuestRuntime.TryAcceptQuestAsync(quest.questId);
                }
            }

            return changed;
        }

        private async UniTask TryAcceptNextMainQuestAsync(string completedQuestId)
        {
            // Does nothing if the completed quest has no config, its config is not a
            // POBQuestConfigSO, it names no next quest, or the next quest has already left
            // NotStarted.
            if (!POBQuestRuntime.TryGetConfig(completedQuestId, out var config) ||
                config is not POBQuestConfigSO mainQuest ||
                string.IsNullOrWhiteSpace(mainQuest.NextQuestId) ||
                POBQuestRuntime.GetState(mainQuest.NextQuestId) != QuestState.NotStarted)
                return;

            using IDisposable _ = POBQuestNotifier.SuppressAcceptedAlertsScope();
            await POBQuestRuntime.TryAcceptQuestAsync(mainQuest.NextQuestId);
        }

        private async UniTask<bool> EnsureDailySlotsFreshAsync()
        {
            QuestBoardConfig config = ConfigInitSingleton<QuestBoardConfig>.Current;
            // A slot count of zero or less turns the daily slots off.
            if (config == null || config.DailySlotCount <= 0)
                return false;

            DateTime now = DateTime.UtcNow;
            DateTime lastRefresh = saveData.LastDailyRefreshUtc;
            // Refreshes if the board has never refreshed, or once a full window has passed. With
            // 24 hours and a last refresh at 08:00 UTC, 07:59 the next day does not refresh, but
            // 08:00 does.
            bool shouldRefresh = 
                lastRefresh == DateTime.MinValue ||
                (now - lastRefresh) >= TimeSpan.FromHours(config.DailyRefreshHours);

            if (!shouldRefresh)
            {
                // Inside the window the slots are only topped up. New slots expire at now plus the
                // window, not at the end of the current window.
                return await FillSlotsAsync(
                    saveData.DailySlots,
                    QuestCategory.Daily,
                    config.DailyPool,
                    config.DailySlotCount,
                    GetDailyExpiryUtc(now, config.DailyRefreshHours));
            }

            // Syncs first, so daily quests completed since the last sync count as claimable and
            // survive the removal below.
            SyncSlotList(saveData.DailySlots, QuestCategory.Daily);
            await RemoveExpiredDailySlotsButKeepClaimableAsync(now);
            await FillSlotsAsync(
                saveData.DailySlots,
                QuestCategory.Daily,
                config.DailyPool,
                config.DailySlotCount,
                GetDailyExpiryUtc(now, config.DailyRefreshHours));

            // The stamp is set to this call's time, so the next rollover is measured from now, not
            // from the previous stamp plus the window.
            saveData.LastDailyRefreshUtc = now;
            // Always reports a change on rollover, because the timestamp moved.
            return true;
        }

        private async UniTask<bool> EnsureStandingSlotsPopulatedAsync()
        {
            QuestBoardConfig config = ConfigInitSingleton<QuestBoardConfig>.Current;
            if (config == null || config.StandingSlotCount <= 0)
                return false;

            bool changed = false;
            // Iterates backwards so that RemoveAt does not skip slots. Null slots and every state
            // other than Active or Completed are removed, including PendingRefill and Claimed,
            // which frees their places for refilling.
            for (int i = saveData.StandingSlots.Count - 1; i >= 0; i--)
            {
                QuestBoardSlot slot = saveData.StandingSlots[i];
                if (slot?.State is QuestBoardSlotState.Active or
                    QuestBoardSlotState.Completed)
                    continue;

                saveData.StandingSlots.RemoveAt(i);
                changed = true;
            }

            // Standing slots are given DateTime.MinValue as their expiry.
            changed |= await FillSlotsAsync(
                saveData.StandingSlots,
                QuestCategory.Standing,
                config.StandingPool,
                config.StandingSlotCount,
                DateTime.MinValue);

            return changed;
        }

        private async UniTask<bool> RemoveExpiredDailySlotsButKeepClaimableAsync(DateTime now)
        {
            bool changed = false;
            for (int i = saveData.DailySlots.Count - 1; i >= 0; i--)
            {
                QuestBoardSlot slot = saveData.DailySlots[i];
                if (slot == null)
                {
                    saveData.DailySlots.RemoveAt(i);
                    changed = true;
                    continue;
                }

                // Completed daily slots survive the rollover, so their rewards can still be
                // claimed.
                if (slot.IsClaimable)
                    continue;

                // Active quests are abandoned in the runtime first. The slot is removed whatever
                // the abandon call returns; other states are simply dropped.
                if (slot.State == QuestBoardSlotState.Active && slot.HasQuest)
                    await POBQuestRuntime.TryAbandonQuestAsync(slot.QuestId);

                saveData.DailySlots.RemoveAt(i);
                changed = true;
            }

            return changed;
        }

        private async UniTask<bool> FillSlotsAsync(
            List<QuestBoardSlot> slots,
            QuestCategory category,
            QuestPoolSO pool,
            int targetCount,
            DateTime expiresUtc)
        {
            // Does nothing without a slot list, pool entries or a positive target.
            if (slots == null || pool?.Entries == null || targetCount <= 0)
                return false;

            BuildUsedQuestIds();
            int attempts = 0;
            // The attempt cap is twice the pool size, at least 1, and bounds the loop while
            // accepts keep failing: 5 entries allow at most 10 picks.
            int maxAttempts = Math.Max(1, pool.Entries.Count * 2);
            bool changed = false;

            using IDisposable _ = POBQuestNotifier.SuppressAcceptedAlertsScope();
            // Only Active, Completed and Claimed slots count toward the target, so PendingRefill
            // leftovers do not block refilling.
            while (slots.Count(slot => slot?.State is QuestBoardSlotState.Active or QuestBoardSlotState.Completed or QuestBoardSlotState.Claimed) < targetCount &&
                   attempts++ < maxAttempts)
            {
                QuestPoolEntry entry = PickEntry(pool, usedQuestIds, category);
                // Stops the fill once no eligible candidate remains.
                if (entry?.Quest == null || string.IsNullOrWhiteSpace(entry.QuestId))
                    break;

                // The id is marked as used before the accept, so a failed accept is not retried
                // within the same fill.
                usedQuestIds.Add(entry.QuestId);
                if (!await POBQuestRuntime.TryAcceptQuestAsync(entry.QuestId))
                    continue;

                slots.Add(new QuestBoardSlot
                {
                    Category = category,
                    QuestId = entry.QuestId.Trim(),
                    State = QuestBoardSlotState.Active,
                    AssignedUtc = DateTime.UtcNow,
                    ExpiresUtc = expiresUtc,
                });
                changed = true;
            }

            return changed;
        }

        private QuestPoolEntry PickEntry(
            QuestPoolSO pool,
            HashSet<string> used,
            QuestCategory category)
        {
            // Eligible entries have a quest of this category and a non-blank id that is unused
            // after trimming, and the runtime must report the quest as NotStarted.
            QuestPoolEntry[] candidates = pool.Entries
                .Where(entry =>
                    entry?.Quest != null &&
                    entry.Quest.Category == category &&
                    !string.IsNullOrWhiteSpace(entry.QuestId) &&
                    !used.Contains(entry.QuestId.Trim()) &&
                    POBQuestRuntime.GetState(entry.QuestId) == QuestState.NotStarted)
                .ToArray();

            if (candidates.Length == 0)
                return null;

            // Weighted pick: roll lies in [0, total). For weights 3, 1 and 2 the total is 6; rolls
            // 0 to 2 pick the first entry, 3 picks the second, and 4 to 5 pick the third.
            int totalWeight = candidates.Sum(entry => entry.Weight);
            int roll = UnityEngine.Random.Range(0, totalWeight);
            foreach (QuestPoolEntry candidate in candidates)
            {
                roll -= candidate.Weight;
                if (roll < 0)
                    return candidate;
            }

            return candidates[candidates.Length - 1];
        }

        /// <summary>
        /// Maps runtime quest states onto slot states. Any other runtime state leaves the slot
        /// unchanged, and the result is true if any slot changed.
        /// </summary>
        private bool SyncSlotList(List<QuestBoardSlot> slots, QuestCategory category)
        {
            if (slots == null)
                return false;

            bool changed = false;
            foreach (QuestBoardSlot slot in slots)
            {
                if (slot == null || !slot.HasQuest)
                    continue;

                QuestState questState = POBQuestRuntime.GetState(slot.QuestId);
                QuestBoardSlotState nextState = questState switch
                {
                    QuestState.Completed => QuestBoardSlotState.Completed,
                    QuestState.Submitted => category == QuestCategory.Standing
                        ? QuestBoardSlotState.PendingRefill
                        : QuestBoardSlotState.Claimed,
                    QuestState.Active => QuestBoardSlotState.Active,
                    _ => slot.State,
                };

                if (slot.State == nextState)
                    continue;

                slot.State = nextState;
                changed = true;
            }

            return changed;
        }

        private void BuildUsedQuestIds()
        {
            usedQuestIds.Clear();
            AddUsedQuestIds(saveData.DailySlots);
            AddUsedQuestIds(saveData.StandingSlots);
        }

        private void AddUsedQuestIds(IEnumerable<QuestBoardSlot> slots)
        {
            if (slots == null)
                return;

            foreach (QuestBoardSlot slot in slots)
            {
                if (slot?.HasQuest == true)
                    usedQuestIds.Add(slot.QuestId.Trim());
            }
        }

        /// <summary>
        /// Clamped to at least one hour: 0 hours gives now plus 1 hour. The refresh check in
        /// EnsureDailySlotsFreshAsync uses the unclamped value.
        /// </summary>
        private DateTime GetDailyExpiryUtc(DateTime now, int refreshHours)
        {
            return now.AddHours(Mathf.Max(1, refreshHours));
        }

        /// <summary>
        /// Adds slots for daily and standing quests that getState reports as Active or Completed
        /// but that no board slot references. It depends only on its parameters.
        /// </summary>
        private static bool RestoreBoardManagedQuestSlots(
            QuestBoardSaveData data,
            IReadOnlyList<POBQuestConfigSO> quests,
            Func<string, QuestState> getState,
            DateTime now,
            int dailyRefreshHours)
        {
            if (data == null || quests == null || getState == null)
                return false;

            data.EnsureLists();

            bool changed = false;
            // Restored daily slots expire one window after the saved refresh time, or after now if
            // none is saved. With a last refresh at 10:00 and 24 hours, they expire at 10:00 the
            // next day.
            DateTime lastDailyRefreshUtc = data.LastDailyRefreshUtc == DateTime.MinValue
                ? now
                : data.LastDailyRefreshUtc;

            foreach (POBQuestConfigSO quest in quests)
            {
                if (!quest || string.IsNullOrWhiteSpace(quest.questId))
                    continue;

                if (quest.Category is not (QuestCategory.Daily or QuestCategory.Standing))
                    continue;

                if (HasBoardSlot(data, quest.questId))
                    continue;

                QuestState questState = getState(quest.questId);
                QuestBoardSlotState slotState = questState switch
                {
                    QuestState.Active => QuestBoardSlotState.Active,
                    QuestState.Completed => QuestBoardSlotState.Completed,
                    _ => QuestBoardSlotState.Empty,
                };

                if (slotState == QuestBoardSlotState.Empty)
                    continue;

                var slot = new QuestBoardSlot
                {
                    Category = quest.Category,
                    QuestId = quest.questId.Trim(),
                    State = slotState,
                    AssignedUtc = now,
                };

                if (quest.Category == QuestCategory.Daily)
                {
                    // The first restored daily slot stamps the board as refreshed now, so the next
                    // lobby refresh does not treat the board as never refreshed.
                    if (data.LastDailyRefreshUtc == DateTime.MinValue)
                        data.LastDailyRefreshUtc = now;

                    slot.ExpiresUtc = lastDailyRefreshUtc.AddHours(Mathf.Max(1, dailyRefreshHours));
                    data.DailySlots.Add(slot);
                }
                else
                {
                    data.StandingSlots.Add(slot);
                }

                changed = true;
            }

            return changed;
        }

        private static bool HasBoardSlot(QuestBoardSaveData data, string questId)
        {
            return HasBoardSlot(data.DailySlots, questId) || HasBoardSlot(data.StandingSlots, questId);
        }

        private static bool HasBoardSlot(IEnumerable<QuestBoardSlot> slots, string questId)
        {
            if (slots == null || string.IsNullOrWhiteSpace(questId))
                return false;

            // Compares ordinally after trimming both ids.
            return slots.Any(slot =>
                slot != null &&
                string.Equals(slot.QuestId?.Trim(), questId.Trim(), StringComparison.Ordinal));
        }

        private void SaveQuestAndBoard(bool flush = false)
        {
            // Quest state is written before the board, so a flush covers both.
            POBQuestBridge.SaveQuestState();
            SaveToPermKey();
            if (flush)
                SaveUtilities.FlushDirtyOnly();
        }
    }

    /// <summary>
    /// Serializable slot record that stores its times as UTC tick counts; the DateTime properties
    /// convert to and from those ticks.
    /// </summary>
    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public sealed class QuestBoardSlot
    {
        public QuestCategory Category;
        public string QuestId = string.Empty;
        public QuestBoardSlotState State;
        public long AssignedUtcTicks;
        public long ExpiresUtcTicks;

        public bool HasQuest => !string.IsNullOrWhiteSpace(QuestId);
        /// <summary>
        /// Only Completed slots are claimable; Claimed and PendingRefill slots are already
        /// submitted.
        /// </summary>
        public bool IsClaimable => State == QuestBoardSlotState.Completed;
        public bool IsPendingRefill => State == QuestBoardSlotState.PendingRefill;

        public DateTime AssignedUtc
        {
            // Zero or negative ticks read back as DateTime.MinValue, meaning no time set.
            get => AssignedUtcTicks > 0 ? new DateTime(AssignedUtcTicks, DateTimeKind.Utc) : DateTime.MinValue;
            // Local and Unspecified values are converted to UTC before their ticks are stored.
            set => AssignedUtcTicks = value.ToUniversalTime().Ticks;
        }

        public DateTime ExpiresUtc
        {
            get => ExpiresUtcTicks > 0 ? new DateTime(ExpiresUtcTicks, DateTimeKind.Utc) : DateTime.MinValue;
            set => ExpiresUtcTicks = value.ToUniversalTime().Ticks;
        }

        public void Clear()
        {
            Category = QuestCategory.None;
            QuestId = string.Empty;
            State = QuestBoardSlotState.Empty;
            AssignedUtcTicks = 0L;
            ExpiresUtcTicks = 0L;
        }
    }
}
