/*
 * Dash enums: speed is either constant or follows a curve over normalized time, and the
 * destination comes from one of seven sources. Unity stores both by integer value.
 */
using DALROVO.CoreSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [MovedFrom(true, sourceAssembly: "DALROVO.Runtime")]
    public enum DashToTargetSpeedMode
    {
        Constant,
        NormalizedTimeCurve
    }

    [MovedFrom(true, sourceAssembly: "DALROVO.Runtime")]
    public enum DashToTargetDestinationMode
    {
        TriggerTarget,
        SourceCore,
        CurrentTarget,
        SourcePosition,
        NearestEnemy,
        Self,
        FacingDirection
    }
}
