/*
 * Deals damage either right away when the effect executes, or along a dash path that is reported
 * one segment at a time. In immediate mode, target entries first resolve a target. Each target or
 * self entry then damages that core directly if its hit box has zero size, or runs an area check
 * at the core's DamageReceiver position. Sweep mode is driven by outside calls in order:
 * TryBeginDashSweep checks the setup and arms the shared sweep fields, ExecuteDashSweepSegment
 * box-casts the non-zero self hit boxes along each segment, and EndDashSweep clears that state.
 * Before any entry is used, its hit box may be rescaled through AbilityDynamicScaleContext.
 */
using System;
using System.Collections.Generic;
using DALROVO.CoreSystem;
using DALROVO.POBUtilities;
using DALROVO.Projectiles;
using DALROVO.Utilities;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class DamageAbility : EffectComponent<DamageAbilityData>, IPreviousDashSweepEffect
    {
        /// <summary>
        /// True when the resolve mode is PreviousDashSweep. ExecuteEffect and TryBeginDashSweep use
        /// it to choose between the immediate path and the sweep path.
        /// </summary>
        public bool UsesPreviousDashSweep => data.ResolveMode == DamageResolveMode.PreviousDashSweep;

        public override void ExecuteEffect(Core target)
        {
            // In sweep mode, damage is applied only by the sweep methods. Executing the effect
            // directly just logs a warning and does not fall back to damage at the end point.
            if (UsesPreviousDashSweep)
            {
                Debug.LogWarning(
                    $"{nameof(DamageAbility)} skipped: PreviousDashSweep requires a preceding DashToTargetEffect with a lower Order.");
                return;
            }

            ExecuteImmediate(target);
        }

        private void ExecuteImmediate(Core target)
        {
            Core immediateTarget = null;
            // Target resolution runs only when there are target entries. With none,
            // immediateTarget stays null and only self entries run. If resolution fails, the
            // method returns before self damage as well.
            if (data.TargetDamageInfos != null && data.TargetDamageInfos.Count > 0)
            {
                if (!TryResolveTarget(target, out immediateTarget))
                {
                    return;
                }
            }

            if (data.TargetDamageInfos != null && data.TargetDamageInfos.Count > 0)
            {
                for (int index = 0; index < data.TargetDamageInfos.Count; index++)
                {
                    var damageInfo = data.TargetDamageInfos[index];
                    string diagnosticDetail = BuildDamageDiagnosticDetail("TargetDamageInfos", index);
                    // No execution token is passed, so the scale is looked up from the ambient
                    // dynamic-scale context using the Target side.
                    DamageInfo lifecycleInfo = ApplyDynamicScale(
                        damageInfo,
                        DynamicScaleDamageHitBoxTargets.Target);
                    // A zero-size hit box damages the resolved core itself. A sized box is checked
                    // around the target's DamageReceiver position. If the target has no
                    // DamageReceiver, the entry is silently skipped.
                    if (lifecycleInfo.HitBox.size == Vector2.zero)
                    {
                        CombatUtilities.CheckDamage(lifecycleInfo, spawnSource, core, immediateTarget, null,
                            diagnosticDetail);
                    }
                    else if (immediateTarget.TryGetCoreComponent(out DamageReceiver damageReceiver))
                    {
                        CombatUtilities.CheckHitsAndDamage(lifecycleInfo, spawnSource, core, damageReceiver.Position,
                            null,
                            diagnosticDetail);
                    }
                }
            }

            if (data.SelfDamageInfos != null && data.SelfDamageInfos.Count > 0)
            {
                for (int index = 0; index < data.SelfDamageInfos.Count; index++)
                {
                    var damageInfo = data.SelfDamageInfos[index];
                    string diagnosticDetail = BuildDamageDiagnosticDetail("SelfDamageInfos", index);
                    DamageInfo lifecycleInfo = ApplyDynamicScale(
                        damageInfo,
                        DynamicScaleDamageHitBoxTargets.Self);
                    if (lifecycleInfo.HitBox.size == Vector2.zero)
                    {
                        // The holder is both the attacker and the victim here.
                        CombatUtilities.CheckDamage(lifecycleInfo, spawnSource, core, core, null, diagnosticDetail);
                    }
                    else if (core.TryGetCoreComponent(out DamageReceiver damageReceiverSelf))
                    {
                        CombatUtilities.CheckHitsAndDamage(lifecycleInfo, spawnSource, core, damageReceiverSelf.Position,
                            null,
                            diagnosticDetail);
                    }
                }
            }
        }

        /// <summary>
        /// Clears any earlier sweep first, so a failed begin never leaves stale state armed. It
        /// succeeds only if all of these hold: the mode is sweep, the moving core is the holder,
        /// the token is current, there are no target entries, at least one self entry has a
        /// non-zero hit box, and the holder has CollisionSenses. It then stores the token, the
        /// damage layer mask and a new sequence id.
        /// </summary>
        public bool TryBeginDashSweep(Core movingCore,
            AbilityHandler.AbilityExecutionToken executionToken)
        {
            EndDashSweep();
            if (!UsesPreviousDashSweep || !movingCore || movingCore != core || executionToken is not { IsCurrent: true })
            {
                Debug.LogWarning(
                    $"{nameof(DamageAbility)} skipped: PreviousDashSweep can only sweep the Ability holder during a current execution.");
                return false;
            }

            if (data.TargetDamageInfos != null && data.TargetDamageInfos.Count > 0)
            {
                Debug.LogWarning(
                    $"{nameof(DamageAbility)} skipped: PreviousDashSweep only supports SelfDamageInfos.");
                return false;
            }

            bool hasSelfHitBox = false;
            if (data.SelfDamageInfos != null)
            {
                for (int index = 0; index < data.SelfDamageInfos.Count; index++)
                {
                    if (data.SelfDamageInfos[index].HitBox.size != Vector2.zero)
                    {
                        hasSelfHitBox = true;
                        break;
                    }
                }
            }

            if (!hasSelfHitBox)
            {
                Debug.LogWarning(
                    $"{nameof(DamageAbility)} skipped: PreviousDashSweep requires a non-zero SelfDamageInfos HitBox.");
                return false;
            }

            if (!core.TryGetCoreComponent(out CollisionSenses collisionSenses))
            {
                Debug.LogWarning(
                    $"{nameof(DamageAbility)} skipped: Ability holder has no CollisionSenses.");
                return false;
            }

            dashSweepExecutionToken = executionToken;
            dashSweepLayer = collisionSenses.WhatCanDamage;
            // Every hit from this sweep is reported to CheckDamage with this same id.
            dashSweepSequenceId = IncomingHitSequence.NextId();
            dashSweepActive = true;
            return true;
        }

        public void ExecuteDashSweepSegment(Vector3 from, Vector3 to, Vector2 approachDirection)
        {
            // Segments are ignored unless a sweep is armed, its token is still current and the
            // holder still exists.
            if (!dashSweepActive || dashSweepExecutionToken is not { IsCurrent: true } || !core)
            {
                return;
            }

            var travel = to - from;
            // Length is measured in 2D, so z is ignored. A zero-length segment causes no cast.
            var distance = ((Vector2)travel).magnitude;
            if (distance <= Mathf.Epsilon)
            {
                return;
            }

            // Uses the given approach direction if it is non-zero, otherwise the travel direction.
            // Example: from (0,0) to (3,4) gives a distance of 5 and a cast direction of
            // (0.6,0.8). With a zero approach, facing is 1, because only a negative x gives -1.
            var resolvedApproach = approachDirection.sqrMagnitude > Mathf.Epsilon
                ? approachDirection.normalized
                : (Vector2)travel / distance;
            var facing = resolvedApproach.x < 0f ? -1 : 1;
            var castDirection = (Vector2)travel / distance;
            for (int index = 0; index < data.SelfDamageInfos.Count; index++)
            {
                // Scale is looked up by the stored sweep token, not the ambient context.
                var damageInfo = ApplyDynamicScale(data.SelfDamageInfos[index],
                    DynamicScaleDamageHitBoxTargets.Self,
                    dashSweepExecutionToken);
                // Entries whose hit box is zero are skipped, since ApplyDynamicScale returns them
                // unchanged.
                if (damageInfo.HitBox.size == Vector2.zero)
                {
                    continue;
                }

                ApplyDashSweepDamage(damageInfo, index, from, castDirection, distance, resolvedApproach, facing);
            }
        }

        /// <summary>
        /// Resetting the hit set lets the next sweep damage the same cores again. OnRemove calls
        /// this so that removal leaves no armed sweep.
        /// </summary>
        public void EndDashSweep()
        {
            dashSweepActive = false;
            dashSweepExecutionToken = null;
            dashSweepLayer = default;
            dashSweepSequenceId = 0L;
            dashSweepHits.Clear();
        }

        public override void OnRemove()
        {
            EndDashSweep();
        }

        /// <summary>
        /// Box-casts the entry's hit box from the segment start along the segment, tilted by the
        /// holder's z rotation and limited to the stored layer. It collects cores not hit before,
        /// then applies Ability-origin damage with the sweep sequence id, the segment start and the
        /// approach direction.
        /// </summary>
        private void ApplyDashSweepDamage(DamageInfo info, int damageInfoIndex,
            Vector3 from, Vector2 castDirection, float castDistance,
            Vector2 approachDirection, int facingDirection)
        {
            var origin = VectorUtilities.PosFromOffSet(from, info.HitBox.position, facingDirection);
            var hits = PhysicUtilities.BoxCastHits(
                origin,
                info.HitBox.size,
                core.transform.rotation.eulerAngles.z,
                castDirection,
                castDistance,
                dashSweepLayer,
                out var hitCount);
            if (hitCount <= 0)
            {
                return;
            }

            var hitCores = ListPool<Core>.Get();
            try
            {
                // Only the first hitCount results are read.
                for (int index = 0; index < hitCount; index++)
                {
                    var hitCore = PhysicUtilities.GetCore(hits[index].transform.gameObject);
                    // Colliders with no core, and the holder itself, are ignored.
                    if (!hitCore || hitCore == core)
                    {
                        continue;
                    }

                    // The key pairs the entry index with the target, so each entry damages a given
                    // core at most once per sweep. For example, entries 0 and 1 can both hit core
                    // A, but a later segment that hits A again with entry 0 adds nothing.
                    var hitKey = new DashSweepHitKey(damageInfoIndex, hitCore.GetInstanceID());
                    if (dashSweepHits.Add(hitKey))
                    {
                        hitCores.Add(hitCore);
                    }
                }

                var diagnosticDetail = BuildDamageDiagnosticDetail("SelfDamageInfos", damageInfoIndex);
                for (int index = 0; index < hitCores.Count; index++)
                {
                    CombatUtilities.CheckDamage(info, spawnSource, core, hitCores[index], null, diagnosticDetail,
                        IncomingHitOriginKind.Ability,
                        dashSweepSequenceId,
                        from,
                        approachDirection);
                }
            }
            finally
            {
                // Releasing in finally returns the pooled list even if CheckDamage throws.
                ListPool<Core>.Release(hitCores);
            }
        }

        /// <summary>
        /// Draws the unscaled configured hit boxes. Target entries centre on the target's
        /// DamagePosition when a target exists and OnTargetPosition is set, otherwise on the
        /// holder's. Facing falls back to 1 when there is no Movement.
        /// </summary>
        public override void DrawEffectGizmos(Core target)
        {
            Gizmos.color = Color.cyan;

            if (data.TargetDamageInfos != null && data.TargetDamageInfos.Count > 0)
            {
                foreach (var targetInfo in data.TargetDamageInfos)
                {
                    Vector3 center = target && targetInfo.OnTargetPosition ? target.DamagePosition : core.DamagePosition;
                    int facing = core.TryGetCoreComponent(out Movement movement) ? movement.FacingDirection : 1;
                    Vector3 offset = VectorUtilities.PosFromOffSet(center, targetInfo.HitBox.position, facing);
                    Gizmos.DrawWireCube(offset, targetInfo.HitBox.size);
                }
            }

            if (data.SelfDamageInfos != null && data.SelfDamageInfos.Count > 0)
            {
                foreach (var selfInfo in data.SelfDamageInfos)
                {
                    Vector3 center = core.DamagePosition;
                    int facing = core.TryGetCoreComponent(out Movement movement) ? movement.FacingDirection : 1;
                    Vector3 offset = VectorUtilities.PosFromOffSet(center, selfInfo.HitBox.position, facing);
                    Gizmos.DrawWireCube(offset, selfInfo.HitBox.size);
                }
            }
        }

        /// <summary>
        /// Sweep state is meaningful only between a successful TryBeginDashSweep and EndDashSweep.
        /// </summary>
        private AbilityHandler.AbilityExecutionToken dashSweepExecutionToken;
        private LayerMask dashSweepLayer;
        private long dashSweepSequenceId;
        private bool dashSweepActive;
        private readonly HashSet<DashSweepHitKey> dashSweepHits = new();

        /// <summary>
        /// Value key for the sweep hit set. Implementing IEquatable lets HashSet compare keys
        /// without boxing.
        /// </summary>
        private readonly struct DashSweepHitKey : IEquatable<DashSweepHitKey>
        {
            private readonly int damageInfoIndex;
            private readonly int targetInstanceId;

            public DashSweepHitKey(int damageInfoIndex, int targetInstanceId)
            {
                this.damageInfoIndex = damageInfoIndex;
                this.targetInstanceId = targetInstanceId;
            }

            public bool Equals(DashSweepHitKey other)
            {
                return damageInfoIndex == other.damageInfoIndex &&
                       targetInstanceId == other.targetInstanceId;
            }

            public override bool Equals(object obj)
            {
                return obj is DashSweepHitKey other && Equals(other);
            }

            public override int GetHashCode()
            {
                return HashCode.Combine(damageInfoIndex, targetInstanceId);
            }
        }

        /// <summary>
        /// Returns the entry unchanged when its hit box is zero or no scale is registered. With a
        /// token, the scale is looked up per execution; without one, it comes from the ambient
        /// context. Otherwise it returns a copy with the scale applied, and offsets scaled too if
        /// the registration asks for that.
        /// </summary>
        private static DamageInfo ApplyDynamicScale(DamageInfo info,
            DynamicScaleDamageHitBoxTargets target,
            AbilityHandler.AbilityExecutionToken executionToken = null)
        {
            if (info.HitBox.size == Vector2.zero ||
                !(executionToken == null
                    ? AbilityDynamicScaleContext.TryGetDamageHitBoxScale(target,
                        out float damageHitBoxScale,
                        out bool scaleOffset)
                    : AbilityDynamicScaleContext.TryGetDamageHitBoxScale(executionToken,
                        target,
                        out damageHitBoxScale,
                        out scaleOffset)))
            {
                return info;
            }

            return info.WithScaledHitBox(damageHitBoxScale, scaleOffset);
        }

        /// <summary>
        /// Returns null unless diagnostics are enabled, which avoids building the string. When
        /// enabled it gives text such as "MyAbility:SelfDamageInfos[2]".
        /// </summary>
        private string BuildDamageDiagnosticDetail(string damageInfoSet, int index)
        {
            if (!EndlessCardCountDiagnostics.Enabled)
            {
                return null;
            }

            string abilityName = abilityDataSo ? abilityDataSo.name : "<null ability>";
            return $"{abilityName}:{damageInfoSet}[{index}]";
        }
    }
}
