using System;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Unlock rule shared by drones, drone parts, talents and the drone system itself. An empty or
    /// whitespace quest id means unlocked by default; otherwise the quest must have reached TheEnd
    /// in the player's quest progress.
    /// </summary>
    [Serializable]
    public class DroneUnlockRequirement
    {
        [SerializeField]
        [POBQuestIdDropdown]
        [Tooltip("留空表示默认解锁；填写后需要该任务达到 TheEnd。")]
        private string questId;

        public DroneUnlockRequirement() { }

        public DroneUnlockRequirement(string questId)
        {
            this.questId = questId;
        }

        public string QuestId => questId;
        public bool HasQuestRequirement => !string.IsNullOrWhiteSpace(questId);

        /// <summary>
        /// Queries the quest runtime on every call, so a quest finished mid-session unlocks at once.
        /// </summary>
        public bool IsSatisfied()
        {
            return !HasQuestRequirement ||
                   POBQuestRuntime.GetState(questId) == TelnoLio.Quest.QuestState.TheEnd;
        }
    }
}
