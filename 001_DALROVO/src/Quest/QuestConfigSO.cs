using System.Collections.Generic;
using UnityEngine;

namespace TelnoLio.Quest
{
    /// <summary>
    /// A quest's definition: its id, name, lifecycle, the conditions that complete it and the
    /// rewards that submitting it pays out.
    /// </summary>
    [CreateAssetMenu(fileName = "NewQuestConfig", menuName = "TelnoLio/Quest/Quest Config")]
    public class QuestConfigSO : ScriptableObject
    {
        [Header("Quest")]
        public string questId;
        [Tooltip("Display name, or a loc: reference into the title table.")]
        public string questName;
        public QuestLifecycle lifecycle;
        [Tooltip("Submit as soon as every condition is met.")]
        public bool autoSubmit;

        [SerializeField] private List<QuestCondition> conditions = new List<QuestCondition>();
        [SerializeField] private List<QuestReward> rewards = new List<QuestReward>();

        public List<QuestCondition> Conditions => conditions ??= new List<QuestCondition>();
        public List<QuestReward> Rewards => rewards ??= new List<QuestReward>();
    }
}
