/*
 * None is 0, so default(CardPoolModifierDecision) already means that no rule matched.
 */
namespace DALROVO.AbilitySystem.EffectComponents
{
    /// <summary>
    /// 聚合后的卡池候选裁决。None 表示没有规则命中，保持动作调用方自己的默认逻辑。
    /// </summary>
    public enum CardPoolModifierDecision
    {
        None,
        Allow,
        Block
    }
}
