/*
 * Chooses between applying to a single target and applying to all eligible targets.
 */
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO.AbilitySystem.EffectComponents
{
    public enum AddDirectionalVitalMode
    {
        SingleTarget,
        AllEligibleTargets
    }
}
