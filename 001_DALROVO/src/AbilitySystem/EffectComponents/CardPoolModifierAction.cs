/*
 * Allow = 0 and Block = 1, so an unset action reads as Allow; the tooltips set the tie-break
 * between matching rules.
 */
using UnityEngine;

namespace DALROVO.AbilitySystem.EffectComponents
{
    /// <summary>
    /// 命中规则后的处理方式。当前能力侧效果是允许或从候选卡池中移除卡牌。
    /// </summary>
    public enum CardPoolModifierAction
    {
        [Tooltip("命中时允许卡牌进入候选。多条规则同时命中时，Effect Order 更小的规则优先。")]
        Allow,

        [Tooltip("命中时从候选中移除卡牌。同 Order 下 Block 优先。")]
        Block
    }
}
