/*
 * Temporarily overrides a target's super-armor level, and optionally its dodge flag, through
 * per-target owner tokens, so only this effect's own changes are cleared later. Each target Core
 * maps to an ActiveTargetState holding its tokens, receivers, cleanup tween and cycle
 * subscription. Duration-based modes end through a delayed cleanup tween. Cycle-based modes attach
 * the token to the target's current super-armor cycle and end when the receiver reports that token
 * invalidated. FollowSuperArmorCycleOrDuration uses both, and whichever fires first ends it.
 * Executing again on the same target reuses its state and tokens and restarts the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Environment,
        "改霸体",
        "用 owner token 临时修改目标的霸体等级，可选同步修改 Dodge。",
        "这个 Effect 适合技能姿态、霸体窗口、受击反制和子弹命中后临时抗击退。ForDuration 需要正的持续时间，到时只移除本 Effect 自己的改动。FollowSuperArmorCycle 会把 token 附着到目标当前的霸体周期，目标其他霸体来源发生变化时，这层改动会自动被带走。FollowSuperArmorCycleOrDuration 则是两者取先。")]
    [MovedFrom(true, null, "POB.Runtime")]
    public class TimedSuperArmorEffectData : EffectComponentData<TimedSuperArmorEffect>
    {
        [field: SerializeField] public TimedSuperArmorLifetimeMode LifetimeMode { get; private set; }
        [field: SerializeField] public SuperArmorLevel SuperArmorLevel { get; private set; } = SuperArmorLevel.UnStopable;
        [field: SerializeField] public bool ModifyDodge { get; private set; }
        [field: SerializeField] public bool Dodge { get; private set; }
        [field: SerializeField, Tooltip("仅 ForDuration 和 FollowSuperArmorCycleOrDuration 生效"), Min(0)]
        public float Duration { get; private set; } = 1f;
    }

    [MovedFrom(true, null, "POB.Runtime")]
    public class TimedSuperArmorEffect : EffectComponent<TimedSuperArmorEffectData>
    {
        private sealed class ActiveTargetState
        {
            /// <summary>
            /// Created once per state and reused on every re-execution against the same target, so
            /// set and clear calls always use the same owner key.
            /// </summary>
            public object SuperArmorToken { get; } = new object();
            public object DodgeToken { get; } = new object();
            public KnockBackReceiver KnockBackReceiver { get; set; }
            public DamageReceiver DamageReceiver { get; set; }
            public bool CanModifyDodge { get; set; }
            public Tween Tween { get; set; }
            /// <summary>
            /// The exact receiver and delegate are kept so unsubscribing removes this handler and
            /// no other.
            /// </summary>
            public KnockBackReceiver CycleBoundReceiver { get; set; }
            public Action<object> CycleInvalidationHandler { get; set; }
        }

        /// <summary>
        /// An entry exists from application until any end path (timer, cycle invalidation,
        /// OnRemove) removes it.
        /// </summary>
        private readonly Dictionary<Core, ActiveTargetState> activeTargets = new Dictionary<Core, ActiveTargetState>();

        public override void ExecuteEffect(Core target)
        {
            Core targetCore = ResolveTarget(target);
            if (!targetCore)
            {
                Debug.LogWarning($"[TimedSuperArmorEffect] 无法解析目标: {data.Target}");
                return;
            }

            if (!targetCore.TryGetCoreComponent(out KnockBackReceiver knockBackReceiver))
            {
                Debug.LogWarning($"[TimedSuperArmorEffect] Target {targetCore.name} 没有 KnockBackReceiver 组件");
                return;
            }

            DamageReceiver damageReceiver = null;
            // The && short-circuits, so DamageReceiver is looked up only when ModifyDodge is set.
            bool canModifyDodge = data.ModifyDodge && targetCore.TryGetCoreComponent(out damageReceiver);
            if (!canModifyDodge && data.ModifyDodge)
            {
                Debug.LogWarning($"[TimedSuperArmorEffect] Target {targetCore.name} 没有 DamageReceiver 组件，跳过 Dodge 修改");
            }

            // Only pure ForDuration rejects a non-positive Duration.
            // FollowSuperArmorCycleOrDuration with 0 passes here and falls back to cycle-only
            // below.
            if (data.LifetimeMode == TimedSuperArmorLifetimeMode.ForDuration && data.Duration <= 0f)
            {
                Debug.LogWarning("[TimedSuperArmorEffect] ForDuration 模式要求 Duration > 0。请改为正数持续时间，或切换到 FollowSuperArmorCycle。");
                return;
            }

            // State and cycle subscription are in place before the super armor is set, so an
            // invalidation for this token already has a handler.
            ActiveTargetState activeState = GetOrCreateState(targetCore);
            activeState.KnockBackReceiver = knockBackReceiver;
            activeState.DamageReceiver = damageReceiver;
            activeState.CanModifyDodge = canModifyDodge;
            ConfigureCycleBinding(targetCore, activeState, knockBackReceiver);

            if (UsesFollowSuperArmorCycle(data.LifetimeMode))
            {
                knockBackReceiver.SetOwnedSuperArmorAttachedToCurrentCycle(activeState.SuperArmorToken, data.SuperArmorLevel);
            }
            else
            {
                knockBackReceiver.SetOwnedSuperArmor(activeState.SuperArmorToken, data.SuperArmorLevel);
            }

            if (canModifyDodge)
            {
                damageReceiver.SetOwnedDodge(activeState.DodgeToken, data.Dodge);
            }

            // For example, FollowSuperArmorCycleOrDuration with Duration 2 gets a 2 s timer plus
            // the cycle binding. With Duration 0 it gets no timer. FollowSuperArmorCycle clears
            // any timer from an earlier execution.
            if (UsesDuration(data.LifetimeMode) && data.Duration > 0f)
            {
                RefreshCleanupTimer(targetCore);
            }
            else
            {
                ClearCleanupTimer(activeState);
            }
        }

        public override void OnRemove()
        {
            // Clears the owned super armor and dodge on every still-tracked target.
            ClearAllActiveTargets();
        }

        private ActiveTargetState GetOrCreateState(Core targetCore)
        {
            if (activeTargets.TryGetValue(targetCore, out ActiveTargetState activeState))
            {
                return activeState;
            }

            activeState = new ActiveTargetState();
            activeTargets[targetCore] = activeState;
            return activeState;
        }

        /// <summary>
        /// Restarts the cleanup timer. The old tween is detached from the state before being killed
        /// without completing, so its bookkeeping callback finds a mismatch and leaves the entry
        /// alone. Completion clears the target's owned changes.
        /// </summary>
        private void RefreshCleanupTimer(Core targetCore)
        {
            if (!activeTargets.TryGetValue(targetCore, out ActiveTargetState activeState))
            {
                return;
            }

            Tween existingTween = activeState.Tween;
            activeState.Tween = null;
            existingTween?.Kill(false);

            // Declared before assignment so the callback lambda can capture the tween it belongs
            // to.
            Tween cleanupTween = null;
            cleanupTween = LocalTimeTweenBinding
                .DelayedCall(data.Duration, () => ClearTargetState(targetCore), targetCore, () => RemoveTargetBookkeeping(targetCore, cleanupTween))
                .SetLink(targetCore.gameObject);

            activeState.Tween = cleanupTween;
        }

        private void ClearCleanupTimer(ActiveTargetState activeState)
        {
            Tween existingTween = activeState.Tween;
            activeState.Tween = null;
            existingTween?.Kill(false);
        }

        /// <summary>
        /// Non-cycle modes drop any subscription. An existing binding to the same receiver is kept,
        /// so repeated executions do not stack handlers.
        /// </summary>
        private void ConfigureCycleBinding(Core targetCore, ActiveTargetState activeState, KnockBackReceiver knockBackReceiver)
        {
            if (!UsesFollowSuperArmorCycle(data.LifetimeMode))
            {
                UnsubscribeCycleInvalidation(activeState);
                return;
            }

            if (activeState.CycleBoundReceiver == knockBackReceiver && activeState.CycleInvalidationHandler != null)
            {
                return;
            }

            UnsubscribeCycleInvalidation(activeState);
            activeState.CycleBoundReceiver = knockBackReceiver;
            activeState.CycleInvalidationHandler = invalidatedToken =>
            {
                // The event fires for any owner's token, so only this state's own token triggers
                // cleanup.
                if (!ReferenceEquals(invalidatedToken, activeState.SuperArmorToken))
                {
                    return;
                }

                HandleCycleInvalidation(targetCore);
            };
            knockBackReceiver.OwnedSuperArmorTokenInvalidated += activeState.CycleInvalidationHandler;
        }

        private void UnsubscribeCycleInvalidation(ActiveTargetState activeState)
        {
            if (activeState.CycleBoundReceiver != null && activeState.CycleInvalidationHandler != null)
            {
                activeState.CycleBoundReceiver.OwnedSuperArmorTokenInvalidated -= activeState.CycleInvalidationHandler;
            }

            activeState.CycleBoundReceiver = null;
            activeState.CycleInvalidationHandler = null;
        }

        /// <summary>
        /// Only the dodge change is cleared here; the super-armor token is not cleared by this
        /// method before the state is dropped.
        /// </summary>
        private void HandleCycleInvalidation(Core targetCore)
        {
            if (!activeTargets.TryGetValue(targetCore, out ActiveTargetState activeState))
            {
                return;
            }

            if (activeState.CanModifyDodge && activeState.DamageReceiver)
            {
                activeState.DamageReceiver.ClearOwnedDodge(activeState.DodgeToken);
            }

            RemoveTargetState(targetCore, activeState);
        }

        private void ClearTargetState(Core targetCore)
        {
            if (!activeTargets.TryGetValue(targetCore, out ActiveTargetState activeState))
            {
                return;
            }

            activeState.KnockBackReceiver?.ClearOwnedSuperArmor(activeState.SuperArmorToken);
            if (activeState.CanModifyDodge && activeState.DamageReceiver)
            {
                activeState.DamageReceiver.ClearOwnedDodge(activeState.DodgeToken);
            }

            RemoveTargetState(targetCore, activeState);
        }

        /// <summary>
        /// Removes the entry only if cleanupTween is still the state's current timer, so a
        /// superseded tween cannot drop a refreshed target.
        /// </summary>
        private void RemoveTargetBookkeeping(Core targetCore, Tween cleanupTween)
        {
            if (!activeTargets.TryGetValue(targetCore, out ActiveTargetState activeState))
            {
                return;
            }

            if (!ReferenceEquals(activeState.Tween, cleanupTween))
            {
                return;
            }

            activeState.Tween = null;
            activeTargets.Remove(targetCore);
        }

        /// <summary>
        /// The entry is removed before the timer is killed, so the kill's bookkeeping callback
        /// finds nothing to remove.
        /// </summary>
        private void RemoveTargetState(Core targetCore, ActiveTargetState activeState)
        {
            UnsubscribeCycleInvalidation(activeState);
            activeTargets.Remove(targetCore);
            ClearCleanupTimer(activeState);
        }

        private static bool UsesFollowSuperArmorCycle(TimedSuperArmorLifetimeMode lifetimeMode)
        {
            return lifetimeMode is TimedSuperArmorLifetimeMode.FollowSuperArmorCycle
                or TimedSuperArmorLifetimeMode.FollowSuperArmorCycleOrDuration;
        }

        private static bool UsesDuration(TimedSuperArmorLifetimeMode lifetimeMode)
        {
            return lifetimeMode is TimedSuperArmorLifetimeMode.ForDuration
                or TimedSuperArmorLifetimeMode.FollowSuperArmorCycleOrDuration;
        }

        private void ClearAllActiveTargets()
        {
            // Keys are copied first because ClearTargetState removes entries from the dictionary
            // while the loop runs.
            foreach (Core targetCore in activeTargets.Keys.ToArray())
            {
                ClearTargetState(targetCore);
            }
        }
    }
}
