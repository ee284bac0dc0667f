using System;
using System.Collections.Generic;
using TelnoLio.Quest;

namespace DALROVO
{
    /// <summary>
    /// Durable record of quest state transitions for analytics. Transitions queue as pending
    /// events, saved with the quest state; on load, quests whose state changed without a recorded
    /// transition (for example after a crash before the save) get one. Pending events wait for an
    /// analytics sink: none runs in this build, so they stay queued, capped at MaxPending (oldest
    /// dropped first).
    /// </summary>
    public static class POBQuestAnalytics
    {
        private const string SaveKey = "QuestAnalytics";
        private const int MaxPending = 200;

        private static SaveData state = new SaveData();

        [Serializable]
        public sealed class PendingEvent
        {
            public string QuestId;
            public string EventName;
            public long OccurredAtUnixMs;
        }

        [Serializable]
        public sealed class SaveData
        {
            public List<PendingEvent> Pending = new List<PendingEvent>();
            public Dictionary<string, QuestState> LastStates = new Dictionary<string, QuestState>();
        }

        public static IReadOnlyList<PendingEvent> Pending => state.Pending;

        public static void RecordStateTransition(string questId, string eventName)
        {
            if (string.IsNullOrWhiteSpace(questId) || string.IsNullOrWhiteSpace(eventName))
                return;

            state.Pending.Add(new PendingEvent
            {
                QuestId = questId,
                EventName = eventName,
                OccurredAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });
            if (state.Pending.Count > MaxPending)
                state.Pending.RemoveRange(0, state.Pending.Count - MaxPending);

            QuestManager manager = QuestManager.Instance;
            if (manager != null)
                state.LastStates[questId] = manager.GetQuestState(questId);
        }

        /// <summary>No analytics sink runs in this build, so pending events are kept for a later one.</summary>
        public static void RetryPendingEvents()
        {
            if (state.Pending.Count > MaxPending)
                state.Pending.RemoveRange(0, state.Pending.Count - MaxPending);
        }

        public static void SaveState()
        {
            SaveUtilities.AddPermKey(SaveKey, state);
        }

        public static void LoadAndReconcile(QuestManager manager)
        {
            state = SaveUtilities.LoadPermKey<SaveData>(SaveKey, null) ?? new SaveData();
            state.Pending ??= new List<PendingEvent>();
            state.LastStates ??= new Dictionary<string, QuestState>();
            if (manager == null)
                return;

            var questIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (QuestRuntimeData quest in manager.GetActiveQuests())
                questIds.Add(quest.questId);
            foreach (QuestHistoryData history in manager.GetSaveData().history)
                questIds.Add(history.questId);

            foreach (string questId in questIds)
            {
                QuestState current = manager.GetQuestState(questId);
                state.LastStates.TryGetValue(questId, out QuestState recorded);
                if (current == recorded)
                    continue;

                string eventName = current switch
                {
                    QuestState.Active => "quest_started",
                    QuestState.Successful => "quest_completed",
                    QuestState.TheEnd => "quest_submitted",
                    _ => null
                };
                if (eventName != null)
                    RecordStateTransition(questId, eventName);
            }
        }
    }
}
