/*
 * Three match modes valued 0 to 2, and each tooltip names the card data it reads; unlike
 * CardAbilityInstallMatchMode, there is no All member.
 */
using UnityEngine;

namespace DALROVO.AbilitySystem.EffectComponents
{
    /// <summary>
    /// 匹配方式只定义“这张卡在候选时属于谁”。行为始终留给 ModifierAction，
    /// 避免把 Exclude/QuantityAffect 里已验证的二维模型重新塞进一个失败枚举。
    /// </summary>
    public enum CardPoolModifierMatchMode
    {
        [Tooltip("按 CardDataSO.NegativeTypes 匹配。")]
        NegativeEffectCards,

        [Tooltip("按主系列或 ExtraSeries 匹配。")]
        ItemSeries,

        [Tooltip("按 CardDataSO 引用或卡牌 ID 精确匹配。")]
        ExplicitCards
    }
}
