/*
 * Lifetime choice: either while the effect is installed or for a set duration. Saved by integer
 * value.
 */
using System;
using UnityEngine;
using Sirenix.OdinInspector;
using DALROVO.CoreSystem;
using Random = System.Random;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [MovedFrom(true, sourceAssembly: "DALROVO.Runtime")]
    public enum PlayerParamLifetimeMode
    {
        WhileInstalled,
        ForDuration
    }
}
