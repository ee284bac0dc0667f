/*
 * Scriptable tarot card asset built on Odin's SerializedScriptableObject. It holds names, an
 * index, a sprite and a ReverseCost, and for each orientation a description plus an array of
 * DivinationReward entries.
 */
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO
{
    // =========================================================================
    // 占卜框架 — 塔罗牌数据
    // =========================================================================

    /// <summary>
    /// 塔罗牌资产。每张牌定义正/逆两个方向的描述与奖励列表。
    /// </summary>
    [CreateAssetMenu(fileName = "NewTarotCard", menuName = "POB/Divination/TarotCard")]
    public class TarotCardSO : SerializedScriptableObject
    {
        /// <summary>
        /// 卡牌名称
        /// </summary>
        [field: SerializeField] public string CardName { get; private set; }

        /// <summary>
        /// 卡牌中文名称
        /// </summary>
        [field: SerializeField] public string CardNameCN { get; private set; }

        /// <summary>
        /// 卡牌索引
        /// </summary>
        [field: SerializeField] public int CardIndex { get; private set; }
        /// <summary>
        /// The reward arrays below may be null on assets that were never filled;
        /// DivinationRewardResolver.Resolve returns early on a null array. ReverseCost's
        /// initializer of 50 applies only to newly created assets, and existing ones keep their
        /// serialized value.
        /// </summary>
        [field: SerializeField] public Sprite CardSprite { get; private set; }

        /// <summary>正位描述文本。</summary>
        [field: SerializeField] public string UprightDescription { get; private set; }
        /// <summary>正位奖励池。</summary>
        [field: SerializeField] public DivinationReward[] UprightRewards { get; private set; }

        /// <summary>逆位描述文本。</summary>
        [field: SerializeField] public string ReversedDescription { get; private set; }
        /// <summary>逆位奖励池。</summary>
        [field: SerializeField] public DivinationReward[] ReversedRewards { get; private set; }

        /// <summary>逆位→正位（消灾）的基础金币费用。</summary>
        [field: SerializeField, Tooltip("逆位→正位（消灾）的基础金币费用")]
        public int ReverseCost { get; private set; } = 50;
    }
}
