namespace DALROVO.AbilitySystem.EffectComponents
{
    /// <summary>
    /// Which value of a stat a derived calculation reads: its maximum or its current value.
    /// </summary>
    public enum DerivedStatSourceValueMode
    {
        Max,
        Current
    }
}
