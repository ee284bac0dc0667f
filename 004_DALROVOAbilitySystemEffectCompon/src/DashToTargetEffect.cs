/*
 * Moves a chosen Core toward a destination by holding a velocity override on its Movement for one
 * fixed step at a time. The dash ends when the Core comes within StopDistance or passes the
 * destination, when MaxDuration runs out, or when the run stops being current.
 * ExecuteEffectWithSweepAsync resolves the mover, its Movement and the first destination, then
 * loops. Sweep effects start once a direction exists, receive each step's DamagePosition segment,
 * and are ended in the finally block. The instance fields record which Movement and which override
 * this effect holds. executionVersion lets a newer run, OnRemove and the deferred release tell
 * stale runs apart, so a stale run leaves velocity alone.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DALROVO.Projectiles;
using DALROVO.CoreSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [MovedFrom(true, null, "POB.Runtime")]
    public class DashToTargetEffect : EffectComponent<DashToTargetEffectData>
        , IDashSweepSourceEffect
    {
        /// <summary>
        /// Squared speed tolerance of 0.5 units per second. CanClearActiveVelocity uses it to
        /// decide whether the Movement still moves at the velocity this effect last set, or whether
        /// something else has changed it.
        /// </summary>
        private const float VelocityOwnershipToleranceSqr = 0.25f;
        /// <summary>
        /// Incremented by every run and by OnRemove. A run keeps its own copy, and any mismatch
        /// tells its loop, its finally block and its deferred release that it has been superseded.
        /// </summary>
        private int executionVersion;
        /// <summary>
        /// The Movement whose override this instance currently holds. It is null after a release.
        /// </summary>
        private Movement activeMovement;
        /// <summary>
        /// Velocity read back from the Movement after the last apply. It is the reference
        /// CanClearActiveVelocity compares against.
        /// </summary>
        private Vector2 activeVelocity;
        /// <summary>
        /// Stays false until the first apply of a run, so CanClearActiveVelocity refuses to stop a
        /// Movement this run never drove.
        /// </summary>
        private bool hasActiveVelocity;
        /// <summary>
        /// Records which override kind the last ApplyDashVelocity acquired, so
        /// ReleaseActiveVelocityControl calls the matching Clear method.
        /// </summary>
        private bool ownsHorizontalVelocityOverride;
        private bool ownsVelocityOverride;

        /// <summary>
        /// Same dash, with no sweep effects.
        /// </summary>
        public override async UniTask ExecuteEffectAsync(Core triggerTarget)
        {
            await ExecuteEffectWithSweepAsync(triggerTarget, null);
        }

        /// <summary>
        /// sweepEffects may be null or empty. In that case no sweep is started.
        /// </summary>
        public async UniTask ExecuteEffectWithSweepAsync(Core triggerTarget, IReadOnlyList<IPreviousDashSweepEffect> sweepEffects)
        {
            // Read before the first await, so every later fixed step checks the token and context
            // that were current when the dash began.
            var executionToken = AbilityHandler.CurrentExecutionToken;
            var context = AbilityHandler.CurrentContext;
            if (!TryResolveTarget(triggerTarget, out var movingCore))
            {
                AbortEffectChain($"failed to resolve moving Core from Target={data.Target}.");
                return;
            }

            if (!movingCore.TryGetCoreComponent(out Movement movement))
            {
                AbortEffectChain($"target {movingCore.name} has no Movement component.");
                return;
            }

            // A zero MaxDuration would divide by zero in the normalized time below. A non-finite
            // Speed would produce a non-finite velocity.
            if (!IsFinitePositive(data.Speed) || !IsFinitePositive(data.MaxDuration))
            {
                AbortEffectChain("Speed and MaxDuration must be finite and greater than 0.");
                return;
            }

            // When the lock buff applies, lockedDestinationCore is the nearest enemy. Otherwise it
            // is null and only snapshotDestination is set.
            if (!TryResolveInitialDestination(data, movingCore, triggerTarget, context,
                    out var snapshotDestination, out var lockedDestinationCore))
            {
                AbortEffectChain($"could not resolve destination: {data.DestinationMode}.");
                return;
            }

            // A restart on the same instance takes over from the older run. That run's loop exits
            // at its next IsRunCurrent check, and its finally block skips release because the
            // version no longer matches.
            var runVersion = ++executionVersion;
            ReleaseActiveVelocityControl(stop: false);
            activeMovement = movement;
            hasActiveVelocity = false;
            ownsHorizontalVelocityOverride = false;
            ownsVelocityOverride = false;
            var elapsedDashTime = 0f;
            // Compared with squared magnitudes. For example, the default 0.75 gives 0.5625.
            var stopDistanceSqr = data.StopDistance * data.StopDistance;
            var completedMovement = false;
            var continuingPastDestination = false;
            var hasDashDirection = false;
            var dashDirection = Vector2.zero;
            var sweepStarted = false;
            var previousSweepPosition = movingCore.DamagePosition;
            List<IPreviousDashSweepEffect> activeSweepEffects = null;
            // Uses Unity's bool conversion and is fixed for the whole run. If the locked enemy
            // later becomes invalid, the dash keeps heading to its last snapshot and does not fall
            // back to DestinationMode.
            bool hasLockedDestinationCore = lockedDestinationCore;

            try
            {
                while (IsRunCurrent(runVersion, movingCore, executionToken) && elapsedDashTime < data.MaxDuration)
                {
                    // Once the destination has been passed, it is no longer read. The last dash
                    // direction is simply kept.
                    if (!continuingPastDestination)
                    {
                        var destinationPosition = snapshotDestination;
                        if (hasLockedDestinationCore)
                        {
                            // An invalid locked enemy leaves snapshotDestination at its last valid
                            // position.
                            if (IsValidEnemy(lockedDestinationCore, movingCore))
                            {
                                destinationPosition = lockedDestinationCore.DamagePosition + data.DestinationOffset;
                                snapshotDestination = destinationPosition;
                            }
                        }
                        else if (data.TrackDestination &&
                                 !TryResolveDestination(data, movingCore, triggerTarget, context,
                                     out destinationPosition))
                        {
                            // Only reached with tracking on and no lock. With TrackDestination
                            // off, the start snapshot is used for the whole dash.
                            AbortEffectChain($"lost tracked destination: {data.DestinationMode}.");
                            return;
                        }

                        var currentPosition = movingCore.Position;
                        if (data.HorizontalOnly)
                        {
                            // Flattening the height means only the horizontal gap counts toward
                            // the stop distance and the direction.
                            destinationPosition.y = currentPosition.y;
                        }

                        // Arrival means the mover is inside the stop distance, or the destination
                        // now lies behind the established direction. For example, direction (1,0)
                        // with displacement (-2,0) gives a dot product of -2, which counts as
                        // passed.
                        var displacement = (Vector2)(destinationPosition - currentPosition);
                        if (displacement.sqrMagnitude <= stopDistanceSqr
                            || hasDashDirection && Vector2.Dot(displacement, dashDirection) <= 0f)
                        {
                            if (data.StopOnComplete)
                            {
                                // Breaking here while still current makes completedMovement true.
                                break;
                            }

                            // If a tracked target crosses behind us, keep the last forward direction instead of chasing it in reverse.
                            continuingPastDestination = true;
                        }

                        // The direction is recomputed every step while approaching. After passing,
                        // it is computed only if none exists yet. A near-zero displacement ends
                        // the loop so a zero vector is never normalized.
                        if (!continuingPastDestination || !hasDashDirection)
                        {
                            if (displacement.sqrMagnitude <= Mathf.Epsilon)
                            {
                                break;
                            }

                            dashDirection = displacement.normalized;
                            hasDashDirection = true;
                        }
                    }

                    if (!sweepStarted && hasDashDirection)
                    {
                        // Sweeps start only with a known direction. Resetting
                        // previousSweepPosition makes the first segment start from where the dash
                        // actually begins.
                        sweepStarted = true;
                        previousSweepPosition = movingCore.DamagePosition;
                        activeSweepEffects = BeginSweepEffects(sweepEffects, movingCore, executionToken);
                    }

                    if (data.FaceDestination)
                    {
                        FaceDirection(movement, dashDirection);
                    }

                    // Normalized time stays in 0..1. For example, 0.175 s elapsed of 0.35 s gives
                    // 0.5.
                    var normalizedDashTime = Mathf.Clamp01(elapsedDashTime / data.MaxDuration);
                    var currentSpeed = ResolveDashSpeed(data, normalizedDashTime);
                    if (!ApplyDashVelocity(movement, dashDirection, currentSpeed))
                    {
                        // The finally block still runs and releases whatever was owned.
                        AbortEffectChain("could not acquire velocity control.");
                        return;
                    }

                    // The velocity is read back rather than computed, so the ownership check
                    // compares with what the Movement really holds.
                    activeVelocity = movement.CurrentVelocity;
                    hasActiveVelocity = true;
                    await UniTask.Yield(PlayerLoopTiming.FixedUpdate);
                    // The duration advances by the mover's own gameplay clock, not by real time.
                    elapsedDashTime += GameplayClock.For(movingCore).FixedDeltaTime;
                    if (activeSweepEffects != null && activeSweepEffects.Count > 0)
                    {
                        var currentSweepPosition = movingCore.DamagePosition;
                        // Segments are sent only when the mover actually moved. The previous
                        // position is updated either way.
                        if ((currentSweepPosition - previousSweepPosition).sqrMagnitude > Mathf.Epsilon)
                        {
                            for (var i = 0; i < activeSweepEffects.Count; i++)
                            {
                                activeSweepEffects[i].ExecuteDashSweepSegment(previousSweepPosition,
                                    currentSweepPosition, dashDirection);
                            }
                        }

                        previousSweepPosition = currentSweepPosition;
                    }
                }

                // True after arrival or timeout. It stays false when the run was superseded, the
                // mover became inactive, the token went stale, or an abort returned early.
                completedMovement = IsRunCurrent(runVersion, movingCore, executionToken);
            }
            finally
            {
                // Sweeps are ended on every exit path, including aborts and exceptions.
                if (activeSweepEffects != null)
                {
                    for (var i = 0; i < activeSweepEffects.Count; i++)
                    {
                        activeSweepEffects[i].EndDashSweep();
                    }
                }

                // A newer run or OnRemove has already taken control when the version or the
                // Movement differs, so this run must not touch it.
                if (runVersion == executionVersion && activeMovement == movement)
                {
                    // The velocity is cleared only if the mover still exists and its velocity
                    // still matches what this run set.
                    bool canClearVelocity = movingCore && CanClearActiveVelocity(movement);
                    var shouldStopVelocity = data.StopOnComplete && canClearVelocity;
                    // Other effects may run inside the dash loop. Clearing this after their fixed step
                    // preserves their gravity/external velocity instead of restoring a stale snapshot.
                    if (completedMovement && !data.StopOnComplete && canClearVelocity
                        && (ownsHorizontalVelocityOverride || ownsVelocityOverride))
                    {
                        // Runs after LastFixedUpdate and checks the version again before
                        // releasing.
                        ReleaseVelocityControlAfterCurrentFixedStepAsync(runVersion, movement).Forget();
                    }
                    else
                    {
                        // Zeroes velocity only when StopOnComplete is set and the velocity is
                        // still ours. In every other case the override is released without
                        // stopping.
                        ReleaseActiveVelocityControl(stop: shouldStopVelocity);
                    }
                }
            }
        }

        /// <summary>
        /// Returns only the effects whose TryBeginDashSweep accepted the mover, skipping null
        /// entries. It returns null when none began, and the list is allocated only for the first
        /// accepted effect.
        /// </summary>
        private static List<IPreviousDashSweepEffect> BeginSweepEffects(
            IReadOnlyList<IPreviousDashSweepEffect> sweepEffects, Core movingCore,
            AbilityHandler.AbilityExecutionToken executionToken)
        {
            if (sweepEffects == null || sweepEffects.Count == 0)
            {
                return null;
            }

            List<IPreviousDashSweepEffect> activeEffects = null;
            for (var i = 0; i < sweepEffects.Count; i++)
            {
                var sweepEffect = sweepEffects[i];
                if (sweepEffect == null || !sweepEffect.TryBeginDashSweep(movingCore, executionToken))
                {
                    continue;
                }

                activeEffects ??= new List<IPreviousDashSweepEffect>();
                activeEffects.Add(sweepEffect);
            }

            return activeEffects;
        }

        /// <summary>
        /// Bumping the version makes a running loop exit at its next check, and its finally block
        /// and deferred release skip. With no active run, activeMovement is null, so this only
        /// resets the flags.
        /// </summary>
        public override void OnRemove()
        {
            executionVersion++;
            var shouldStopVelocity = data.StopOnComplete && CanClearActiveVelocity(activeMovement);
            ReleaseActiveVelocityControl(stop: shouldStopVelocity);
        }

        /// <summary>
        /// Waits until the end of the fixed step, then does nothing if a newer run or OnRemove has
        /// intervened in the meantime.
        /// </summary>
        private async UniTask ReleaseVelocityControlAfterCurrentFixedStepAsync(int runVersion, Movement movement)
        {
            await UniTask.Yield(PlayerLoopTiming.LastFixedUpdate);
            if (runVersion != executionVersion || activeMovement != movement)
            {
                return;
            }

            ReleaseActiveVelocityControl(stop: false);
        }

        /// <summary>
        /// Horizontal ownership is checked first. If no override is owned, stop falls back to
        /// SetVelocityZero. All ownership state is reset afterwards in every case.
        /// </summary>
        private void ReleaseActiveVelocityControl(bool stop)
        {
            var movement = activeMovement;
            if (movement != null)
            {
                if (ownsHorizontalVelocityOverride)
                {
                    movement.ClearHorizontalVelocityOverride(this, stop);
                }
                else if (ownsVelocityOverride)
                {
                    movement.ClearVelocityOverride(this, stop);
                }
                else if (stop)
                {
                    movement.SetVelocityZero();
                }
            }

            activeMovement = null;
            hasActiveVelocity = false;
            ownsHorizontalVelocityOverride = false;
            ownsVelocityOverride = false;
        }

        /// <summary>
        /// For example, with a set x speed of 20, a current x of 20.4 gives 0.16, which is within
        /// 0.25, so the velocity is still ours. A current x of 21 gives 1 and fails. HorizontalOnly
        /// compares x alone because y belongs to other systems.
        /// </summary>
        private bool CanClearActiveVelocity(Movement movement)
        {
            if (!hasActiveVelocity || movement == null)
            {
                return false;
            }

            if (data.HorizontalOnly)
            {
                var horizontalDelta = movement.CurrentVelocity.x - activeVelocity.x;
                return horizontalDelta * horizontalDelta <= VelocityOwnershipToleranceSqr;
            }

            return (movement.CurrentVelocity - activeVelocity).sqrMagnitude <= VelocityOwnershipToleranceSqr;
        }

        /// <summary>
        /// The override is requested again on every step, and failure returns false. HorizontalOnly
        /// sets only the x speed, so vertical velocity stays with the Movement.
        /// </summary>
        private bool ApplyDashVelocity(Movement movement, Vector2 direction, float speed)
        {
            if (data.HorizontalOnly)
            {
                ownsHorizontalVelocityOverride = movement.TrySetHorizontalVelocityOverride(this, direction.x * speed);
                return ownsHorizontalVelocityOverride;
            }

            ownsVelocityOverride = movement.TrySetVelocityOverride(this, direction * speed);
            return ownsVelocityOverride;
        }

        /// <summary>
        /// Constant mode, or a null curve, uses Speed directly. In curve mode, for example, Speed
        /// 20 with a multiplier of 0.5 gives 10. A non-finite or non-positive multiplier gives 0,
        /// so the override still holds the mover still for that step.
        /// </summary>
        private static float ResolveDashSpeed(DashToTargetEffectData data, float normalizedDashTime)
        {
            if (data.SpeedMode != DashToTargetSpeedMode.NormalizedTimeCurve || data.SpeedCurve == null)
            {
                return data.Speed;
            }

            var speedMultiplier = data.SpeedCurve.Evaluate(normalizedDashTime);
            if (float.IsNaN(speedMultiplier) || float.IsInfinity(speedMultiplier) || speedMultiplier <= 0f)
            {
                return 0f;
            }

            var resolvedSpeed = data.Speed * speedMultiplier;
            return float.IsNaN(resolvedSpeed) || float.IsInfinity(resolvedSpeed) ? 0f : resolvedSpeed;
        }

        private static bool IsFinitePositive(float value)
        {
            // NaN already fails value > 0, but infinity would pass without the extra check.
            return value > 0f && !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// A run is current when its version matches, the mover exists and is active in the
        /// hierarchy, and its token is null or still current.
        /// </summary>
        private bool IsRunCurrent(int runVersion, Core movingCore,
            AbilityHandler.AbilityExecutionToken executionToken)
        {
            if (runVersion != executionVersion)
            {
                return false;
            }

            if (!movingCore || !movingCore.gameObject.activeInHierarchy)
            {
                return false;
            }

            return executionToken == null || executionToken.IsCurrent;
        }

        /// <summary>
        /// Each mode yields a position or fails, and unknown modes fail. Self uses this effect's
        /// own core, not the mover. The offset is added only on success.
        /// </summary>
        private bool TryResolveDestination(DashToTargetEffectData data, Core movingCore, Core triggerTarget,
            AbilityTriggerContext context, out Vector3 position)
        {
            position = default;
            var found = data.DestinationMode switch
            {
                DashToTargetDestinationMode.TriggerTarget => TryGetCorePosition(triggerTarget, out position),
                DashToTargetDestinationMode.SourceCore => TryGetCorePosition(ResolveSourceCore(context), out position),
                DashToTargetDestinationMode.CurrentTarget => movingCore && movingCore.TryGetCurrentTargetDamagePosition(out position),
                DashToTargetDestinationMode.SourcePosition => TryGetSourcePosition(context, out position),
                DashToTargetDestinationMode.NearestEnemy => TryFindNearestEnemy(movingCore, out position),
                DashToTargetDestinationMode.Self => TryGetCorePosition(core, out position),
                DashToTargetDestinationMode.FacingDirection => TryGetFacingDestination(movingCore, out position),
                _ => false
            };

            if (found)
            {
                position += data.DestinationOffset;
            }

            return found;
        }

        /// <summary>
        /// The lock needs the option enabled, a buff other than None, at least one stack on the
        /// mover, and a valid enemy to exist. If any of these is missing, DestinationMode decides
        /// the destination.
        /// </summary>
        private bool TryResolveInitialDestination(DashToTargetEffectData data, Core movingCore, Core triggerTarget,
            AbilityTriggerContext context, out Vector3 position, out Core lockedDestinationCore)
        {
            lockedDestinationCore = null;
            if (data.EnableNearestEnemyLockBuff && data.NearestEnemyLockBuff != BuffType.None
                                                && HasBuff(movingCore, data.NearestEnemyLockBuff)
                                                && TryFindNearestEnemy(movingCore, out lockedDestinationCore))
            {
                position = lockedDestinationCore.DamagePosition + data.DestinationOffset;
                return true;
            }

            return TryResolveDestination(data, movingCore, triggerTarget, context, out position);
        }

        private static bool HasBuff(Core target, BuffType buffType)
        {
            return target && target.TryGetCoreComponent(out BuffReceiver receiver) &&
                   receiver.GetTotalStacks(buffType) > 0;
        }

        /// <summary>
        /// Returns the enemy's DamagePosition without offset. Callers add the offset themselves.
        /// </summary>
        private static bool TryFindNearestEnemy(Core movingCore, out Vector3 position)
        {
            position = default;
            if (!TryFindNearestEnemy(movingCore, out Core nearest))
            {
                return false;
            }

            position = nearest.DamagePosition;
            return true;
        }

        /// <summary>
        /// Scans every active Core and measures the squared distance from the mover's Position to
        /// each candidate's DamagePosition. The strict comparison keeps the first of several
        /// equally near candidates. The result uses Unity's bool conversion.
        /// </summary>
        private static bool TryFindNearestEnemy(Core movingCore, out Core nearest)
        {
            nearest = null;
            var nearestSqr = float.PositiveInfinity;
            foreach (var candidate in CoreManager.ActiveCores)
            {
                if (!IsValidEnemy(candidate, movingCore))
                {
                    continue;
                }

                var candidateSqr = (candidate.DamagePosition - movingCore.Position).sqrMagnitude;
                if (candidateSqr >= nearestSqr)
                {
                    continue;
                }

                nearest = candidate;
                nearestSqr = candidateSqr;
            }

            return nearest;
        }

        /// <summary>
        /// Missing Death or Stats components do not disqualify a candidate. Only a dying state or
        /// health at or below zero does.
        /// </summary>
        private static bool IsValidEnemy(Core candidate, Core movingCore)
        {
            if (!candidate || candidate == movingCore || !candidate.IsCombatTargetable || !candidate.Root ||
                !candidate.Root.activeInHierarchy || candidate.EntityType is not (EntityType.Enemy or EntityType.BossEnemy))
            {
                return false;
            }

            return (!candidate.TryGetCoreComponent(out Death death) || !death.IsDying)
                   && (!candidate.TryGetCoreComponent(out Stats stats) || stats.Health.CurrentValue > 0f);
        }

        private static bool TryGetSourcePosition(AbilityTriggerContext context, out Vector3 position)
        {
            if (context.SourcePosition.HasValue)
            {
                position = context.SourcePosition.Value;
                return true;
            }

            position = default;
            return false;
        }

        private static bool TryGetCorePosition(Core targetCore, out Vector3 position)
        {
            position = default;
            if (!targetCore)
            {
                return false;
            }

            position = targetCore.DamagePosition;
            return true;
        }

        private static bool TryGetFacingDestination(Core movingCore, out Vector3 position)
        {
            position = default;
            if (!movingCore || !movingCore.TryGetCoreComponent(out Movement movement))
            {
                return false;
            }

            // The destination is one unit along x from the mover, in its facing direction. With
            // tracking on, it is recomputed from the current position each step.
            position = movingCore.Position + Vector3.right * movement.FacingDirection;
            return true;
        }

        /// <summary>
        /// Tries Source as a Core first, then the SourceCore of an incoming hit, then the
        /// projectile's Core. It returns null when none applies.
        /// </summary>
        private static Core ResolveSourceCore(AbilityTriggerContext context)
        {
            return context.Source as Core
                   ?? (context.Source as IncomingHitContext)?.SourceCore
                   ?? context.SourceProjectile?.Core;
        }

        private static void FaceDirection(Movement movement, Vector2 direction)
        {
            // Nearly vertical directions leave the facing unchanged rather than flipping on a tiny
            // x component.
            if (Mathf.Abs(direction.x) <= 0.001f)
            {
                return;
            }

            movement.CheckIfShouldFlip(direction.x > 0f ? 1 : -1);
        }
    }
}
