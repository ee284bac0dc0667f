/*
 * Extends IPobFormulaValueContext with float lookups for resource and stat, and an int lookup for
 * buff stacks.
 */
using DALROVO.AbilitySystem;

namespace DALROVO
{
    public interface IValueContext : IPobFormulaValueContext
    {
        float GetResource(global::ResourceType type);
        int GetBuffStacks(BuffType type);
        float GetStat(global::StatType type);
    }
}
