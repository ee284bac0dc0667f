using System;

using UnityEngine;

namespace DALROVO.Weapons
{
    /// <summary>
    /// 拉弓/蓄力结构体。
    /// 定义武器的蓄力拉弓阶段属性，包括蓄力动画曲线和蓄力时长。
    /// </summary>
    [Serializable]
    public class DrawStruct : AttackData
    {
        /// <summary>蓄力过程中的动画曲线。</summary>
        public AnimationCurve curve;

        /// <summary>蓄力拉弓时长（秒）。</summary>
        public float drawTime;
    }
}
