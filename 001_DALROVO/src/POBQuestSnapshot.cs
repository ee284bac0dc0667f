/*
 * Two immutable value types for quest data. One holds a quest's id, title, state, lifecycle and
 * objective snapshots; the other holds a quest's id, title and completion count.
 */
using TelnoLio.Quest;

namespace DALROVO
{
    public readonly struct POBQuestSnapshot
    {
        public readonly string QuestId;
        public readonly string Title;
        public readonly QuestState State;
        public readonly QuestLifecycle Lifecycle;
        /// <summary>
        /// The constructor stores the caller's array itself, so readonly fixes only the reference
        /// and its elements can still be replaced.
        /// </summary>
        public readonly POBQuestObjectiveSnapshot[] Objectives;

        public POBQuestSnapshot(string questId, string title, QuestState state, QuestLifecycle lifecycle, POBQuestObjectiveSnapshot[] objectives)
        {
            QuestId = questId;
            Title = title;
            State = state;
            Lifecycle = lifecycle;
            Objectives = objectives;
        }
    }

    public readonly struct POBQuestHistorySnapshot
    {
        public readonly string QuestId;
        public readonly string Title;
        public readonly int CompletionCount;

        public POBQuestHistorySnapshot(string questId, string title, int completionCount)
        {
            QuestId = questId;
            Title = title;
            CompletionCount = completionCount;
        }
    }
}
