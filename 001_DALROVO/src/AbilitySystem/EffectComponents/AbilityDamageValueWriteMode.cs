namespace DALROVO.AbilitySystem.EffectComponents
{
    /// <summary>
    /// Add raises the current value; Set replaces it, for example 10 with Add 5 gives 15 and with
    /// Set 5 gives 5.
    /// </summary>
    public enum AbilityDamageValueWriteMode
    {
        /// <summary>
        /// 在原有伤害/击退值上叠加写入值。
        /// </summary>
        Add,

        /// <summary>
        /// 覆盖写入当前槽位上的伤害/击退值。
        /// </summary>
        Set
    }
}
