/*
 * Resolves attack hits. A box cast from the source Core finds colliders on its damageable layers,
 * each hit GameObject is mapped to its Core, and each Core passes through a chain of checks before
 * knockback, poise, health damage, blood energy and feedback are applied. CheckHitsAndDamage feeds
 * ApplyDamageToHits, which ends in the Core overload of CheckDamage; DeliverHit and the Collider2D
 * and GameObject overloads enter that same path for a single target. When diagnostics are enabled
 * and a detail string is given, each stage runs inside
 * EndlessCardCountDiagnostics.MeasureRuntimeRoute so it can be timed.
 */
using System.Collections.Generic;
using DALROVO.POBUtilities;
using DALROVO.AbilitySystem;
using DALROVO.TCE;
using DALROVO.Weapons;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.Utilities.Interfaces;
using UnityEngine;
using UnityEngine.Pool;

namespace DALROVO.Utilities
{
    public static class CombatUtilities
    {
        /// <summary>
        /// Extension form that passes the source Core's own position as targetPos, so with
        /// OnTargetPosition the box is centred on the attacker. sourceCore must be non-null because
        /// its transform is read before any check.
        /// </summary>
        public static bool CheckHitsAndDamage(this DamageInfo info, object source, Core sourceCore, object sourceContext = null,
            string diagnosticDetail = null, IncomingHitOriginKind hitOrigin = IncomingHitOriginKind.Unknown,
            long hitSequenceId = 0, Vector3? hitSourcePosition = null, Vector2? hitApproachDirection = null)
            => CheckHitsAndDamage(info, source, sourceCore, sourceCore.transform.position, sourceContext,
                diagnosticDetail, hitOrigin, hitSequenceId, hitSourcePosition, hitApproachDirection);

        public static bool CheckHitsAndDamage(DamageInfo info, object source, Core sourceCore,
            Vector3 targetPos, object sourceContext = null,
            string diagnosticDetail = null, IncomingHitOriginKind hitOrigin = IncomingHitOriginKind.Unknown,
            long hitSequenceId = 0, Vector3? hitSourcePosition = null, Vector2? hitApproachDirection = null)
        {
            // The facing sign goes to PosFromOffSet with the hit box offset, and is read here even
            // when OnTargetPosition ignores facing for placement.
            var dir = sourceCore.GetCoreComponent<Movement>().FacingDirection;
            // OnTargetPosition anchors the box at targetPos; otherwise it is anchored at the
            // attacker's DamagePosition.
            var pos = info.OnTargetPosition ? targetPos : sourceCore.DamagePosition;
            var layer = sourceCore.GetCoreComponent<CollisionSenses>().WhatCanDamage;
            RaycastHit2D[] hits = null;
            var hitCount = 0;
            // The lambda assigns the captured hits and hitCount, so both branches leave the same
            // values for the code below.
            if (ShouldMeasureDamageRoute(diagnosticDetail))
            {
                EndlessCardCountDiagnostics.MeasureRuntimeRoute(
                    EndlessCardCountDiagnosticRoute.DamageHitQuery,
                    diagnosticDetail,
                    () => hits = QueryDamageHits(info, sourceCore, pos, dir, layer, out hitCount));
            }
            else
            {
                hits = QueryDamageHits(info, sourceCore, pos, dir, layer, out hitCount);
            }

            // Nothing hit means no sequence id is drawn and no feedback plays; the caller gets
            // false.
            if (hitCount <= 0)
            {
                return false;
            }

            // Ids of zero or below are replaced by IncomingHitSequence.NextId() once here, so
            // every target of this one query shares the same id, which destructible targets check
            // in TryAcceptHitSequence.
            hitSequenceId = NormalizeHitSequenceId(hitSequenceId);

            if (ShouldMeasureDamageRoute(diagnosticDetail))
            {
                EndlessCardCountDiagnostics.MeasureRuntimeRoute(
                    EndlessCardCountDiagnosticRoute.DamageApplyTargets,
                    diagnosticDetail,
                    () => ApplyDamageToHits(info, source, sourceCore, sourceContext, diagnosticDetail, hits, hitCount,
                        hitOrigin, hitSequenceId, hitSourcePosition, hitApproachDirection));
            }
            else
            {
                ApplyDamageToHits(info, source, sourceCore, sourceContext, diagnosticDetail, hits, hitCount,
                    hitOrigin, hitSequenceId, hitSourcePosition, hitApproachDirection);
            }

            return true;
        }

