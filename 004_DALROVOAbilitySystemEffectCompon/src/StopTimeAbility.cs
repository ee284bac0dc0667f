/*
 * Slows, speeds up or freezes the listed time domains for a timed window. PrepareDomainControl
 * picks the mode from TargetSpeed. ApplyDomainControl and RestoreDomainControl then act on each
 * affected domain using that cached mode, so Prepare must run first and the mode must not change
 * between apply and restore. Speed changes are keyed by a token owned by this instance, so
 * clearing them removes only this effect's modifier.
 */
using System;
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    /// <summary>
    /// 时间控制 Ability。
    /// 可表达时停、减速、加速以及资源惩罚。
    /// </summary>
    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Effect,
        displayName: "时间控制",
        summary: "把指定时间域减速、加速或完全冻结一段实时持续时间。",
        detail: "TargetSpeed 为 0 时等同于时停，并复用域冻结引用计数；0 到 1 之间是时缓；大于 1 可作为未来加速效果。多个时间控制重叠时，系统采用最强控制，即最低速度倍率，效果结束只移除自己的控制 token。")]
    public class TimeControlEffectData : EffectComponentData<TimeControlEffect>, ITimedDomainEffectData
    {
        [field: SerializeField] public float Duration { get; private set; } = 5f;
        
        /// <summary>
        /// 目标时间速度。0 为时停，1 为正常。
        /// </summary>
        [field: SerializeField] public float TargetSpeed { get; private set; } = 0.2f;
        /// <summary>
        /// During restore, a value above zero is passed as the recovery time. For a freeze it means
        /// lerping back to speed 1 over that many seconds, and zero or less means an instant
        /// unfreeze.
        /// </summary>
        [field: SerializeField] public float RecoveryDuration { get; private set; } = 0.3f;

        [field: SerializeField] public TimeDomain[] AffectedDomains { get; private set; } = {
            TimeDomain.Enemy,
            TimeDomain.Environment, 
            TimeDomain.Projectile
        };

        [field: SerializeField] public bool UseResourceDrain { get; private set; } = false;
        [field: SerializeField] public StatType DrainStatType { get; private set; }
        [field: SerializeField] public float DrainPerSecond { get; private set; } = 10f;

        [field: SerializeField] public FeedBacksInfo StartFeedback { get; private set; }
        [field: SerializeField] public FeedBacksInfo EndFeedback { get; private set; }
    }

    public class TimeControlEffect : TimedDomainEffectBase<TimeControlEffectData>
    {
        /// <summary>
        /// This holds the cached mode. For example, TargetSpeed 0 or -0.5 means freeze, and 0.2
        /// means a speed modifier of 0.2.
        /// </summary>
        private bool usesFreeze;
        /// <summary>
        /// The speed modifier is set and cleared with this same object, which is what keeps it
        /// separate from other effects' modifiers.
        /// </summary>
        private readonly object speedToken = new object();

        /// <summary>
        /// Player actions are disabled only when the effect freezes and the Player domain is among
        /// the affected domains. A slowdown never disables them.
        /// </summary>
        protected override bool ShouldDisablePlayerActions =>
            usesFreeze && AffectsDomain(TimeDomain.Player);

        protected override void PrepareDomainControl()
        {
            usesFreeze = data.TargetSpeed <= 0f;
        }

        protected override void ApplyDomainControl(POBTimeSystem timeSystem)
        {
            foreach (var domain in AffectedDomains)
            {
                if (usesFreeze)
                {
                    timeSystem.FreezeDomain(domain);
                }
                else
                {
                    timeSystem.SetDomainSpeedModifier(speedToken, domain, data.TargetSpeed);
                }
            }
        }

        protected override void RestoreDomainControl(POBTimeSystem timeSystem)
        {
            foreach (var domain in AffectedDomains)
            {
                if (usesFreeze)
                {
                    // With RecoveryDuration 0.3, each frozen domain lerps back to speed 1 over 0.3
                    // seconds. With 0 it unfreezes at once.
                    if (data.RecoveryDuration > 0f)
                    {
                        timeSystem.UnfreezeWithLerp(domain, 1f, data.RecoveryDuration);
                    }
                    else
                    {
                        timeSystem.UnfreezeDomain(domain);
                    }
                }
                else
                {
                    // The same RecoveryDuration is passed on when clearing a speed modifier.
                    timeSystem.ClearDomainSpeedModifier(
                        speedToken,
                        domain,
                        data.RecoveryDuration);
                }
            }
        }
    }
}
