using System;
using System.Collections.Generic;
using PixelCrushers.DialogueSystem;
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// A villager's data: its Dialogue System actor, the conversation it starts and the one it
    /// barks, how its relationship is shown, when it unlocks, and what it spawns at which timing.
    /// </summary>
    [CreateAssetMenu(fileName = "NPCData", menuName = "POB/ConfigData/NPCData")]
    public class NPCDataSO : SerializedScriptableObject
    {
        [field: SerializeField] public string Actor { get; private set; }
        [field: SerializeField] public string Conversation { get; private set; }
        [field: SerializeField] public string BarkConversation { get; private set; }
        [field: SerializeField] public BarkOrder LoopBarkOrder { get; private set; }

        /// <summary>
        /// Shown without an unlock check.
        /// </summary>
        [field: SerializeField] public bool DefaultNPC { get; private set; }
        [field: SerializeField] public ProgressInfo UnlockInfo { get; private set; }

        /// <summary>
        /// Takes no gifts, shows no relationship and cannot be refunded.
        /// </summary>
        [field: SerializeField] public bool NoRealtionship { get; private set; }
        [field: SerializeField] public bool HideRelationship { get; private set; }

        [field: SerializeField] public Dictionary<SpawnTiming, SpawnEntry> SpawnConfig { get; private set; } = new();

        /// <summary>
        /// What one timing spawns, and how many times it may do so per activation.
        /// </summary>
        [Serializable]
        public class SpawnEntry
        {
            [field: SerializeField] public int SpawnableTimes { get; private set; } = 1;
            [field: SerializeField] public List<SpawnInfo> SpawnInfos { get; private set; } = new();
        }
    }
}