        /// <summary>
        /// A zero direction and zero distance make the box cast act as an overlap test at the
        /// offset position, rotated by the source's z rotation; hitCount is how many entries of the
        /// returned array are valid.
        /// </summary>
        private static RaycastHit2D[] QueryDamageHits(DamageInfo info, Core sourceCore, Vector3 pos, int dir,
            LayerMask layer, out int hitCount)
            => PhysicUtilities.BoxCastHits(
                VectorUtilities.PosFromOffSet(pos, info.HitBox.position, dir),
                info.HitBox.size,
                sourceCore.transform.rotation.eulerAngles.z, Vector2.zero, 0,
                layer,
                out hitCount);

        private static void ApplyDamageToHits(DamageInfo info, object source, Core sourceCore,
            object sourceContext, string diagnosticDetail, RaycastHit2D[] hits,
            int hitCount, IncomingHitOriginKind hitOrigin, long hitSequenceId,
            Vector3? hitSourcePosition, Vector2? hitApproachDirection)
        {
            // GameObjects are copied out of the hit array into a pooled list before any damage
            // runs, so the damage loop reads only its own list; the finally block returns the list
            // to the pool even if CheckDamage throws.
            var hitGameObjects = global::UnityEngine.Pool.CollectionPool<List<GameObject>, GameObject>.Get();

            try
            {
                for (int i = 0; i < hitCount; i++)
                {
                    // Only the first hitCount entries are read. Duplicates are kept, so a Core hit
                    // through two colliders gets two CheckDamage calls that both carry the same
                    // sequence id.
                    hitGameObjects.Add(hits[i].transform.gameObject);
                }

                for (int i = 0; i < hitGameObjects.Count; i++)
                {
                    CheckDamage(info, source, sourceCore,
                        hitGameObjects[i], sourceContext, diagnosticDetail, hitOrigin,
                        hitSequenceId, hitSourcePosition, hitApproachDirection);
                }
            }
            finally
            {
                global::UnityEngine.Pool.CollectionPool<List<GameObject>, GameObject>.Release(hitGameObjects);
            }
        }

        /// <summary>
        /// Collider2D entry point; target itself must be non-null because its gameObject is read
        /// directly.
        /// </summary>
        public static void CheckDamage(DamageInfo info, object source, Core sourceCore, Collider2D target,
            object sourceContext = null,
            string diagnosticDetail = null, IncomingHitOriginKind hitOrigin = IncomingHitOriginKind.Unknown,
            long hitSequenceId = 0, Vector3? hitSourcePosition = null, Vector2? hitApproachDirection = null)
        {
            CheckDamage(info, source, sourceCore, target.gameObject, sourceContext, diagnosticDetail, hitOrigin,
                hitSequenceId, hitSourcePosition, hitApproachDirection);
        }

        public static void CheckDamage(DamageInfo info, object source, Core sourceCore, GameObject target,
            object sourceContext = null,
            string diagnosticDetail = null, IncomingHitOriginKind hitOrigin = IncomingHitOriginKind.Unknown,
            long hitSequenceId = 0, Vector3? hitSourcePosition = null, Vector2? hitApproachDirection = null)
        {
            // GetCore may yield no Core for an object without one; CheckDamageCore then returns at
            // its first guard.
            CheckDamage(info, source, sourceCore, PhysicUtilities.GetCore(target), sourceContext, diagnosticDetail,
                hitOrigin, hitSequenceId, hitSourcePosition, hitApproachDirection);
        }

        /// <summary>
        /// Single-target delivery that also reports what was struck. The result names the Core
        /// whenever one is found, even if CheckDamage then rejected the hit, for example because
        /// the target was dying or its collider was disabled.
        /// </summary>
        public static CombatHitDeliveryResult DeliverHit(DamageInfo info, object source, Core sourceCore,
            Collider2D target, object sourceContext = null,
            string diagnosticDetail = null, IncomingHitOriginKind hitOrigin = IncomingHitOriginKind.Unknown,
            long hitSequenceId = 0, Vector3? hitSourcePosition = null, Vector2? hitApproachDirection = null)
        {
            if (!sourceCore || !target)
            {
                return CombatHitDeliveryResult.None;
            }

            var core = PhysicUtilities.GetCore(target);
            if (core)
            {
                CheckDamage(info, source, sourceCore, core, sourceContext, diagnosticDetail, hitOrigin, hitSequenceId,
                    hitSourcePosition, hitApproachDirection);
                return core.EntityType == EntityType.Destructible
                    ? CombatHitDeliveryResult.DestructibleCore(core)
                    : CombatHitDeliveryResult.CoreDamage(core);
            }

            return CombatHitDeliveryResult.None;
        }

