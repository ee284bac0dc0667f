/*
 * Serialized tuning for FloatingOrbit: TargetUpdateInterval, default 0.5 seconds, is the wait
 * between target selections.
 */
using System;
using DALROVO.FSMSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Summon
{
    /// <summary>
    /// 浮空Orbit状态数据
    /// </summary>
    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class FloatingOrbitData : StateComponentData<FloatingOrbit>
    {
        [field: SerializeField]
        public float TargetUpdateInterval { get; private set; } = 0.5f;
    }
}
