/*
 * Plays pooled particle, audio and shake feedback on the ability holder and on the resolved effect
 * target, and tracks the particles it spawns. Particles that are parented under a Core with
 * IgnoreOwnerFlip are later re-parented to that Core's Root. This happens once the action that
 * triggered them finishes, is canceled or is interrupted. Only one source particle is kept: each
 * run returns the previous one to the pool. Target particles sit in a dictionary until the pool
 * reports their return. The action-event subscription is made in OnAdd only when some info needs
 * detaching. The pool-return subscription starts with the first tracked particle and stops once
 * none remain. OnRemove undoes both subscriptions and returns every live particle.
 */
using System.Collections.Generic;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    /// <summary>
    /// Plays particle, audio, and shake feedback on the ability holder and the affected Core.
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class AbilityFeedBacks : EffectComponent<AbilityFeedBacksData>
    {
        /// <summary>
        /// Core and DetachAction are filled only while DetachPending is true, and both are cleared
        /// once the detach runs.
        /// </summary>
        private sealed class TargetParticleState
        {
            public GameObject Particle;
            public Core Core;
            public AbilityActionDataSO DetachAction;
            public bool DetachPending;
        }

        /// <summary>
        /// Keyed by the particle instance so a pool-return notification can drop its entry
        /// directly.
        /// </summary>
        private readonly Dictionary<GameObject, TargetParticleState> targetParticles = new();
        private GameObject sourceParticle;
        private AbilityActionDataSO sourceDetachAction;
        private bool sourceDetachPending;
        /// <summary>
        /// These two flags keep each subscription from being added twice or removed without having
        /// been added.
        /// </summary>
        private bool listeningForActionEnd;
        private bool listeningForParticleReturns;

        public override void OnAdd()
        {
            // The data does not change after OnAdd. So when neither info needs an action-end
            // detach, the action event is never listened to.
            if (!NeedsActionEndDetach(data.SourceFeedBacksInfo) && !NeedsActionEndDetach(data.TargetFeedBacksInfo))
                return;

            SubjectEvent<AbilityActionEvent, Core, AbilityActionEventContext>.Register(core, HandleActionEvent);
            listeningForActionEnd = true;
        }

        public override void OnRemove()
        {
            if (listeningForActionEnd)
            {
                SubjectEvent<AbilityActionEvent, Core, AbilityActionEventContext>.Unregister(core, HandleActionEvent);
                listeningForActionEnd = false;
            }

            // Unsubscribing happens before the particle returns below. Then, if returning raises
            // ObjectReturnedToPool, the handler cannot remove entries from targetParticles while
            // the foreach walks it.
            StopListeningForParticleReturns();
            sourceDetachPending = false;
            sourceDetachAction = null;

            if (sourceParticle && AssetsManager.IsObjectTracked(sourceParticle))
                AssetsManager.ReturnObjectToPool(sourceParticle, setParentToPool: false, allowInactive: false);
            sourceParticle = null;

            foreach (TargetParticleState state in targetParticles.Values)
            {
                if (state.Particle && AssetsManager.IsObjectTracked(state.Particle))
                    AssetsManager.ReturnObjectToPool(state.Particle, setParentToPool: false, allowInactive: false);
            }
            targetParticles.Clear();
        }

        public override void ExecuteEffect(Core target)
        {
            // Source feedback always uses the holder's core. Target feedback plays only when its
            // info has content and the target resolves.
            bool playSource = ShouldPlayFeedback(data.SourceFeedBacksInfo, core);
            bool playTarget = false;
            Core feedbackTarget = null;
            if (HasFeedback(data.TargetFeedBacksInfo) && TryResolveTarget(target, out feedbackTarget))
                playTarget = ShouldPlayFeedback(data.TargetFeedBacksInfo, feedbackTarget);

            if (!playSource && !playTarget)
                return;

            // This shared VFX gate can stop source and target feedback together, even after each
            // passed its own intensity check.
            if (!ParticleLimiter.ShouldPlayAfterVFXGate(core, spawnSource, abilityDataSo.name))
                return;

            // Captured once so both particles bind to the same action. When the run did not come
            // from an action event this is null, and any action end then counts as a match.
            AbilityActionDataSO triggeringAction = CurrentTriggeringAction();
            if (playSource)
            {
                // The previous source particle is returned first, so at most one source particle
                // is ever live.
                if (sourceParticle && AssetsManager.IsObjectTracked(sourceParticle))
                    AssetsManager.ReturnObjectToPool(sourceParticle, setParentToPool: false, allowInactive: false);
                sourceParticle = null;
                sourceDetachPending = false;
                sourceDetachAction = null;

                sourceParticle = POBAssetsUtilities.FeedBack(data.SourceFeedBacksInfo, core, core.DamagePosition);
                // A particle the pool does not track is never stored, so it gets no detach and no
                // return handling.
                if (sourceParticle && AssetsManager.IsObjectTracked(sourceParticle))
                {
                    sourceDetachPending = NeedsActionEndDetach(data.SourceFeedBacksInfo);
                    sourceDetachAction = sourceDetachPending ? triggeringAction : null;
                    StartListeningForParticleReturns();
                }
            }

            if (playTarget)
            {
                GameObject particle = POBAssetsUtilities.FeedBack(
                    data.TargetFeedBacksInfo,
                    feedbackTarget,
                    feedbackTarget.DamagePosition);
                if (particle && AssetsManager.IsObjectTracked(particle))
                {
                    bool detachPending = NeedsActionEndDetach(data.TargetFeedBacksInfo);
                    // Each run adds a new entry, so several target particles can be pending at
                    // once, each with its own Core and action.
                    targetParticles[particle] = new TargetParticleState
                    {
                        Particle = particle,
                        Core = detachPending ? feedbackTarget : null,
                        DetachAction = detachPending ? triggeringAction : null,
                        DetachPending = detachPending
                    };
                    StartListeningForParticleReturns();
                }
            }
        }

        private void HandleActionEvent(AbilityActionEventContext context)
        {
            // Only terminal phases matter; started or in-progress events are ignored.
            if (context.Phase != AbilityActionPhase.Finished
                && context.Phase != AbilityActionPhase.Canceled
                && context.Phase != AbilityActionPhase.Interrupted)
            {
                return;
            }

            if (sourceDetachPending && MatchesDetachAction(sourceDetachAction, context.Action))
            {
                DetachFromOwnerFlip(sourceParticle, core);
                sourceDetachPending = false;
                sourceDetachAction = null;
            }

            // State objects are changed in place, which leaves the dictionary itself untouched
            // during the loop. Detached entries stay until the pool reports their return.
            foreach (TargetParticleState state in targetParticles.Values)
            {
                if (!state.DetachPending || !MatchesDetachAction(state.DetachAction, context.Action))
                    continue;

                DetachFromOwnerFlip(state.Particle, state.Core);
                state.DetachPending = false;
                state.DetachAction = null;
                state.Core = null;
            }
        }

        private void HandleObjectReturnedToPool(GameObject returnedObject)
        {
            // Clears source tracking only for the matching object. Target entries are removed by
            // key, and removing a key that is not present does nothing.
            if (sourceParticle == returnedObject)
            {
                sourceParticle = null;
                sourceDetachPending = false;
                sourceDetachAction = null;
            }

            targetParticles.Remove(returnedObject);
            if (!sourceParticle && targetParticles.Count == 0)
                StopListeningForParticleReturns();
        }

        private void StartListeningForParticleReturns()
        {
            if (listeningForParticleReturns)
                return;

            AssetsManager.ObjectReturnedToPool += HandleObjectReturnedToPool;
            listeningForParticleReturns = true;
        }

        private void StopListeningForParticleReturns()
        {
            if (!listeningForParticleReturns)
                return;

            AssetsManager.ObjectReturnedToPool -= HandleObjectReturnedToPool;
            listeningForParticleReturns = false;
        }

        private static bool MatchesDetachAction(AbilityActionDataSO recorded, AbilityActionDataSO ended)
        {
            // A null recorded action, from a run with no triggering action, matches whichever
            // action ends first.
            return recorded == null || recorded == ended;
        }

        private static AbilityActionDataSO CurrentTriggeringAction()
        {
            return AbilityHandler.CurrentContext.Source is AbilityActionEventContext context
                ? context.Action
                : null;
        }

        private static bool NeedsActionEndDetach(FeedBacksInfo info)
        {
            ParticleInfo particle = info.ParticleInfo;
            // A detach needs all three conditions: the particle is spawned as a child,
            // IgnoreOwnerFlip is set and a particle exists.
            return particle.AsChild && particle.IgnoreOwnerFlip && particle.HasParticle;
        }

        private static void DetachFromOwnerFlip(GameObject particle, Core owner)
        {
            // This skips particles that were destroyed, deactivated or already moved away from the
            // owner, for example ones already reused from the pool elsewhere.
            if (!particle || !owner || !particle.activeSelf)
                return;
            if (particle.transform.parent != owner.transform)
                return;

            GameObject world = owner.Root;
            if (!world)
            {
                Debug.LogWarning(
                    $"[{nameof(AbilityFeedBacks)}] Particle '{particle.name}' requested IgnoreOwnerFlip, " +
                    $"but Core.Root is missing for '{owner.name}'. Keeping it under Core.", owner);
                return;
            }

            // worldPositionStays keeps the particle where it is on screen. Under Root it no longer
            // inherits changes made to the Core's own transform, such as a turn-around flip.
            particle.transform.SetParent(world.transform, worldPositionStays: true);
        }

        private static bool HasFeedback(FeedBacksInfo info)
        {
            // Feedback counts as present if any one of a particle, an audio clip or a shake config
            // is set.
            return info.HasParticle || info.AudioInfo.AudioClip || info.ShakeConfig;
        }

        private bool ShouldPlayFeedback(FeedBacksInfo info, Core vfxCore)
        {
            // The VFX intensity block is checked against the Core that will show the feedback,
            // unless the info asks to ignore intensity.
            return HasFeedback(info) && !ParticleLimiter.IsBlockedByVFXIntensity(
                vfxCore, spawnSource, info.ShouldIgnoreVFXIntensity);
        }
    }
}