        /// <summary>
        /// Positive ids pass through unchanged; zero or negative draws a fresh id.
        /// </summary>
        private static long NormalizeHitSequenceId(long hitSequenceId)
            => hitSequenceId > 0 ? hitSequenceId : IncomingHitSequence.NextId();

        /// <summary>
        /// Destructibles accept weapon damage only. A null context or a shadow replay source is
        /// refused, and an Unknown origin is let through only if it still resolves to a weapon
        /// delivery.
        /// </summary>
        internal static bool IsAllowedDestructibleHit(IncomingHitContext context)
        {
            if (context == null || ShadowAttackReplayService.IsShadowReplaySource(context))
            {
                return false;
            }

            if (IncomingHitDeliveryUtility.IsWeaponDamage(context))
            {
                return true;
            }

            return context.Origin == IncomingHitOriginKind.Unknown &&
                   IncomingHitDeliveryUtility.TryResolveWeaponDelivery(context, out _);
        }

        /// <summary>
        /// Public Core entry; it optionally wraps CheckDamageCore in the DamageApplySingle
        /// measurement and returns straight after it, so the core body runs exactly once either
        /// way.
        /// </summary>
        public static void CheckDamage(DamageInfo info, object source, Core sourceCore, Core targetCore,
            object sourceContext = null, string diagnosticDetail = null,
            IncomingHitOriginKind hitOrigin = IncomingHitOriginKind.Unknown, long hitSequenceId = 0,
            Vector3? hitSourcePosition = null, Vector2? hitApproachDirection = null)
        {
            if (ShouldMeasureDamageRoute(diagnosticDetail))
            {
                EndlessCardCountDiagnostics.MeasureRuntimeRoute(
                    EndlessCardCountDiagnosticRoute.DamageApplySingle,
                    diagnosticDetail,
                    () => CheckDamageCore(info, source, sourceCore, targetCore, sourceContext, diagnosticDetail,
                        hitOrigin, hitSequenceId, hitSourcePosition, hitApproachDirection));
                return;
            }

            CheckDamageCore(info, source, sourceCore, targetCore, sourceContext, diagnosticDetail, hitOrigin,
                hitSequenceId, hitSourcePosition, hitApproachDirection);
        }

