/*
 * None is 0, so default(CardAbilityInstallDecision) already reads as no verdict.
 */
namespace DALROVO.AbilitySystem.EffectComponents
{
    /// <summary>
    /// 卡牌能力安装规则的最终裁决。Block 优先，未命中规则保持默认行为。
    /// </summary>
    public enum CardAbilityInstallDecision
    {
        None,
        Allow,
        Block
    }
}
