namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// Groups components for documentation: the three component interfaces, then the finer
    /// groups that component docs name.
    /// </summary>
    public enum AbilityComponentDocCategory
    {
        Trigger,
        Condition,
        Effect,
        Ability,
        AbilityEffect,
        Actor,
        Combat,
        Environment,
        ExecutionFlow,
        Gameplay,
        Presentation,
        Summon,
        SummonAndSubunit,
        Text
    }
}