        private static void CheckDamageCore(DamageInfo info, object source, Core sourceCore, Core targetCore,
            object sourceContext, string diagnosticDetail,
            IncomingHitOriginKind hitOrigin, long hitSequenceId,
            Vector3? hitSourcePosition, Vector2? hitApproachDirection)
        {
            // Guards run in order and each one silently drops the hit: missing cores, a target
            // that can't receive damage, no DamageReceiver, a disabled receiver collider, then a
            // dead or dying target.
            if (!sourceCore || !targetCore)
            {
                return;
            }

            if (!targetCore.CanReceiveDamage)
            {
                return;
            }

            if (!targetCore.TryGetCoreComponent<DamageReceiver>(out var damageReceiver))
            {
                return;
            }

            if (!damageReceiver.Coll.enabled)
            {
                return;
            }

            if (IsTargetDeadOrDying(targetCore))
            {
                return;
            }

            var isDestructible = targetCore.EntityType == EntityType.Destructible;
            if (isDestructible)
            {
                // This context exists only for the admission test and uses the raw
                // hitSourcePosition, which may be null here. Shadow unwrapping happens later, so
                // the test sees the original ShadowAttackContext source.
                var destructibleContext = new IncomingHitContext(source, sourceCore, targetCore, info, sourceContext,
                    hitOrigin, hitSequenceId, hitSourcePosition,
                    damageReceiver.Coll.bounds.center,
                    hitApproachDirection);
                if (!IsAllowedDestructibleHit(destructibleContext))
                {
                    return;
                }

                // Normalised again because single-target callers may pass 0; a destructible
                // without IHitCountDurability, or one that rejects this sequence id, takes nothing
                // further.
                hitSequenceId = NormalizeHitSequenceId(hitSequenceId);
                if (!targetCore.TryGetCoreCapability<IHitCountDurability>(out var hitCountDurability) ||
                    !hitCountDurability.TryAcceptHitSequence(hitSequenceId))
                {
                    return;
                }
            }

            // A shadow replay is unwrapped here: Unknown origin is relabelled ShadowReplay, damage
            // is scaled by the shadow settings, the runtime context is attached, and the real
            // source replaces the wrapper for the rest of the method.
            if (source is ShadowAttackContext shadowAttackContext)
            {
                if (hitOrigin == IncomingHitOriginKind.Unknown)
                {
                    hitOrigin = IncomingHitOriginKind.ShadowReplay;
                }

                info = ShadowAttackReplayService.ScaleDamageInfo(info, shadowAttackContext.Settings);
                sourceContext = shadowAttackContext.WithRuntimeContext(sourceContext);
                source = shadowAttackContext.Source;
            }

            if (!isDestructible)
            {
                // Source position priority is the explicit hitSourcePosition, then the transform
                // of a Component runtime context, then the attacker's DamagePosition.
                var normalSourceContext = ShadowAttackReplayService.GetRuntimeSourceContext(sourceContext);
                var resolvedHitSourcePosition = hitSourcePosition ??
                                                (normalSourceContext is Component sourceComponent
                                                    ? sourceComponent.transform.position
                                                    : sourceCore.DamagePosition);
                var hitContext = new IncomingHitContext(source, sourceCore, targetCore, info, sourceContext, hitOrigin,
                    hitSequenceId,
                    resolvedHitSourcePosition, damageReceiver.Coll.bounds.center,
                    hitApproachDirection);

                // Either event's listeners can mark the context Consumed to cancel the hit before
                // knockback or damage. Otherwise the DamageInfo read back below may have been
                // changed by them.
                BeforeReceiveDamageEvent.Trigger(targetCore, hitContext);
                if (hitContext.Consumed)
                {
                    return;
                }

                BeforeApplyDamageEvent.Trigger(targetCore, hitContext);
                if (hitContext.Consumed)
                {
                    return;
                }

                info = hitContext.DamageInfo;
            }

            if (targetCore.TryGetCoreComponent<KnockBackReceiver>(out var knockbackReceiver))
            {
                // With OnTargetPosition, knockback pushes away from the attacker along x (equal x
                // gives +1); otherwise it follows the attacker's facing.
                var dir = info.OnTargetPosition
                    ? sourceCore.transform.position.x > targetCore.transform.position.x
                        ? -1
                        : 1
                    : sourceCore.GetCoreComponent<Movement>().FacingDirection;
                // Without IndependentSuperArmor the attacker's current super armor level is used,
                // which requires the attacker to have a KnockBackReceiver.
                var knockbackData = new global::DALROVO.KnockBackData(source, sourceCore, info.KnockbackAngle,
                    info.KnockbackStrength, info.KnockBackDuration, dir,
                    info.IndependentSuperArmor
                        ? info.SuperArmorLevel
                        : sourceCore.GetCoreComponent<KnockBackReceiver>().CurrentSuperArmorLevel, info.IsAerial,
                    info.KnockBackGravity);
                // Destructibles only record the knockback data instead of being moved; the shake
                // below runs for both kinds.
                if (isDestructible)
                {
                    knockbackReceiver.RecordKnockBackData(knockbackData);
                }
                else
                {
                    knockbackReceiver.KnockBack(knockbackData);
                }

                knockbackReceiver.Shake(info.KnockbackStrength, info.ModelShakePreset, info.KnockbackAngle, dir, info.IsAerial);
            }

            // Poise damage is skipped for destructibles and whenever PoiseDamage is exactly zero.
            if (!isDestructible && info.PoiseDamage != 0 &&
                targetCore.TryGetCoreComponent<PoiseDamageReceiver>(out var poiseDamageReceiver))
            {
                var poiseDamageData = new PoiseDamageData(source, sourceCore, info.PoiseDamage);
                poiseDamageReceiver.PoiseDamage(poiseDamageData);
            }

            // Destructibles always reach the health step; other targets need at least one nonzero
            // damage field.
            if (isDestructible || info.DamageVector != 0 || info.BaseDamage != 0 ||
                info.CurrentHealthPercent != 0 || info.MaxHealthPercent != 0)
            {
                var targetStats = targetCore.GetCoreComponent<Stats>();
                if (targetStats)
                {
                    float finalDamageVector = 0;
                    if (!isDestructible)
                    {
                        finalDamageVector = info.DamageVector;
                        // Missing health fraction scales the bonus: a target at 25% health gives
                        // 0.75, so VectorOnTargetHealth 0.4 adds 0.3 to the vector.
                        var receiverPercentage = 1 - targetStats.Health.CurrentValue / targetStats.Health.MaxValue;
                        finalDamageVector += receiverPercentage * info.VectorOnTargetHealth;
                    }

                    // Destructibles get a fixed Physical hit of base 1 with no vector, crit, life
                    // steal, formula or percent damage, and the last flag set, so each accepted
                    // hit counts as one unit.
                    var data = new DamageData(source, sourceCore, targetCore,
                        isDestructible ? DamageType.Physical : info.DamageType,
                        isDestructible ? 1 : info.BaseDamage,
                        finalDamageVector,
                        isDestructible ? 0 : info.CriticalChance,
                        isDestructible ? 0 : info.LifeStealPercent,
                        isDestructible ? null : info.Formula,
                        isDestructible ? 0 : info.CurrentHealthPercent,
                        isDestructible ? 0 : info.MaxHealthPercent,
                        false,
                        isDestructible);
                    damageReceiver.Damage(data);
                }
            }

            if (!isDestructible)
            {
                // Blood energy goes to the attacker for non-destructible targets only, and
                // requires the attacker to have Stats.
                sourceCore.GetCoreComponent<Stats>().IncreaseCurrent(global::StatType.BloodEnergy,
                    info.BloodEnergyIncrease);
            }

            // Visual and audio feedback also play for destructibles; the flag passed keeps
            // EffectManager damage effects to non-destructible targets.
            if (ShouldMeasureDamageRoute(diagnosticDetail))
            {
                EndlessCardCountDiagnostics.MeasureRuntimeRoute(
                    EndlessCardCountDiagnosticRoute.DamageFeedback,
                    diagnosticDetail,
                    () => ApplyDamageFeedback(info, source, sourceCore, targetCore, !isDestructible));
                return;
            }

            ApplyDamageFeedback(info, source, sourceCore, targetCore, !isDestructible);
        }

