/*
 * Picks Ratio = 0 or Formula = 1 as the stat calculation mode.
 */
namespace DALROVO.AbilitySystem.EffectComponents
{
    public enum AbilityStatCalculationMode
    {
        Ratio,
        Formula
    }
}
