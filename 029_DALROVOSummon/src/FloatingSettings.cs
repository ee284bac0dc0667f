/*
 * Holds the serialized tuning values for a summon that moves in floating mode. These cover the
 * orbit around its owner, the follow offset, position smoothing and spring response, chase speed,
 * distance and line-of-sight limits, Z-axis aim and movement tilt, bobbing, collision switches and
 * facing-flip debounce. Each value is an auto-property whose backing field Unity serializes, so it
 * is set through the Inspector or asset data while other code can only read it. The initializers
 * are the values a newly created instance starts with.
 */
using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Summon
{
    /// <summary>
    /// Serializable lets Unity store this object inline inside SummonSettings. MovedFrom lets data
    /// recorded against the POB.Runtime assembly still resolve to this type.
    /// </summary>
    [Serializable]
    [MovedFrom(true, null, "POB.Runtime")]
    public class FloatingSettings
    {
        /// <summary>
        /// The field: target puts SerializeField on the compiler-generated backing field, so Unity
        /// saves the value while the private setter keeps it read-only to other code.
        /// </summary>
        [field: SerializeField, Tooltip("召唤物环绕召唤者的半径")]
        public float OrbitRadius { get; private set; } = 2f;

        [field: SerializeField, Tooltip("召唤物环绕旋转的角速度")]
        public float OrbitSpeed { get; private set; } = 45f;

        /// <summary>
        /// With no initializer this starts false, as OrbitLaneId below starts at 0.
        /// </summary>
        [field: SerializeField, Tooltip("启用后以 FollowOffset 为圆心做完整圆周运动（X/Y 同时旋转）；关闭则保持原有仅水平摆动模式")]
        public bool UseCircularOrbit { get; private set; }

        [field: SerializeField, Tooltip("同一召唤者下，轨道组 ID 相同的漂浮召唤物共享环绕角度池，互相均匀分布；轨道组 ID 不同的召唤物各自独立分配。默认 0 表示所有召唤物共用同一轨道组。")]
        public int OrbitLaneId { get; private set; }

        /// <summary>
        /// The new instance starts at X 0 and Y 0.5.
        /// </summary>
        [field: SerializeField, Tooltip("相对于召唤者的偏移。X 根据朝向自动翻转，Y 为高度偏移。环绕运动叠加在此基础上")]
        public Vector2 FollowOffset { get; private set; } = new Vector2(0f, 0.5f);

        [field: SerializeField, Tooltip("是否显示血条上的友军视觉标记。只影响显示，不影响阵营、受击层或目标筛选。")]
        public bool ShowFriendlyMark { get; private set; }

        [field: SerializeField, Tooltip("位置插值的平滑速度（Lerp/Spring 通用）")]
        public float PositionSmoothSpeed { get; private set; } = 5f;

        /// <summary>
        /// Range only limits the Inspector slider to 0.01–1, and values written by any other route
        /// are not clamped.
        /// </summary>
        [field: SerializeField, Tooltip("弹簧阻尼系数，0.01~1.0。越高越稳，越低弹性越强。Drone 参考值=0.6"), Range(0.01f, 1f)]
        public float SpringDamping { get; private set; } = 0.6f;

        [field: SerializeField, Tooltip("弹簧振荡频率 (Hz)，越低越松弛有弹性。Drone 参考值=0.3")]
        public float SpringFrequency { get; private set; } = 0.3f;

        [field: SerializeField, Tooltip("飞向敌人的速度")]
        public float ChaseSpeed { get; private set; } = 12f;

        /// <summary>
        /// Obsolete makes any code that reads this property compile with a warning. HideInInspector
        /// hides it from the Inspector, while SerializeField keeps the stored value loading and
        /// saving with existing assets.
        /// </summary>
        [Obsolete("Floating attack range is derived from attack range data. This field is kept only for serialized compatibility.")]
        [field: SerializeField, HideInInspector]
        public float AttackHoverDistance { get; private set; } = 1.5f;

        [field: SerializeField, Tooltip("与 Owner 的最大距离，超出则钳制位置。0=不限制")]
        public float MaxFollowDistance { get; private set; } = 15f;

        [field: SerializeField, Tooltip("追击中视线被墙壁遮挡超过此时间后放弃目标。0=不检测")]
        public float LosLostTimeout { get; private set; } = 1.5f;

        [field: SerializeField, Tooltip("有目标时 Z 轴微倾朝向目标方向。Chase/Attack 状态均生效，状态切换无缝过渡")]
        public bool EnableAimRotation { get; private set; }

        [field: SerializeField, Tooltip("瞄准时 Z 轴最大倾斜角度（度）。30=微倾，0=不旋转")]
        public float AimMaxTilt { get; private set; } = 30f;

        [field: SerializeField, Tooltip("角度绝对值小于此值时归零，防止持平时微倾抖动。推荐 3~5")]
        public float AimDeadZone { get; private set; } = 3f;

        [field: SerializeField, Tooltip("移动时的 Z 轴倾斜角度")]
        public float TiltAngle { get; private set; } = 15f;

        /// <summary>
        /// The default of 8 and the tooltip's figure of about 0.125 seconds are related as 1/8.
        /// </summary>
        [field: SerializeField, Tooltip("Z 轴旋转的 Slerp 平滑速度。同时影响瞄准倾斜和移动倾斜的过渡。越大越快到位，8≈0.125秒")]
        public float RotationSmoothSpeed { get; private set; } = 8f;

        [field: SerializeField, Tooltip("漂浮时的上下摆动幅度")]
        public float BobAmplitude { get; private set; } = 0.2f;

        [field: SerializeField, Tooltip("漂浮时的上下摆动频率")]
        public float BobFrequency { get; private set; } = 2f;

        /// <summary>
        /// Both collision switches start true.
        /// </summary>
        [field: SerializeField, Tooltip("漂浮召唤物穿透一切物理碰撞")]
        public bool DisablePhysicsCollision { get; private set; } = true;

        [field: SerializeField, Tooltip("保留 Trigger 用于攻击检测")]
        public bool KeepTriggerCollision { get; private set; } = true;

        [field: SerializeField, Tooltip("Linecast 命中墙壁后，召唤物停在碰撞点前方的距离")]
        public float WallCheckMargin { get; private set; } = 0.15f;

        [field: SerializeField, Tooltip("召唤物须越过 Owner X 轴此距离才翻转")]
        public float FlipDeadZone { get; private set; } = 0.8f;

        /// <summary>
        /// With no initializer this starts at 0, which is the value the tooltip describes as no
        /// cooldown.
        /// </summary>
        [field: SerializeField, Tooltip("两次翻转之间的最小间隔（0=无冷却，仅靠死区防抖）")]
        public float FlipCooldown { get; private set; }
    }
}
