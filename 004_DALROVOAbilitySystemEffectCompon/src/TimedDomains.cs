/*
 * TimeStopEffect freezes each configured time domain when the timed run starts and unfreezes each
 * one when it ends. When RecoveryDuration is positive it lerps each domain's scale back to 1
 * instead of snapping. Player actions are disabled only when the Player domain is in the affected
 * list. TimeStopEffectData supplies the duration, drain, feedback and domain settings that the
 * shared base reads through ITimedDomainEffectData.
 */
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [MovedFrom(true, null, "POB.Runtime")]
    public class TimeStopEffect : TimedDomainEffectBase<TimeStopEffectData>
    {
        /// <summary>
        /// The default domain list has no Player entry, so player actions stay enabled unless
        /// Player is added.
        /// </summary>
        protected override bool ShouldDisablePlayerActions => AffectsDomain(TimeDomain.Player);

        protected override void ApplyDomainControl(POBTimeSystem timeSystem)
        {
            foreach (TimeDomain domain in AffectedDomains)
            {
                timeSystem.FreezeDomain(domain);
            }
        }

        protected override void RestoreDomainControl(POBTimeSystem timeSystem)
        {
            foreach (TimeDomain domain in AffectedDomains)
            {
                // For example, 0.3 lerps each domain back to scale 1 over 0.3 seconds; 0 or a
                // negative value unfreezes it at once.
                if (data.RecoveryDuration > 0f)
                {
                    timeSystem.UnfreezeWithLerp(domain, 1f, data.RecoveryDuration);
                }
                else
                {
                    timeSystem.UnfreezeDomain(domain);
                }
            }
        }
    }

    [System.Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Environment,
        "时停",
        "进入时停状态，冻结指定时间域。",
        "使用 POBTimeSystem 域冻结，不修改 Time.timeScale。可配置影响哪些域（敌人、投射物、环境等），支持资源消耗维持和平滑恢复。")]
    [MovedFrom(true, null, "POB.Runtime")]
    public class TimeStopEffectData : EffectComponentData<TimeStopEffect>, ITimedDomainEffectData
    {
        /// <summary>
        /// Seconds of the base tween, which runs with SetUpdate(true), so it is independent of
        /// Time.timeScale.
        /// </summary>
        [field: SerializeField] public float Duration { get; private set; } = 5f;
        [field: SerializeField] public bool UseResourceDrain { get; private set; } = false;
        [field: SerializeField] public float DrainPerSecond { get; private set; } = 10f;
        [field: SerializeField] public StatType DrainStatType { get; private set; }
        /// <summary>
        /// Every listed domain is frozen and later restored; a null array acts as no domains.
        /// </summary>
        [field: SerializeField] public TimeDomain[] AffectedDomains { get; private set; } = new[]
        {
            TimeDomain.Enemy,
            TimeDomain.Projectile,
            TimeDomain.Environment
        };
        [field: SerializeField] public bool AccumulateDamage { get; private set; } = false;
        [field: SerializeField] public float AccumulatedDamageMultiplier { get; private set; } = 1.5f;
        [field: SerializeField] public float RecoveryDuration { get; private set; } = 0.3f;
        [field: SerializeField] public DALROVO.FeedBacksInfo StartFeedback { get; private set; }
        [field: SerializeField] public DALROVO.FeedBacksInfo EndFeedback { get; private set; }
    }
}
