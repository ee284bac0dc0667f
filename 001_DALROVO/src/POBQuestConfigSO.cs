using UnityEngine;
using TelnoLio.Quest;

namespace DALROVO
{
    /// <summary>
    /// POB Quest config. Uses the Zero Quest runtime schema and adds POB Quest Board metadata.
    /// </summary>
    [CreateAssetMenu(fileName = "NewPOBQuestConfig", menuName = "POB/Quest/Quest Config")]
    public sealed class POBQuestConfigSO : QuestConfigSO
    {
        [Header("POB Board")]
        [SerializeField, Tooltip("None means this quest is internal/hidden and will not appear on the Quest Board.")]
        private QuestCategory category;

        [SerializeField] private QuestRarity rarity;
        /// <summary>
        /// Only meant for main quests; empty means no follow-up.
        /// </summary>
        [SerializeField, Tooltip("Optional next main quest accepted after this main quest is claimed/submitted.")]
        private string nextQuestId;

        public QuestCategory Category => category;
        public QuestRarity Rarity => rarity;
        public string NextQuestId => nextQuestId;
    }
}
