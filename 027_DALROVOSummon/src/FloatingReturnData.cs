/*
 * Serialized tuning for the floating return state: ReturnSpeedMultiplier, default 1.5, and the
 * boolean ClearTargetOnEnter, true by default.
 */
using System;
using DALROVO.FSMSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Summon
{
    /// <summary>
    /// 浮空Return状态数据
    /// </summary>
    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class FloatingReturnData : StateComponentData<FloatingReturn>
    {
        [field: SerializeField]
        public float ReturnSpeedMultiplier { get; private set; } = 1.5f;
        [field: SerializeField]
        public bool ClearTargetOnEnter { get; private set; } = true;
    }
}
