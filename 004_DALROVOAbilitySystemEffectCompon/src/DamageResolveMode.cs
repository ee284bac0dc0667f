/*
 * The explicit values 0 and 1 fix which member saved data maps to.
 */
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [MovedFrom(true, sourceAssembly: "DALROVO.Runtime")]
    public enum DamageResolveMode
    {
        Immediate = 0,
        PreviousDashSweep = 1
    }
}
