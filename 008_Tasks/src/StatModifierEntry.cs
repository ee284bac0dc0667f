/*
 * Serializable pair linking a stat type to a current-value modification.
 */
using System;
using DALROVO.AbilitySystem.EffectComponents;

[Serializable]
public struct StatModifierEntry
{
    public StatType StatType;
    public CurrentStatModification Modification;
}
