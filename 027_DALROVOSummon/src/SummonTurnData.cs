/*
 * Inspector-tunable minimum time, measured on StateNow, that SummonTurn spends before
 * IsTurnComplete returns true.
 */
using System;
using DALROVO.FSMSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Summon;

[Serializable]
[MovedFrom(true, null, "DALROVO.Runtime")]
public class SummonTurnData : StateComponentData<SummonTurn>
{
    [field: SerializeField]
    [field: Tooltip("转身状态的最小持续时间，防止抖动")]
    public float MinTurnDuration { get; private set; } = 0.15f;
}
