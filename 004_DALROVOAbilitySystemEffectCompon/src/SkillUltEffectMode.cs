/*
 * Bit flags, so one field can request several effects at once. For example, ResetSkillCD |
 * AddUltEnergy is 1 | 8 = 9, and None (0) requests nothing.
 */
using System;
using DALROVO.CoreSystem;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [Flags]
    [MovedFrom(true, sourceAssembly: "DALROVO.Runtime")]
    public enum SkillUltEffectMode
    {
        None = 0,
        ResetSkillCD = 1 << 0,
        ReduceSkillCD = 1 << 1,
        AddSkillStacks = 1 << 2,
        AddUltEnergy = 1 << 3,
        ReduceUltEnergy = 1 << 4
    }
}
