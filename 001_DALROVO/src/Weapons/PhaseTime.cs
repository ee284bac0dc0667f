/*
 * Serializable pair of an attack phase and its duration in seconds, both set only in the
 * Inspector. CheckPhase tells whether this entry matches a given phase, so a list of entries can
 * be searched by phase.
 */
using System;

using UnityEngine;

namespace DALROVO.Weapons
{   
    /// <summary>
    /// 攻击阶段时序结构体。
    /// 定义单个攻击阶段及其持续时长。
    /// </summary>
    [Serializable]
    public struct PhaseTime
    {
        /// <summary>攻击阶段类型。</summary>
        [field: SerializeField]
        public AttackPhases Phase { get; private set; }

        /// <summary>该阶段的持续时长（秒）。</summary>
        [field: SerializeField]
        public float Duration { get; private set; }
        public bool CheckPhase(AttackPhases phase)
        {
            return phase == Phase;
        }
    }

}
