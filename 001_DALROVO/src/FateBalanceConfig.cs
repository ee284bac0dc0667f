/*
 * Inspector-editable tuning asset for fate balancing: good and bad reward pools, curve parameters
 * for gold spending, a per-step gold cost and three outcome weights, all exposed read-only.
 */
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// 命轮配置——控制金币加码曲线和奖励池。
    /// </summary>
    [CreateAssetMenu(fileName = "FateBalanceConfig", menuName = "POB/Divination/Fate Balance Config")]
    public class FateBalanceConfig : Sirenix.OdinInspector.SerializedScriptableObject
    {
        /// <summary>
        /// 正面效果池
        /// </summary>
        [SerializeField, Tooltip("正面效果池")]
        private DivinationReward[] goodRewardPool;

        /// <summary>
        /// 负面效果池
        /// </summary>
        [SerializeField, Tooltip("负面效果池")]
        private DivinationReward[] badRewardPool;

        /// <summary>
        /// 金币→概率曲线系数，值越大递减越慢
        /// </summary>
        [SerializeField, Tooltip("金币→概率曲线系数，值越大递减越慢")]
        private float scaleFactor = 100f;

        /// <summary>
        /// 最大概率偏移（0.35 = 50%→85%）
        /// </summary>
        [SerializeField, Range(0.1f, 0.45f), Tooltip("最大概率偏移（0.35 = 50%→85%）")]
        private float maxBonus = 0.35f;

        /// <summary>
        /// 每次加码花费的金币数
        /// </summary>
        [SerializeField, Tooltip("每次加码花费的金币数")]
        private int goldIncrement = 10;

        /// <summary>
        /// These are plain ranged floats. Their defaults of 0.3, 0.5 and 0.2 sum to 1, but nothing
        /// here keeps an edited set summing to 1.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float goodGoodWeight = 0.3f;
        [SerializeField, Range(0f, 1f)] private float goodBadWeight = 0.5f;
        [SerializeField, Range(0f, 1f)] private float badBadWeight = 0.2f;

        /// <summary>
        /// If these two feed DivinationUtility.ComputeBalanceChance, a scale below 1 acts as 1, and
        /// the chance approaches 0.5 plus MaxBonus, which is 0.6 to 0.95 across the allowed range.
        /// </summary>
        public float ScaleFactor => scaleFactor;
        public float MaxBonus => maxBonus;
        public int GoldIncrement => goldIncrement;
        public float GoodGoodWeight => goodGoodWeight;
        public float GoodBadWeight => goodBadWeight;
        public float BadBadWeight => badBadWeight;
        /// <summary>
        /// The pools return the serialized arrays themselves, and they may be null on an asset
        /// where they were never filled.
        /// </summary>
        public DivinationReward[] GoodRewardPool => goodRewardPool;
        public DivinationReward[] BadRewardPool => badRewardPool;
    }
}
