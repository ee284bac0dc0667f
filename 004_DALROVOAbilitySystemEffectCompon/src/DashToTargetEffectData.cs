/*
 * Serialized, inspector-editable settings that DashToTargetEffect reads while resolving the
 * destination, the speed, the stop conditions and the release of velocity.
 */
using System;
using DALROVO.CoreSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [Serializable]
    [DALROVO.AbilitySystem.AbilityComponentDoc(AbilityComponentDocCategory.ExecutionFlow, "冲刺到目标",
        summary: "让目标 Core 朝指定目的地持续冲刺一小段时间。",
        detail: "DashToTargetEffect 只负责移动和等待完成，不直接造成伤害。SpeedMode=Constant 保持固定 Speed；NormalizedTimeCurve 按已用冲刺时间 / MaxDuration 采样 SpeedCurve，并把非负 Y 值作为 Speed 倍率。把 DamageAbility 放在它后面并配置更大的 Effect Order，即可组合出“冲刺过去后造成伤害”的能力；DamageAbility.ResolveMode=PreviousDashSweep 时则沿本次冲刺路径在接触帧结算 SelfDamageInfos，并携带冲刺方向供方向破绽判断。DestinationMode=Self 始终使用 Ability 持有者/宿主 Core 作为目的地，与决定被移动 Core 的 Effect Target 独立；例如 Target=FromTrigger + DestinationMode=Self 可把 Aura 目标拉向宿主。FacingDirection 使用移动目标开始冲刺时的当前面朝方向；关闭 TrackDestination 后不会选取或切换敌人，适合固定穿刺。EnableNearestEnemyLockBuff 开启、NearestEnemyLockBuff 配置且移动目标持有该 Buff 时，起手锁定最近的有效敌人并在冲刺期间追踪同一 Core，不会中途换目标；起手没有有效敌人时回退 DestinationMode，目标失效时沿最后有效位置继续。SourceCore 是触发上下文来源，不等同于宿主。InputActionTrigger 不提供敌方目标，需要自动索敌时使用 DestinationMode=NearestEnemy，并让后续 DamageAbility 使用 SelfDamageInfos 的 HitBox；只有能力持有者已维护 CurrentTarget 时才使用 CurrentTarget。目标型触发可用 DestinationMode=TriggerTarget，并让后续 DamageAbility 使用 TargetDamageInfos。HorizontalOnly 只接管水平速度，不会覆盖空中的重力下落速度。若无法解析移动目标或目的地，本组件会中止后续 Effect，避免无目标时继续结算伤害。")]
    [MovedFrom(true, null, "POB.Runtime")]
    public class DashToTargetEffectData : EffectComponentData<DashToTargetEffect>
    {
        /// <summary>
        /// Off by default, so the lock buff is ignored unless this is enabled.
        /// </summary>
        [field: SerializeField]
        [field: Tooltip("默认关闭，兼容未配置该字段的既有资产。开启后才读取 NearestEnemyLockBuff。")]
        public bool EnableNearestEnemyLockBuff { get; private set; }
        [field: SerializeField]
        [field: Tooltip("Constant 使用固定 Speed；NormalizedTimeCurve 按已用冲刺时间 / MaxDuration 采样速度倍率曲线。")]
        public DashToTargetSpeedMode SpeedMode { get; private set; }
        /// <summary>
        /// Added to every resolved destination, including the locked enemy's DamagePosition.
        /// </summary>
        [field: SerializeField] public Vector3 DestinationOffset { get; private set; }
        [field: SerializeField]
        [field: Tooltip("Self 使用 Ability 持有者/宿主 Core；FacingDirection 使用移动目标的当前面朝方向；两者都与 Effect Target 独立。")]
        public DashToTargetDestinationMode DestinationMode { get; private set; } =
            DashToTargetDestinationMode.CurrentTarget;
        [field: SerializeField] [field: Tooltip("移动目标持有该 Buff 时，起手锁定最近敌人并持续追踪同一 Core；无目标时回退 DestinationMode。")]
        public BuffType NearestEnemyLockBuff { get; private set; } = BuffType.None;

        /// <summary>
        /// The Min attribute only constrains the inspector. The effect also rejects values that are
        /// not finite and positive at runtime.
        /// </summary>
        [field: SerializeField] [field: Min(0.01f)] [field: Tooltip("固定模式下是实际速度；曲线模式下是乘以曲线 Y 值前的基础速度。")] public float Speed { get; private set; } = 20f;
        /// <summary>
        /// The default is a flat curve at 1, so curve mode behaves like constant speed until the
        /// curve is edited.
        /// </summary>
        [field: SerializeField]
        [field: Tooltip("X=已用冲刺时间/最长持续时间（0..1），Y=基础速度倍率；负值按 0 处理，曲线为空时使用 1 倍。")]
        public AnimationCurve SpeedCurve { get; private set; } = AnimationCurve.Constant(0f, 1f, 1f);
        /// <summary>
        /// Measured on the mover's gameplay clock. It also defines the 0..1 time axis of the curve.
        /// </summary>
        [field: SerializeField] [field: Min(0.01f)] public float MaxDuration { get; private set; } = 0.35f;
        /// <summary>
        /// Compared as a squared distance, and against horizontal distance only when HorizontalOnly
        /// is set.
        /// </summary>
        [field: SerializeField] [field: Min(0f)] public float StopDistance { get; private set; } = 0.75f;

        /// <summary>
        /// When off, the start snapshot is kept for the whole dash.
        /// </summary>
        [field: SerializeField] public bool TrackDestination { get; private set; } = true;
        [field: SerializeField] public bool HorizontalOnly { get; private set; } = true;
        [field: SerializeField] public bool FaceDestination { get; private set; } = true;
        /// <summary>
        /// Controls two things: whether arrival ends the dash, and whether velocity is zeroed on
        /// release.
        /// </summary>
        [field: SerializeField] public bool StopOnComplete { get; private set; } = true;
    }
}
