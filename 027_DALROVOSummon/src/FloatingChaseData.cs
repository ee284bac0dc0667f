/*
 * Serialized tuning for FloatingChase: ChaseSpeedMultiplier, default 1, scales the floating chase
 * speed when a movement step is built.
 */
using System;
using DALROVO.FSMSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Summon
{
    /// <summary>
    /// 浮空Chase状态数据
    /// </summary>
    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class FloatingChaseData : StateComponentData<FloatingChase>
    {
        [field: SerializeField]
        public float ChaseSpeedMultiplier { get; private set; } = 1f;
    }
}
