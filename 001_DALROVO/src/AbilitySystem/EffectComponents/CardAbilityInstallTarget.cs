namespace DALROVO.AbilitySystem.EffectComponents
{
    /// <summary>
    /// 目标能力的逻辑分类。不同分类来自不同的数据源，例如 OwnCardAbility 和 Synergy。
    /// </summary>
    public enum CardAbilityInstallTarget
    {
        /// <summary>
        /// Both applies to card and synergy abilities.
        /// </summary>
        CardAbility,
        SynergyAbility,
        Both
    }
}
