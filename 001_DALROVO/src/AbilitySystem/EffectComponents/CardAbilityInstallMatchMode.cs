namespace DALROVO.AbilitySystem.EffectComponents
{
    /// <summary>
    /// 匹配方式只描述“哪一类卡”。匹配之后由 ModifierAction 决定是 Allow 还是 Block。
    /// </summary>
    public enum CardAbilityInstallMatchMode
    {
        /// <summary>
        /// All matches every card without checking its type.
        /// </summary>
        All,
        NegativeEffectCards,
        ItemSeries,
        ExplicitCards
    }
}
