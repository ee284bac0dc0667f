/*
 * Serialized tuning for SummonIdle: TargetSearchInterval, default 0.5 seconds, is the wait between
 * target searches.
 */
using System;
using DALROVO.FSMSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Summon
{
    /// <summary>
    /// 召唤物Idle状态数据
    /// </summary>
    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class SummonIdleData : StateComponentData<SummonIdle>
    {
        [field: SerializeField]
        public float TargetSearchInterval { get; private set; } = 0.5f;
    }
}
