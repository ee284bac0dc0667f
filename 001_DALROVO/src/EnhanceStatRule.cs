/*
 * Serializable entry pairing one stat with a modifier type, a random value range and a draw weight
 * for enhancement picks.
 */
using DALROVO.CoreSystem;
using DALROVO.ModifierSystem;
using UnityEngine;

namespace DALROVO
{
// 强化方向白名单条目
    [System.Serializable]
    public class EnhanceStatRule
    {
        [Tooltip("属性")]
        public StatType StatType;
        [Tooltip("加成类型")]
        public StatModType ModType = StatModType.Flat;
        [Tooltip("随机值范围")]
        public MinMaxInt ValueRange = new MinMaxInt(1, 5);
        [Tooltip("权重，越大被抽中的几率越高")]
        public int Weight = 1;
        [Tooltip("百分比")]
        public bool IsPercentage;
    }
}
