/*
 * Serializable quest gate for relics: a blank quest id means the relic is always unlocked, and
 * otherwise the quest's runtime state must be TheEnd.
 */
using System;
using UnityEngine;

namespace DALROVO
{
    [Serializable]
    public struct RelicUnlockRequirement
    {
        [SerializeField]
        [POBQuestIdDropdown]
        [Tooltip("留空表示默认解锁；填写后需要该任务达到 TheEnd。")]
        private string questId;

        public RelicUnlockRequirement(string questId)
        {
            this.questId = questId;
        }

        public string QuestId => questId;
        public bool HasQuestRequirement => !string.IsNullOrWhiteSpace(questId);

        /// <summary>
        /// Reads the quest state at call time, with no cached result, so the answer follows quest
        /// progress.
        /// </summary>
        public bool IsSatisfied()
        {
            return !HasQuestRequirement ||
                   POBQuestRuntime.GetState(questId) == TelnoLio.Quest.QuestState.TheEnd;
        }
    }
}
