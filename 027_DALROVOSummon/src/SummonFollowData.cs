/*
 * Serialized tuning for SummonFollow: FollowSpeedMultiplier, default 1, scales MoveSpeed for all
 * follow moves; TargetUpdateInterval, default 0.5 seconds, spaces target selections.
 */
using System;
using DALROVO.FSMSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Summon
{
    /// <summary>
    /// 召唤物Follow状态数据
    /// </summary>
    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class SummonFollowData : StateComponentData<SummonFollow>
    {
        [field: SerializeField]
        public float FollowSpeedMultiplier { get; private set; } = 1f;
        [field: SerializeField]
        public float TargetUpdateInterval { get; private set; } = 0.5f;
    }
}