        /// <summary>
        /// Particle spawns at the target's DamagePosition; FeedBacksInfo picks target or source
        /// position by its own OnTargetPosition flag.
        /// </summary>
        private static void ApplyDamageFeedback(DamageInfo info, object source, Core sourceCore, Core targetCore,
            bool applyGameplayEffects)
        {
            if (info.Particle)
            {
                CombatImpactParticleState.Apply(AssetsManager.Spawn<GameObject>(info.Particle,
                    targetCore.DamagePosition, PoolType.Generic, false));
            }

            POBAssetsUtilities.FeedBack(info.FeedBacksInfo, sourceCore,
                info.FeedBacksInfo.ParticleInfo.OnTargetPosition
                    ? targetCore.DamagePosition
                    : sourceCore.DamagePosition, true);
            if (info.AudioClip)
            {
                AudioManager.Instance.PlayCombatSFXAudio(info.AudioClip);
            }

            if (applyGameplayEffects && EffectManager.Instance)
            {
                EffectManager.Instance.DamageEffects(targetCore, sourceCore, source, info);
            }
        }

        /// <summary>
        /// Measurement needs both the global switch and a non-empty detail string, so callers
        /// passing null are never timed.
        /// </summary>
        private static bool ShouldMeasureDamageRoute(string detail)
            => EndlessCardCountDiagnostics.Enabled && !string.IsNullOrEmpty(detail);

        /// <summary>
        /// Dying by the Death component or health at or below zero both count; a target lacking
        /// both components is treated as alive.
        /// </summary>
        private static bool IsTargetDeadOrDying(Core targetCore)
        {
            if (targetCore.TryGetCoreComponent<Death>(out var death) && death.IsDying)
            {
                return true;
            }

            return targetCore.TryGetCoreComponent<Stats>(out var stats) && stats.Health.CurrentValue <= 0;
        }

        /// <summary>
        /// Signed angle from the facing ray to the source, mirrored by direction: a source straight
        /// above gives 90 for direction 1 (SignedAngle of right and up) and also 90 for -1
        /// (SignedAngle of left and up is -90, times -1).
        /// </summary>
        public static float AngleFromFacingDirection(Transform receiver, Transform source, int direction)
            =>
                Vector2.SignedAngle(Vector2.right * direction, source.position - receiver.position) *
                direction;
    }
}
