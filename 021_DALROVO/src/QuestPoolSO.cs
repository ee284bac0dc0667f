/*
 * ScriptableObject asset holding the weighted quest entries that QuestBoardService draws from when
 * it fills slots. Each entry wraps one quest config.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO
{
    [CreateAssetMenu(fileName = "QuestPool", menuName = "DALROVO/Quest/Quest Pool")]
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public sealed class QuestPoolSO : ScriptableObject
    {
        [SerializeField] private List<QuestPoolEntry> entries = new List<QuestPoolEntry>();

        public IReadOnlyList<QuestPoolEntry> Entries => entries;
    }

    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public sealed class QuestPoolEntry
    {
        [SerializeField] private POBQuestConfigSO quest;
        /// <summary>
        /// Min(1) only limits inspector editing; the Weight getter clamps again, so a serialized 0
        /// or negative weight reads as 1.
        /// </summary>
        [SerializeField, Min(1)] private int weight = 1;

        public POBQuestConfigSO Quest => quest;
        public int Weight => Mathf.Max(1, weight);
        /// <summary>
        /// A missing quest reference gives an empty id, which PickEntry rejects.
        /// </summary>
        public string QuestId => quest ? quest.questId : string.Empty;
    }
}
