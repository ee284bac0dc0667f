/*
 * Serializable reward entry: one resource type and a non-negative amount granted per cycle.
 */
using System;
using UnityEngine;

namespace TALVOLIX
{
    /// <summary>
    /// 挂机奖励条目（单位为"每周期产出"）。
    /// </summary>
    [Serializable]
    public sealed class IdleRewardEntry
    {
        public ResourceType resourceType = ResourceType.BloodSample; // 奖励资源类型
        [Min(0)] public int amount = 10; // 每周期奖励数量
    }
}
