using System;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// The reward that rooms of one reward type hand out.
    /// </summary>
    [Serializable]
    public class RewardConfigEntry
    {
        [field: SerializeField] public RewardType RewardType { get; private set; }
        [field: SerializeField] public RewardStruct Reward { get; private set; }
    }
}
