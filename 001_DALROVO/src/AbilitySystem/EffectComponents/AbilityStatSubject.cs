/*
 * Names three stat subjects: AbilityOwner = 0, EffectTarget = 1, TriggerSource = 2.
 */
namespace DALROVO.AbilitySystem.EffectComponents
{
    public enum AbilityStatSubject
    {
        AbilityOwner,
        EffectTarget,
        TriggerSource
    }
}
