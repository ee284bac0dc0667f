namespace DALROVO.AbilitySystem.EffectComponents
{
    /// <summary>
    /// 与 CardPoolModifierAction 平行，但作用在 OwnCardAbility 的 InstallFilterStep 中。
    /// </summary>
    public enum CardAbilityInstallModifierAction
    {
        /// <summary>
        /// Applied after a match mode selects the cards.
        /// </summary>
        Allow,
        Block
    }
}
