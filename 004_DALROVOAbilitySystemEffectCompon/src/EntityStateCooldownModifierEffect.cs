/*
 * Adds per-state cooldown modifiers to the Entity behind a target Core, tagging them with a token
 * object kept for each entity so they can be removed as a group. Repeated executions on one entity
 * reuse its token, so the old modifiers are replaced rather than stacked. ForDuration restarts a
 * delayed cleanup tween on each execution. Other lifetimes cancel any pending timer, so the
 * modifiers remain until OnRemove. Every path that ends a target's state goes through
 * ClearTargetState.
 */
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using DALROVO.CoreSystem;
using DALROVO.FSMSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [MovedFrom(true, null, "POB.Runtime")]
    public class EntityStateCooldownModifierEffect : EffectComponent<EntityStateCooldownModifierEffectData>
    {
        /// <summary>
        /// Token is a plain object used only for its identity as the modifier source. Tween is the
        /// pending cleanup, or null when there is none.
        /// </summary>
        private sealed class ActiveTargetState
        {
            public object Token { get; } = new object();
            public Tween Tween { get; set; }
        }

        /// <summary>
        /// Entries are removed by cleanup, by OnRemove, or by the tween callback once the entity
        /// has been destroyed.
        /// </summary>
        private readonly Dictionary<global::Entity, ActiveTargetState> activeTargets =
            new Dictionary<global::Entity, ActiveTargetState>();

        public override void ExecuteEffect(Core target)
        {
            // Skips everything when no modifier list holds a non-null entry.
            if (!HasUsableModifiers())
            {
                return;
            }

            var targetCore = ResolveTarget(target);
            if (!TryResolveEntity(targetCore, out var entity))
            {
                Debug.LogWarning(
                    $"[{nameof(EntityStateCooldownModifierEffect)}] Target {targetCore?.name ?? "<null>"} is not an Entity, skipped.");
                return;
            }

            // A non-positive duration does nothing at all. Modifiers from earlier executions are
            // left as they are.
            if (data.LifetimeMode == EntityStateCooldownModifierLifetimeMode.ForDuration && data.Duration <= 0f)
            {
                return;
            }

            // Reusing the entity's existing token is what lets ApplyModifiers replace the previous
            // set.
            var state = GetOrCreateState(entity);
            ApplyModifiers(entity, state.Token);
            if (data.LifetimeMode == EntityStateCooldownModifierLifetimeMode.ForDuration)
            {
                RefreshCleanupTimer(entity, targetCore, state);
            }
            else
            {
                // Cancelling the timer turns any earlier timed application into a lasting one.
                ClearCleanupTimer(state);
            }
        }

        public override void OnRemove()
        {
            // Iterates over a copy of the keys because ClearTargetState removes entries.
            foreach (var entity in activeTargets.Keys.ToArray())
            {
                ClearTargetState(entity);
            }
        }

        /// <summary>
        /// Returns true as soon as any list holds a non-null modifier. Null or empty lists are
        /// skipped.
        /// </summary>
        private bool HasUsableModifiers()
        {
            var modifiers = data.Modifiers;
            if (modifiers == null || modifiers.Count <= 0)
            {
                return false;
            }

            foreach (var pair in data.Modifiers)
            {
                var modifierList = pair.Value;
                if (modifierList == null || modifierList.Count <= 0)
                {
                    continue;
                }

                foreach (var modifier in pair.Value)
                {
                    if (modifier != null)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private ActiveTargetState GetOrCreateState(global::Entity entity)
        {
            if (activeTargets.TryGetValue(entity, out var state))
            {
                return state;
            }

            state = new ActiveTargetState();
            activeTargets[entity] = state;
            return state;
        }

        private void ApplyModifiers(global::Entity entity, object token)
        {
            // Removing by token first makes the add below a replacement.
            entity.StateCooldowns.RemoveAllCooldownModifiersFromSource(token);
            foreach (var pair in data.Modifiers)
            {
                var modifierList = pair.Value;
                if (modifierList == null || modifierList.Count <= 0)
                {
                    continue;
                }

                foreach (var modifier in pair.Value)
                {
                    if (modifier == null)
                    {
                        continue;
                    }

                    // Each modifier is cloned, so the entity never shares an instance with the
                    // data asset. pair.Key selects the state it applies to.
                    entity.StateCooldowns.AddCooldownModifier(pair.Key, modifier.Clone(), token);
                }
            }
        }

        private void RefreshCleanupTimer(global::Entity entity, Core targetCore, ActiveTargetState state)
        {
            ClearCleanupTimer(state);
            // Declared before assignment so the callback can compare against this exact tween.
            Tween cleanupTween = null;
            cleanupTween = LocalTimeTweenBinding.DelayedCall(
                    data.Duration,
                    () => ClearTargetState(entity),
                    targetCore,
                    () =>
                    {
                        // The identity check stops a superseded tween's callback from clearing a
                        // newer timer. A destroyed entity's entry is dropped here, because
                        // ClearTargetState will never be reached for it.
                        if (activeTargets.TryGetValue(entity, out var currentState) && currentState.Tween == cleanupTween)
                        {
                            currentState.Tween = null;
                            if (!entity)
                            {
                                activeTargets.Remove(entity);
                            }
                        }
                    })
                .SetLink(entity.gameObject);
            state.Tween = cleanupTween;
        }

        private static void ClearCleanupTimer(ActiveTargetState state)
        {
            var tween = state.Tween;
            // The reference is cleared before Kill, so any callback run during Kill fails its
            // identity check.
            state.Tween = null;
            tween?.Kill();
        }

        private void ClearTargetState(global::Entity entity)
        {
            if (!activeTargets.TryGetValue(entity, out var state))
            {
                return;
            }

            // Modifiers are removed only while the entity still exists. The timer and the entry
            // are cleared in every case.
            if (entity)
            {
                entity.StateCooldowns.RemoveAllCooldownModifiersFromSource(state.Token);
            }

            ClearCleanupTimer(state);
            activeTargets.Remove(entity);
        }

        private static bool TryResolveEntity(Core targetCore, out global::Entity entity)
        {
            entity = null;
            if (!targetCore)
            {
                return false;
            }

            // The Entity on the Core's Root is tried first, then any Entity in the Core's parents.
            if (targetCore.Root && targetCore.Root.TryGetComponent(out entity))
            {
                return true;
            }

            entity = targetCore.GetComponentInParent<global::Entity>();
            return entity;
        }
    }
}
