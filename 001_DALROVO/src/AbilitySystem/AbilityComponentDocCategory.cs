namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// Groups components for documentation by the three component interfaces.
    /// </summary>
    public enum AbilityComponentDocCategory
    {
        Trigger,
        Condition,
        Effect
    }
}
