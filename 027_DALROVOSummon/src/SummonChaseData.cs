/*
 * Serialized tuning for SummonChase: ChaseSpeedMultiplier, default 1.2, scales MoveSpeed for every
 * chase walk and drop; for example, MoveSpeed 5 gives 6.
 */
using System;
using DALROVO.FSMSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Summon
{
    /// <summary>
    /// 召唤物Chase状态数据
    /// </summary>
    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class SummonChaseData : StateComponentData<SummonChase>
    {
        [field: SerializeField]
        public float ChaseSpeedMultiplier { get; private set; } = 1.2f;
    }
}
