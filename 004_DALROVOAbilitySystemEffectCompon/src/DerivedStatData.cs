/*
 * Option enums for effect components: derived stat refresh and source core, cooldown modifier
 * lifetime, missing entity-state targets, state switch timing, cooldown reduction units, and timed
 * super armor lifetime. Unity stores each by integer value, so new members belong at the end,
 * because reordering shifts saved choices.
 */
using Sirenix.OdinInspector;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    public enum DerivedStatRefreshMode
    {
        ContinuousAfterTrigger,
        SnapshotOnTrigger
    }

    public enum DerivedStatSourceCoreMode
    {
        SameAsTarget,
        SummonOwner
    }

    [MovedFrom(true, sourceAssembly: "DALROVO.Runtime")]
    public enum EntityStateCooldownModifierLifetimeMode
    {
        WhileInstalled,
        ForDuration
    }

    [MovedFrom(true, sourceAssembly: "DALROVO.Runtime")]
    public enum EntityStateRequestMissingTargetPolicy
    {
        WarnAndSkip,
        SilentSkip
    }

    [MovedFrom(true, sourceAssembly: "DALROVO.Runtime")]
    public enum EntityStateSwitchMode
    {
        /// <summary>
        /// LabelText only sets the name Odin shows in the Inspector, so editing these labels leaves
        /// stored values unchanged.
        /// </summary>
        [LabelText("立即切换")]
        Immediate,
        [LabelText("本态退出后切换")]
        AfterCurrentStateExit
    }

    [MovedFrom(true, sourceAssembly: "DALROVO.Runtime")]
    public enum SkillCooldownReductionUnit
    {
        [LabelText("秒")]
        Seconds,
        [LabelText("剩余 CD 百分比")]
        PercentRemaining
    }

    [MovedFrom(true, sourceAssembly: "DALROVO.Runtime")]
    public enum TimedSuperArmorLifetimeMode
    {
        [LabelText("持续时间")]
        ForDuration,
        [LabelText("跟随无敌周期")]
        FollowSuperArmorCycle,
        [LabelText("跟随无敌周期或持续时间")]
        FollowSuperArmorCycleOrDuration
    }
}
