/*
 * Builds one autopilot input frame per call for PlayerAutoPilotController by driving a
 * Platform2DPathfinder from the current objective and context. Most outcomes are packed into a
 * PlayerAutoPilotAuthorityRequest for ResolveAuthority. The exceptions are the disabled or
 * targetless case, which returns Exit or Unhandled, and a grounded walk recovery, which is
 * returned as built. Control moves down a fixed ladder: early guards, missing pathfinder, failure
 * cooldown, path request or reuse, partial and no-path failures, command skipping, empty-path
 * arrival, and finally layered frame shaping from the current command. Many jumpWall*,
 * fall-walk-off, blocked-walk and off-graph fields are read and written here and persist between
 * calls, so each call continues state latched by earlier frames.
 */
using System;
using UnityEngine;
using TelnoLio.Pathfinding2D;
using DALROVO.CoreSystem;
using DALROVO.PlatformNavigation;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;

namespace DALROVO
{
    /// <summary>
    /// 玩家自动驾驶运行时控制器。
    /// 负责根据 PlayerAI 的目标、模式和战斗状态生成 PlayerAutoPilotInputFrame。
    /// </summary>
    public partial class PlayerAutoPilotController : MonoBehaviour, IPlayerAutoPilotController, IPlayerAutoPilotInteractionController
    {
        /// <summary>
        /// Guard order matters. The arrived-plane lock is tested before the pathfinder lookup, so a
        /// latched arrival needs no pathfinder. The failure cooldown is tested before any path
        /// request, so a failing target does not start a new search every frame. Unhandled comes
        /// only from the first guard, and only for objectives other than ExitRoom and Interact; it
        /// is returned before any field is written.
        /// </summary>
        private PlayerAutoPilotControlEvaluation TryEvaluatePlatformControl(PlayerAutoPilotContext context)
        {
            // Starts as Empty. Each fallback branch overwrites it, either directly or through the
            // out parameter of TryBuildElevatedTargetFallbackFrame, before it is placed into a
            // request.
            PlayerAutoPilotInputFrame frame = PlayerAutoPilotInputFrame.Empty;
            // Auto-exit should keep using the normal platform path command flow.
            bool isExitObjective = CurrentObjective == PlayerAutoPilotObjective.ExitRoom || CurrentObjective == PlayerAutoPilotObjective.Interact;

            // Skips pathfinding when it is disabled in settings, or when the context has neither a
            // combat target nor a navigation target.
            if (!settings.UsePlatformPathfinding || (!context.HasTarget && !context.HasNavigationTarget))
            {
                if (isExitObjective)
                {
                    // Exit objectives still get movement here even with platform pathfinding off,
                    // but the frame is wrapped by Exit instead of going through ResolveAuthority.
                    return PlayerAutoPilotControlEvaluation.Exit(BuildExitNavigationFrame(context));
                }

                return PlayerAutoPilotControlEvaluation.Unhandled();
            }

            // Raw position read from the core. It is used for command shaping, while
            // pathFeetPosition below is used as the path start and for completion checks.
            Vector3 playerPosition = player.Core.Position;

            // When an arrival was latched on an earlier frame, pathfinding is skipped entirely.
            // The request reports PathComplete and PlayerOnResolvedPlane as true and uses the
            // stored arrivedCombatPlaneResolvedTarget.
            if (hasArrivedCombatPlaneLock && ShouldUseArrivedCombatPlaneLock())
            {
                // Set before returning, so the session phase matches the latched arrival even
                // though no path is consulted this frame.
                platformNavigationSession.Phase = PlatformNavigationSessionPhase.ArrivedCombatPlane;
                return ResolveAuthority(new PlayerAutoPilotAuthorityRequest
                {
                    Objective = CurrentObjective,
                    HasTarget = context.HasTarget,
                    HasNavigationTarget = context.HasNavigationTarget,
                    PlayerPosition = context.PlayerPosition,
                    TargetPosition = context.TargetPosition,
                    ResolvedTarget = arrivedCombatPlaneResolvedTarget,
                    PathComplete = true,
                    PlayerOnResolvedPlane = true,
                    AttackDistance = context.AttackDistance,
                    AttackHeightTolerance = settings.AttackHeightTolerance
                });
            }

            // A missing pathfinder is treated as a path failure. No cooldown or backoff is
            // registered here, so the lookup is simply tried again on the next call.
            if (!TryResolvePlatformPathfinder(out Platform2DPathfinder platformPathfinder))
            {
                lastPathFailed = true;
                // Label stored for this frame's outcome. Each later branch writes its own label,
                // so the field always shows the last branch taken.
                lastFinalInputSource = "MissingPathfinderFallback";
                // 当前场景或资源还没准备好时，玩家仍然要有一个稳态控制链可用。
                bool missingPathfinderOwnsNavigation = false;
                // The same frame variable goes into both request slots, and the flags decide which
                // counts. Exit objectives set HasPlatformFrame. Other objectives set
                // HasFallbackFrame only when TryBuildElevatedTargetFallbackFrame reports success.
                // This pattern repeats in the cooldown, partial-path and no-path branches.
                if (isExitObjective)
                {
                    frame = BuildExitNavigationFrame(context);
                }
                else
                {
                    missingPathfinderOwnsNavigation = TryBuildElevatedTargetFallbackFrame(context, out frame);
                }

                // TargetPosition comes from ResolvePathTargetPosition here. The arrived-lock
                // request above passes context.TargetPosition instead.
                return ResolveAuthority(new PlayerAutoPilotAuthorityRequest
                {
                    Objective = CurrentObjective,
                    HasTarget = context.HasTarget,
                    HasNavigationTarget = context.HasNavigationTarget,
                    PlayerPosition = context.PlayerPosition,
                    TargetPosition = ResolvePathTargetPosition(context),
                    PathFailed = true,
                    HasPlatformFrame = isExitObjective,
                    PlatformFrame = frame,
                    HasFallbackFrame = missingPathfinderOwnsNavigation,
                    FallbackFrame = frame,
                    AttackDistance = context.AttackDistance,
                    AttackHeightTolerance = settings.AttackHeightTolerance
                });
            }

            // Computed once and used for ShouldRequestPlatformPath, the combat path target and
            // session capture. Later requests call ResolvePathTargetPosition again rather than
            // reusing this local.
            Vector2 pathTargetPosition = ResolvePathTargetPosition(context);
            // May be null. Every later use is guarded: a null value gives a default hit (false), a
            // half-width of 0, and the player's own y as the ground reference.
            CollisionSenses collisionSenses = player.Core.GetCoreComponent<CollisionSenses>();
            RaycastHit2D groundHit = collisionSenses != null ? collisionSenses.Ground : default;
            // RaycastHit2D converts implicitly to bool, which is true only when the cast hit a
            // collider.
            bool hasGroundHit = groundHit;
            // Feet position derived from the player position and, when a hit exists, its point. It
            // serves as the path start and as the point from which command completion is judged.
            Vector2 pathFeetPosition = PlayerAutoPilotPlatformNavigation.ResolveGroundedPathPosition(playerPosition, hasGroundHit, groundHit.point);
            // Only a combat target can be on a per-target failure cooldown. Navigation-only
            // objectives are held back by the frame-based transient backoff alone.
            bool hasCombatTargetNavFailureCooldown = context.HasTarget &&
                                                     IsCombatTargetOnNavigationFailureCooldown(currentTarget);
            // The backoff is inclusive. A failure on frame 100 stores 100 + 12 = 112, so frames
            // 101 through 112 take this branch and frame 113 may request again.
            if (hasCombatTargetNavFailureCooldown || Time.frameCount <= transientPathFailureBackoffUntilFrame)
            {
                lastPathFailed = true;
                lastFinalInputSource = "NavFailureCooldownFallback";
                // Both the request and refresh labels get the same reason, so they agree on why no
                // path was requested this frame.
                string cooldownReason = hasCombatTargetNavFailureCooldown
                    ? "NavFailureCooldown"
                    : "TransientPathFailureBackoff";
                lastPathRequestReason = cooldownReason;
                lastPathRefreshReason = cooldownReason;

                bool cooldownOwnsNavigation = false;
                if (isExitObjective)
                {
                    // Unlike the missing-pathfinder branch, the exit frame here is also passed
                    // through ApplyOffGraphRecoveryIfEligible.
                    frame = ApplyOffGraphRecoveryIfEligible(BuildExitNavigationFrame(context));
                }
                else
                {
                    cooldownOwnsNavigation = TryBuildElevatedTargetFallbackFrame(context, out frame);
                }

                // When the fallback owns navigation, jump is held and then passed through the apex
                // gate. Its final argument, which elsewhere receives jumpCommandObservedAscent, is
                // fixed to true here because no jump command tracks an ascent on this path.
                if (cooldownOwnsNavigation)
                {
                    CollisionSenses cooldownWallSenses = player.Core.GetCoreComponent<CollisionSenses>();
                    frame.JumpHold = true;
                    // Missing senses count as neither grounded nor touching the ceiling, and a
                    // missing Movement gives a vertical velocity of 0.
                    bool cooldownGroundedState = cooldownWallSenses != null && cooldownWallSenses.Ground;
                    bool cooldownCeilingState = cooldownWallSenses != null && cooldownWallSenses.Ceiling;
                    float cooldownApexVelocityY = player.Core.GetCoreComponent<Movement>()?.CurrentVelocity.y ?? 0f;
                    frame = PlayerAutoPilotPlatformNavigation.ApplyAirJumpApexGate(
                        frame,
                        cooldownGroundedState,
                        cooldownCeilingState,
                        cooldownApexVelocityY,
                        2f,
                        true);
                }

                // Same request shape as the missing-pathfinder branch; only the chosen frame and
                // ownership flag differ.
                return ResolveAuthority(new PlayerAutoPilotAuthorityRequest
                {
                    Objective = CurrentObjective,
                    HasTarget = context.HasTarget,
                    HasNavigationTarget = context.HasNavigationTarget,
                    PlayerPosition = context.PlayerPosition,
                    TargetPosition = ResolvePathTargetPosition(context),
                    PathFailed = true,
                    HasPlatformFrame = isExitObjective,
                    PlatformFrame = frame,
                    HasFallbackFrame = cooldownOwnsNavigation,
                    FallbackFrame = frame,
                    AttackDistance = context.AttackDistance,
                    AttackHeightTolerance = settings.AttackHeightTolerance
                });
            }

            // Decides whether to submit a request this frame and also yields whether a direct path
            // is allowed plus a reason label. When it returns false, the current path and session
            // are reused unchanged.
            bool shouldRequestPath = ShouldRequestPlatformPath(platformPathfinder, context, pathFeetPosition, pathTargetPosition, out bool allowDirectPath, out string pathRequestReason);
            lastPathRequestReason = pathRequestReason;
            // Combat targets are adjusted by ResolveCombatPathTarget, which receives the
            // pathfinder and currentTarget. Navigation targets are used as they are. Session
            // capture below still uses the unadjusted pathTargetPosition.
            Vector2 pathRequestTarget = context.HasTarget
                ? ResolveCombatPathTarget(platformPathfinder, currentTarget, pathTargetPosition)
                : pathTargetPosition;
            // Sampled before any request. If no request is made, this value feeds the no-path
            // check below; a submitted request overwrites it.
            bool pathAvailable = IsCurrentPathNavigable(platformPathfinder);

            if (shouldRequestPath)
            {
                // The submission is recorded before the call and the result after it. Measure
                // wraps only the request in a using block, so its measurement ends when
                // TryRequestPath returns.
                PlatformNavigationDiagnostics.RecordPathRequestSubmitted(PlatformNavigationPathRequestKind.AutoPilot);
                using (PlatformNavigationDiagnostics.Measure(PlatformNavigationMetricKind.AutoPilotPathRequest))
                {
                    // The result is written into lastPlatformPathResult by ref, so the field keeps
                    // the last outcome across frames that make no request. Exit objectives pass 4
                    // as the final constructor argument and all others pass 2.
                    pathAvailable = platformPathfinder.TryRequestPath(
                        new PlatformPathRequest(
                            pathFeetPosition,
                            pathRequestTarget,
                            allowDirectPath,
                            isExitObjective,
                            isExitObjective ? 4f : 2f),
                        ref lastPlatformPathResult);
                }
                PlatformNavigationDiagnostics.RecordPathResult(
                    PlatformNavigationPathRequestKind.AutoPilot,
                    lastPlatformPathResult);
                // When the request did not start, the refresh label becomes the failure reason's
                // enum name instead of the request reason.
                lastPathRefreshReason = lastPlatformPathResult.RequestStarted
                    ? pathRequestReason
                    : lastPlatformPathResult.FailureReason.ToString();
                // Captured only after a submitted request, so frames that reuse a path keep the
                // session captured earlier.
                CapturePlatformNavigationSession(context, pathTargetPosition, lastPlatformPathResult);
            }
            else
            {
                lastPathRefreshReason = "ReuseSession";
            }

            // Checked even on frames without a request, because lastPlatformPathResult persists. A
            // partial result is treated as a hard failure: the path is cleared, blocked-walk state
            // reset and a failure cooldown registered before a fallback frame is built.
            if (lastPlatformPathResult.CompletionKind == PlatformPathCompletionKind.Partial)
            {
                lastPathFailed = true;
                lastFinalInputSource = "PartialPathFallback";
                platformNavigationSession.Phase = PlatformNavigationSessionPhase.Failed;
                platformPathfinder.ClearPath();
                ResetBlockedWalkJumpState();
                RegisterNavigationFailureCooldown(context);
                // Clearing these off-graph counters keeps a partial result from being counted as a
                // start-node failure.
                offGraphConsecutiveStartNodeFailures = 0;
                lastTransientFailureWasStartNodeNotFound = false;
                offGraphRecoveryLatchedDirection = 0;

                bool partialOwnsNavigation = false;
                if (isExitObjective)
                {
                    frame = BuildExitNavigationFrame(context);
                }
                else
                {
                    partialOwnsNavigation = TryBuildElevatedTargetFallbackFrame(context, out frame);
                }

                return ResolveAuthority(new PlayerAutoPilotAuthorityRequest
                {
                    Objective = CurrentObjective,
                    HasTarget = context.HasTarget,
                    HasNavigationTarget = context.HasNavigationTarget,
                    PlayerPosition = context.PlayerPosition,
                    TargetPosition = ResolvePathTargetPosition(context),
                    PathFailed = true,
                    HasPlatformFrame = isExitObjective,
                    PlatformFrame = frame,
                    HasFallbackFrame = partialOwnsNavigation,
                    FallbackFrame = frame,
                    AttackDistance = context.AttackDistance,
                    AttackHeightTolerance = settings.AttackHeightTolerance
                });
            }

            // Both the request outcome and the current path must be unusable. If a new request
            // failed while an earlier path is still navigable, that earlier path keeps driving the
            // player.
            if (!pathAvailable && !IsCurrentPathNavigable(platformPathfinder))
            {
                lastPathFailed = true;
                lastFinalInputSource = "NoPathFallback";
                platformNavigationSession.Phase = PlatformNavigationSessionPhase.Failed;
                // Target-side failures get the per-target cooldown and clear the off-graph
                // counters. Any other reason is treated as transient and gets the 12-frame backoff
                // tested above.
                if (PlayerAutoPilotPlatformNavigation.IsTargetSideNavigationFailure(lastPlatformPathResult.FailureReason))
                {
                    RegisterNavigationFailureCooldown(context);
                    offGraphConsecutiveStartNodeFailures = 0;
                    lastTransientFailureWasStartNodeNotFound = false;
                    offGraphRecoveryLatchedDirection = 0;
                }
                else
                {
                    transientPathFailureBackoffUntilFrame = Time.frameCount + 12;
                    lastTransientFailureWasStartNodeNotFound = lastPlatformPathResult.FailureReason == PlatformPathFailureReason.StartNodeNotFound;
                    // Counts consecutive StartNodeNotFound failures; three in a row give 3. Any
                    // other transient reason resets it to 0, and so does reaching a navigable path
                    // below.
                    offGraphConsecutiveStartNodeFailures = lastTransientFailureWasStartNodeNotFound
                        ? offGraphConsecutiveStartNodeFailures + 1
                        : 0;
                }

                bool noPathOwnsNavigation = false;
                if (isExitObjective)
                {
                    // As in the cooldown branch, exit objectives also pass through
                    // ApplyOffGraphRecoveryIfEligible. The counters it may rely on have just been
                    // updated above.
                    frame = ApplyOffGraphRecoveryIfEligible(BuildExitNavigationFrame(context));
                }
                else
                {
                    noPathOwnsNavigation = TryBuildElevatedTargetFallbackFrame(context, out frame);
                }

                return ResolveAuthority(new PlayerAutoPilotAuthorityRequest
                {
                    Objective = CurrentObjective,
                    HasTarget = context.HasTarget,
                    HasNavigationTarget = context.HasNavigationTarget,
                    PlayerPosition = context.PlayerPosition,
                    TargetPosition = ResolvePathTargetPosition(context),
                    PathFailed = true,
                    HasPlatformFrame = isExitObjective,
                    PlatformFrame = frame,
                    HasFallbackFrame = noPathOwnsNavigation,
                    FallbackFrame = frame,
                    AttackDistance = context.AttackDistance,
                    AttackHeightTolerance = settings.AttackHeightTolerance
                });
            }

            // Reaching this line means a navigable path exists, so the off-graph recovery state
            // left by earlier failures is cleared.
            offGraphConsecutiveStartNodeFailures = 0;
            lastTransientFailureWasStartNodeNotFound = false;
            offGraphRecoveryLatchedDirection = 0;
            bool walkJumpPreparationActive = false;
            PlayerAutoPilotPlatformCommand walkJumpPreparationCommand = default;
            // When TryPrepareUpcomingElevatedWallClimbTakeoff returns true, no commands are
            // skipped and the current one is kept. Otherwise up to four already-complete commands
            // are advanced in one frame. For example, if the first three are complete from the
            // feet position and the fourth is not, three advances happen and the fourth check
            // breaks the loop.
            if (!TryPrepareUpcomingElevatedWallClimbTakeoff(platformPathfinder, playerPosition, groundHit, collisionSenses != null ? collisionSenses.CollSize.x * 0.5f : 0f, out walkJumpPreparationCommand, out walkJumpPreparationActive))
            {
                // 连续跳过一些已经值得直接发效果的平台命令，避免自动驾驶“先停一下再继续”。
                for (int skipIndex = 0; skipIndex < 4; skipIndex++)
                {
                    if (!platformPathfinder.IsCurrentCommandComplete(pathFeetPosition, hasGroundHit))
                    {
                        break;
                    }

                    platformPathfinder.AdvanceToNextCommand();

                    // Stops as soon as the path runs out, so the empty-path branch below handles
                    // the arrival.
                    if (!platformPathfinder.GetCurrentCommand().HasValue)
                    {
                        break;
                    }
                }
            }

            // Read again after skipping. A null value means no command is left on the path.
            MoveCommand? currentCommand = platformPathfinder.GetCurrentCommand();

            // A fall preamble judged redundant against the next command is dropped, using twice
            // the arrive distance as its tolerance; an ArriveDistance of 0.3 gives 0.6. If the
            // command after it is already complete, one more advance follows, so this block
            // advances at most twice.
            if (currentCommand.HasValue &&
                TryPeekNextPathCommand(platformPathfinder, out PlayerAutoPilotPlatformCommandType nextCommandType, out Vector2 nextCommandTarget) &&
                PlayerAutoPilotPlatformNavigation.ShouldSkipRedundantFallPreamble(
                    PlayerAutoPilotPlatformNavigation.ToPlatformCommandType(PlatformNavigationTypeMapper.FromMoveCommandType(currentCommand.Value.CommandType)),
                    currentCommand.Value.Target,
                    true,
                    nextCommandType,
                    nextCommandTarget,
                    playerPosition,
                    hasGroundHit,
                    platformPathfinder.Config.ArriveDistance * 2f,
                    platformPathfinder.Config.WalkCommandVerticalTolerance))
            {
                platformPathfinder.AdvanceToNextCommand();
                currentCommand = platformPathfinder.GetCurrentCommand();

                if (currentCommand.HasValue &&
                    platformPathfinder.IsCurrentCommandComplete(pathFeetPosition, hasGroundHit))
                {
                    platformPathfinder.AdvanceToNextCommand();
                    currentCommand = platformPathfinder.GetCurrentCommand();
                }
            }

            // Handles a jump whose target lies on the surface the player stands on or is
            // approaching. When ShouldAdvanceArrivedSameSurfaceJump agrees, the command is
            // advanced and the jump traversal and wall recovery state are reset, so the next
            // command starts fresh.
            if (currentCommand.HasValue)
            {
                PlayerAutoPilotPlatformCommandType currentCommandType = PlayerAutoPilotPlatformNavigation.ToPlatformCommandType(
                    PlatformNavigationTypeMapper.FromMoveCommandType(currentCommand.Value.CommandType));
                float currentVelocityY = player.Core.GetCoreComponent<Movement>()?.CurrentVelocity.y ?? 0f;
                float currentGroundReferenceY = collisionSenses != null ? collisionSenses.GroundMid.y : playerPosition.y;
                float currentCommandTargetY = currentCommand.Value.Target.y;
                // Every jumpWall* latch, plus ground contact, vertical velocity and the ground and
                // target y values, is passed in, so completion can be blocked while a wall
                // traversal latch is active.
                bool blockSameSurfaceJumpCompletion = PlayerAutoPilotPlatformNavigation.ShouldBlockSameSurfaceJumpCompletionForWallTraversal(
                    jumpWallTakeoffPending,
                    jumpWallContactTraversalActive,
                    jumpWallLandingCommitActive,
                    jumpWallClimbActive,
                    jumpWallCeilingRetreatActive,
                    jumpWallRecoveryActive,
                    hasGroundHit,
                    currentVelocityY,
                    currentGroundReferenceY,
                    currentCommandTargetY);
                // Rebuilt as a PlayerAutoPilotPlatformCommand only to feed the one-way target
                // check. The out value is discarded, so only whether such a target exists matters.
                PlayerAutoPilotPlatformCommand sameSurfaceJumpCommand = new PlayerAutoPilotPlatformCommand(
                    currentCommandType,
                    currentCommand.Value.Target,
                    currentCommand.Value.FacingDirection,
                    currentCommand.Value.HasWallContactAnchor,
                    currentCommand.Value.WallContactX);
                bool hasOneWayJumpTarget = TryResolveBodyTightOneWayJumpTarget(
                    platformPathfinder,
                    sameSurfaceJumpCommand,
                    currentGroundReferenceY,
                    collisionSenses != null ? collisionSenses.CollSize.x * 0.5f : 0f,
                    out _);
                if (PlayerAutoPilotPlatformNavigation.ShouldAdvanceArrivedSameSurfaceJump(
                        currentCommandType,
                        playerPosition,
                        currentCommand.Value.Target,
                        IsOnOrApproachingSameJumpTargetSegment(platformPathfinder, playerPosition, currentCommand.Value.Target, groundHit),
                        hasGroundHit,
                        currentVelocityY,
                        platformPathfinder.Config.ArriveDistance,
                        blockSameSurfaceJumpCompletion,
                        hasOneWayJumpTarget))
                {
                    platformPathfinder.AdvanceToNextCommand();
                    currentCommand = platformPathfinder.GetCurrentCommand();
                    ResetJumpTraversalProgress();
                    ResetJumpWallRecoveryState(false);
                }
            }

            // The path is exhausted. The resolved target falls back in order: the last successful
            // result's target, then the current path's end, then the raw path target.
            if (!currentCommand.HasValue)
            {
                Vector3 resolvedPathTarget = lastPlatformPathResult.Success
                    ? lastPlatformPathResult.ResolvedTarget
                    : platformPathfinder.CurrentPath != null
                        ? platformPathfinder.CurrentPath.EndPosition
                        : (Vector3)ResolvePathTargetPosition(context);
                // Both arrival flags need a combat target, so navigation-only objectives always
                // get false. The stop distance is the larger of the attack and navigation stop
                // distances; for example, 1.5 and 0.8 give 1.5. A plane match without path
                // completion is cleared below.
                bool hasResolvedCombatTarget = context.HasTarget &&
                                              PlayerAutoPilotPlatformNavigation.IsPlayerOnArrivedCombatPlane(
                                                  pathFeetPosition,
                                                  resolvedPathTarget,
                                                  settings.AttackHeightTolerance);
                bool navigationPathComplete = context.HasTarget &&
                                             PlayerAutoPilotPlatformNavigation.IsArrivedPlatformPath(
                                                 platformPathfinder.CurrentPath,
                                                 pathFeetPosition,
                                                 resolvedPathTarget,
                                                 Mathf.Max(context.AttackDistance, settings.NavigationStopDistance));
                if (!navigationPathComplete)
                {
                    hasResolvedCombatTarget = false;
                }

                // Exit objectives skip the arrival flags and send the exit frame as a platform
                // frame.
                if (isExitObjective)
                {
                    frame = BuildExitNavigationFrame(context);
                    return ResolveAuthority(new PlayerAutoPilotAuthorityRequest
                    {
                        Objective = CurrentObjective,
                        HasTarget = context.HasTarget,
                        HasNavigationTarget = context.HasNavigationTarget,
                        PlayerPosition = context.PlayerPosition,
                        TargetPosition = ResolvePathTargetPosition(context),
                        HasPlatformFrame = true,
                        PlatformFrame = frame,
                        AttackDistance = context.AttackDistance,
                        AttackHeightTolerance = settings.AttackHeightTolerance
                    });
                }

                // The fallback is tried only when the current path is not navigable. The &&
                // short-circuits, so a finished but navigable path leaves frame Empty and
                // HasFallbackFrame false.
                lastFinalInputSource = "EmptyPathFallback";
                bool emptyPathOwnsRecovery = !IsCurrentPathNavigable(platformPathfinder) &&
                                             TryBuildElevatedTargetFallbackFrame(context, out frame);
                return ResolveAuthority(new PlayerAutoPilotAuthorityRequest
                {
                    Objective = CurrentObjective,
                    HasTarget = context.HasTarget,
                    HasNavigationTarget = context.HasNavigationTarget,
                    PlayerPosition = context.PlayerPosition,
                    TargetPosition = ResolvePathTargetPosition(context),
                    ResolvedTarget = resolvedPathTarget,
                    PathComplete = navigationPathComplete,
                    PlayerOnResolvedPlane = hasResolvedCombatTarget,
                    PathFailed = !IsCurrentPathNavigable(platformPathfinder),
                    HasFallbackFrame = emptyPathOwnsRecovery,
                    FallbackFrame = frame,
                    AttackDistance = context.AttackDistance,
                    AttackHeightTolerance = settings.AttackHeightTolerance
                });
            }

            // From here a current command exists. It is converted and recorded for diagnostics
            // before any shaping.
            PlayerAutoPilotPlatformCommand command = ToPlatformCommand(currentCommand.Value, platformPathfinder, context, playerPosition);
            CapturePlatformCommandDiagnostics(command);
            // A grounded walk recovery, when built, bypasses all frame shaping and
            // ResolveAuthority and is returned as is.
            if (TryBuildGroundedWalkSurfaceRecovery(
                    platformPathfinder,
                    command,
                    context,
                    groundHit,
                    collisionSenses,
                    out PlayerAutoPilotControlEvaluation groundedWalkRecoveryEvaluation))
            {
                return groundedWalkRecoveryEvaluation;
            }

            // Shaping is layered: each Apply call takes the previous frame and may overwrite parts
            // of it, so call order decides which rule wins. The solid drop-down approach keeps its
            // direction in a field across frames.
            frame = PlayerAutoPilotPlatformNavigation.BuildFrame(command, playerPosition);
            frame = PlayerAutoPilotPlatformNavigation.ApplyDropDownJumpGate(
                frame,
                command.CommandType,
                collisionSenses != null && collisionSenses.GroundOneWay);
            frame = PlayerAutoPilotPlatformNavigation.ApplyGroundedSolidDropDownApproach(
                frame,
                command,
                playerPosition,
                collisionSenses != null && collisionSenses.Ground,
                collisionSenses != null && collisionSenses.GroundOneWay,
                ref dropDownSolidApproachLatchedDirection);
            // A takeoff prepared before the skip loop steers the frame toward
            // jumpWallTakeoffSafeX, with 0.05 as the final argument.
            if (walkJumpPreparationActive)
            {
                frame = PlayerAutoPilotPlatformNavigation.ApplyElevatedWallClimbTakeoffAlignment(
                    frame,
                    playerPosition,
                    jumpWallTakeoffSafeX,
                    0.05f);
            }

            // The walk-off latch belongs to one command target. A target that moves by more than
            // 0.1 (squared distance above 0.01) clears it. Moving from (3, 2) to (3, 2.05) gives
            // 0.0025 and keeps the latch; moving to (3.2, 2) gives 0.04 and clears it.
            if ((fallWalkOffCommandTarget - command.Target).sqrMagnitude > 0.01f)
            {
                fallWalkOffLatchedDirection = 0;
                fallWalkOffCommandTarget = command.Target;
            }

            frame = PlayerAutoPilotPlatformNavigation.ApplySolidGroundFallWalkOff(
                frame,
                command,
                playerPosition,
                collisionSenses != null && collisionSenses.Ground,
                collisionSenses != null && collisionSenses.GroundOneWay,
                2f,
                ref fallWalkOffLatchedDirection);
            // Once a fall has left the ground, horizontal input is forced: a gap of at least 2
            // gives a full unit toward the target, and anything less gives 0, keeping Move.y. With
            // target x 10, a player at 7.5 gets Move.x 1, while a player at 8.5 gets 0.
            if (command.CommandType == PlayerAutoPilotPlatformCommandType.Fall && frame.HasMove &&
                collisionSenses != null && !collisionSenses.Ground)
            {
                // 已经跨出平台后加速器不应该再用“找可走表面”的目标继续横移，
                // 否则靠近目标平台边缘时会停在那里反复抖动跳跃。
                float airborneDeltaX = command.Target.x - playerPosition.x;
                if (Mathf.Abs(airborneDeltaX) >= 2f)
                {
                    frame.Move = new Vector2(airborneDeltaX > 0f ? 1f : -1f, frame.Move.y);
                }
                else
                {
                    frame.Move = new Vector2(0f, frame.Move.y);
                }
            }

            // While a takeoff preparation is active, the blocked-walk jump logic is skipped and
            // its state is reset, so no hold counter carries into the preparation.
            if (walkJumpPreparationActive)
            {
                ResetBlockedWalkJumpState();
            }
            else
            {
                // Stall tracking is updated from the player's x every frame before deciding
                // whether to trigger a blocked walk jump.
                UpdateBlockedWalkJumpStall(command.CommandType, context.PlayerPosition.x);

                // A detected blocked elevated walk moves toward walkJumpDirection with an upward
                // component of 1, presses and holds jump, and loads the hold counter. On later
                // frames JumpHold continues while ShouldContinueBlockedWalkJumpHold allows it,
                // decrementing once per frame; otherwise the counter is zeroed.
                if (TryResolveBlockedElevatedWalkJump(context, command, platformPathfinder, collisionSenses, out int walkJumpDirection))
                {
                    frame.HasMove = true;
                    frame.Move = new Vector2(walkJumpDirection, 1f);
                    frame.Jump = true;
                    frame.JumpHold = true;
                    blockedWalkJumpHoldFrames = BlockedWalkJumpHoldDuration;
                }
                else if (PlayerAutoPilotPlatformNavigation.ShouldContinueBlockedWalkJumpHold(
                             command.CommandType,
                             blockedWalkJumpHoldFrames))
                {
                    frame.JumpHold = true;
                    blockedWalkJumpHoldFrames--;
                }
                else
                {
                    blockedWalkJumpHoldFrames = 0;
                }
            }

            // Runs the per-frame jumpWall* state machine. A command that differs from the stored
            // recovery command is new and clears the ascent, boost and wall-jump flags. Ground
            // contact clears the same flags except ascent, which is set only while airborne and
            // rising.
            if (command.CommandType == PlayerAutoPilotPlatformCommandType.Jump)
            {
                bool isNewJumpCommand = !hasJumpWallRecoveryCommand ||
                                        !PlayerAutoPilotPlatformNavigation.IsSameJumpTraversalCommand(
                                            jumpWallRecoveryCommand,
                                            command);
                // isNewJumpCommand is computed before this call, so it reflects
                // jumpWallRecoveryCommand as it stood before this frame's command was passed in.
                EnsureJumpWallRecoveryCommand(command);
                RaycastHit2D commandGroundHit = collisionSenses != null ? collisionSenses.Ground : default;
                bool hasCommandGroundContact = commandGroundHit;
                bool hasCommandCeilingContact = collisionSenses != null && collisionSenses.Ceiling;
                float airborneApexVelocityY = player.Core.GetCoreComponent<Movement>()?.CurrentVelocity.y ?? 0f;
                if (isNewJumpCommand)
                {
                    jumpCommandObservedAscent = false;
                    jumpWallContactBoostPending = false;
                    jumpWallContactBoostDeliveryStarted = false;
                    jumpWallContactBoostApexWaitStarted = false;
                    jumpWallContactBoostPendingFrames = 0;
                    jumpWallContactBoostIssued = false;
                    jumpWallContactBoostClosed = false;
                    jumpWallTraversalWallJumpIssued = false;
                }

                if (hasCommandGroundContact)
                {
                    jumpWallContactBoostPending = false;
                    jumpWallContactBoostDeliveryStarted = false;
                    jumpWallContactBoostApexWaitStarted = false;
                    jumpWallContactBoostPendingFrames = 0;
                    jumpWallContactBoostIssued = false;
                    jumpWallContactBoostClosed = false;
                    jumpWallTraversalWallJumpIssued = false;
                }

                if (!hasCommandGroundContact && airborneApexVelocityY > 0f)
                {
                    jumpCommandObservedAscent = true;
                }

                // Ceiling retreat ends in one of two ways. Landing clears it along with the climb
                // flag, blocked frames and traversal progress. The release check clears it but
                // leaves the climb flag alone. Otherwise its frame counter grows by one each
                // frame.
                if (jumpWallCeilingRetreatActive && hasCommandGroundContact)
                {
                    jumpWallCeilingRetreatActive = false;
                    jumpWallCeilingRetreatFrames = 0;
                    jumpWallClimbActive = false;
                    jumpWallBlockedFrames = 0;
                    ResetJumpTraversalProgress();
                }
                else if (PlayerAutoPilotPlatformNavigation.ShouldReleaseElevatedWallCeilingRetreat(
                             jumpWallCeilingRetreatActive,
                             hasCommandGroundContact,
                             hasCommandCeilingContact))
                {
                    jumpWallCeilingRetreatActive = false;
                    jumpWallCeilingRetreatFrames = 0;
                    jumpWallBlockedFrames = 0;
                }
                else if (jumpWallCeilingRetreatActive)
                {
                    jumpWallCeilingRetreatFrames++;
                }

                // Applied before the takeoff and climb logic below, which may overwrite the frame
                // afterward.
                frame = PlayerAutoPilotPlatformNavigation.ApplyGroundedSameSurfaceJumpApproach(
                    frame,
                    command,
                    playerPosition,
                    IsOnOrApproachingJumpTargetSurface(platformPathfinder, playerPosition, command.Target, commandGroundHit));
                // Reduced to a sign: any positive facing gives 1, any negative gives -1, and zero
                // gives 0. A zero direction leaves the forward probes below as default hits.
                int wallTakeoffDirection = command.FacingDirection > 0 ? 1 : command.FacingDirection < 0 ? -1 : 0;
                // The takeoff anchor is tried only on the first frame of a new jump command. After
                // that, ShouldPreserveElevatedWallClimbTakeoffAnchor decides whether it still
                // applies to this command.
                if (isNewJumpCommand)
                {
                    TryBeginElevatedWallClimbTakeoffAnchor(
                        platformPathfinder,
                        command,
                        wallTakeoffDirection,
                        playerPosition,
                        collisionSenses != null ? collisionSenses.CollSize.x * 0.5f : 0f,
                        hasCommandGroundContact);
                }

                bool elevatedWallTakeoffAnchorActive = PlayerAutoPilotPlatformNavigation.ShouldPreserveElevatedWallClimbTakeoffAnchor(
                    jumpWallTakeoffAnchorActive,
                    jumpWallTakeoffCommand,
                    command);
                // A grounded retry that is settling or has already taken off is reset as soon as
                // the anchor no longer applies.
                if (jumpWallGroundedRetrySettleActive ||
                    jumpWallGroundedRetryTakeoffIssued)
                {
                    if (!elevatedWallTakeoffAnchorActive)
                    {
                        ResetGroundedExplicitWallTraversalRetrySettle();
                    }
                }

                bool playerInJumpState = player.StateMachine?.CurrentState == player.JumpState;
                // When the clear check passes: if airborne, the whole retry settle is reset; if
                // grounded, only the issued flag and the stored previous x are cleared, and the
                // settle flag stays set.
                if (PlayerAutoPilotPlatformNavigation.ShouldClearGroundedExplicitWallTraversalRetryTakeoffIssued(
                        jumpWallGroundedRetryTakeoffIssued,
                        hasCommandGroundContact,
                        playerInJumpState))
                {
                    if (!hasCommandGroundContact)
                    {
                        ResetGroundedExplicitWallTraversalRetrySettle();
                    }
                    else
                    {
                        jumpWallGroundedRetryTakeoffIssued = false;
                        jumpWallGroundedRetryHasPreviousX = false;
                        jumpWallGroundedRetryPreviousX = float.NaN;
                    }
                }

                bool elevatedWallTakeoffPreparationActive = false;
                // Shared by the alignment and settle-start tests, the alignment x, the release
                // test and the boost-range test. Half of it, 0.2, is the alignment tolerance.
                const float groundedWallRetryRadius = 0.4f;
                // The settle starts only when both checks pass. The stored previous x is cleared,
                // with NaN marking the slot empty alongside its bool, so the release test begins
                // without an earlier sample.
                if (PlayerAutoPilotPlatformNavigation.ShouldAlignGroundedExplicitWallTraversalRetry(
                        command,
                        jumpWallContactTraversalActive,
                        elevatedWallTakeoffAnchorActive,
                        hasCommandGroundContact,
                        playerPosition.x,
                        jumpWallTakeoffSafeX,
                        groundedWallRetryRadius) &&
                    PlayerAutoPilotPlatformNavigation.ShouldStartGroundedExplicitWallTraversalRetrySettle(
                        command,
                        jumpWallContactTraversalActive,
                        elevatedWallTakeoffAnchorActive,
                        hasCommandGroundContact,
                        jumpWallGroundedRetryTakeoffIssued,
                        playerPosition.x,
                        jumpWallTakeoffSafeX,
                        groundedWallRetryRadius))
                {
                    jumpWallGroundedRetrySettleActive = true;
                    jumpWallGroundedRetryHasPreviousX = false;
                    jumpWallGroundedRetryPreviousX = float.NaN;
                }

                float groundedWallRetryAlignmentX = PlayerAutoPilotPlatformNavigation.ResolveGroundedExplicitWallTraversalRetryAlignmentX(
                    jumpWallTakeoffSafeX,
                    wallTakeoffDirection,
                    groundedWallRetryRadius);

                // While blocking holds there are three outcomes. The release test fires the retry
                // takeoff and clears the pending elevated takeoff. An already issued takeoff only
                // gates the frame. Otherwise the player is steered to the alignment x with
                // tolerance 0.2, and this frame's x is stored for the next release test. The last
                // two set elevatedWallTakeoffPreparationActive, which suppresses most logic below.
                if (PlayerAutoPilotPlatformNavigation.ShouldBlockGroundedExplicitWallTraversalRetryTakeoff(
                        jumpWallGroundedRetrySettleActive,
                        jumpWallGroundedRetryTakeoffIssued,
                        hasCommandGroundContact))
                {
                    if (PlayerAutoPilotPlatformNavigation.ShouldReleaseGroundedExplicitWallTraversalRetryTakeoff(
                            jumpWallGroundedRetrySettleActive,
                            jumpWallGroundedRetryTakeoffIssued,
                            hasCommandGroundContact,
                            wallTakeoffDirection,
                            playerPosition.x,
                            jumpWallGroundedRetryPreviousX,
                            jumpWallGroundedRetryHasPreviousX,
                            jumpWallTakeoffSafeX,
                            groundedWallRetryRadius,
                            0.05f))
                    {
                        frame = PlayerAutoPilotPlatformNavigation.ApplyGroundedExplicitWallTraversalRetryTakeoff(
                            frame,
                            command);
                        jumpWallGroundedRetryTakeoffIssued = true;
                        jumpWallGroundedRetryHasPreviousX = false;
                        jumpWallGroundedRetryPreviousX = float.NaN;
                        jumpWallTakeoffPending = false;
                    }
                    else if (jumpWallGroundedRetryTakeoffIssued)
                    {
                        elevatedWallTakeoffPreparationActive = true;
                        jumpWallClimbActive = false;
                        frame = PlayerAutoPilotPlatformNavigation.ApplyGroundedExplicitWallTraversalRetryTakeoffIssuedGate(
                            frame);
                    }
                    else
                    {
                        elevatedWallTakeoffPreparationActive = true;
                        jumpWallClimbActive = false;
                        frame = PlayerAutoPilotPlatformNavigation.ApplyElevatedWallClimbTakeoffAlignment(
                            frame,
                            playerPosition,
                            groundedWallRetryAlignmentX,
                            groundedWallRetryRadius * 0.5f);
                        jumpWallGroundedRetryPreviousX = playerPosition.x;
                        jumpWallGroundedRetryHasPreviousX = true;
                    }
                }
                else
                {
                    // Runs only without a retry settle. When grounded at a position
                    // IsSafeElevatedWallClimbTakeoffPosition accepts with zero margin, the pending
                    // takeoff ends. Otherwise a pending takeoff frame is built and kept unless the
                    // airborne clear check releases it.
                    if (jumpWallTakeoffPending && !jumpWallGroundedRetrySettleActive)
                    {
                    if (hasCommandGroundContact &&
                        PlayerAutoPilotPlatformNavigation.IsSafeElevatedWallClimbTakeoffPosition(
                            playerPosition,
                            wallTakeoffDirection,
                            jumpWallTakeoffSafeX,
                            0f))
                    {
                        jumpWallTakeoffPending = false;
                        // Overwriting the stored x with the actual position makes later steering
                        // and range tests use where the player really stands.
                        jumpWallTakeoffSafeX = playerPosition.x;
                    }
                    else
                    {
                        PlayerAutoPilotInputFrame pendingTakeoffFrame =
                            PlayerAutoPilotPlatformNavigation.ApplyPendingElevatedWallClimbTakeoff(
                                frame,
                                command,
                                playerPosition,
                                jumpWallTakeoffSafeX);
                        if (PlayerAutoPilotPlatformNavigation.ShouldClearAirborneMatchingJumpWallTakeoffPending(
                                jumpWallTakeoffPending,
                                hasCommandGroundContact,
                                elevatedWallTakeoffAnchorActive,
                                pendingTakeoffFrame))
                        {
                            // 空中尖锐边缘跳的落点已经满足当前命令时，
                            // 旧地面相机只能作为起跳安全位置归档，不能继续抢控制权。
                            jumpWallTakeoffPending = false;
                        }
                        else
                        {
                            // Keeping the pending flag and marking preparation active skips the
                            // adjacent-surface, climb, retreat and boost sections below for this
                            // frame.
                            jumpWallTakeoffPending = true;
                            elevatedWallTakeoffPreparationActive = true;
                            jumpWallClimbActive = false;
                            frame = pendingTakeoffFrame;
                        }
                    }
                    }
                }

                // Two probes toward the facing side: a standard-distance probe used whenever a
                // direction exists, and one 0.4 longer used only during contact traversal. Without
                // a direction or senses, both stay default hits that read as no contact.
                RaycastHit2D forwardSurfaceHit = wallTakeoffDirection != 0 && collisionSenses != null
                    ? collisionSenses.HorizontalCheck(
                        wallTakeoffDirection,
                        collisionSenses.WallCheckDistance,
                        collisionSenses.WhatIsAllPlatform)
                    : default;
                bool forwardSurfaceTouching = forwardSurfaceHit;
                RaycastHit2D chainedSurfaceHit = default;
                if (jumpWallContactTraversalActive && wallTakeoffDirection != 0 && collisionSenses != null)
                {
                    chainedSurfaceHit = collisionSenses.HorizontalCheck(
                        wallTakeoffDirection,
                        collisionSenses.WallCheckDistance + 0.4f,
                        collisionSenses.WhatIsAllPlatform);
                }

                // The longer probe counts as contact only when ShouldMaintainElevatedWallContact
                // accepts its hit x against the takeoff source edge x, with 0.4 as the final
                // argument.
                bool chainedSurfaceTouching = PlayerAutoPilotPlatformNavigation.ShouldMaintainElevatedWallContact(
                    jumpWallContactTraversalActive,
                    chainedSurfaceHit,
                    elevatedWallTakeoffAnchorActive,
                    chainedSurfaceHit.point.x,
                    jumpWallTakeoffSourceEdgeX,
                    0.4f);

                float adjacentSurfaceSourceEdgeX = 0f;
                bool adjacentSurfaceAvailable = false;
                // A boost whose delivery started is settled once the state machine reaches the
                // jump state. Pending is cleared and issued is set, which the wall-contact wall
                // jump below requires.
                if (jumpWallContactBoostPending && jumpWallContactBoostDeliveryStarted && playerInJumpState)
                {
                    jumpWallContactBoostPending = false;
                    jumpWallContactBoostDeliveryStarted = false;
                    jumpWallContactBoostApexWaitStarted = false;
                    jumpWallContactBoostPendingFrames = 0;
                    jumpWallContactBoostIssued = true;
                }

                // True when chained contact holds or, before any boost is issued, when the player
                // is within the anchored boost range measured with the 0.4 retry radius.
                bool anchoredWallTraversalContactActive = chainedSurfaceTouching ||
                                       (!jumpWallContactBoostIssued &&
                                        PlayerAutoPilotPlatformNavigation.IsWithinAnchoredWallTraversalBoostRange(
                                            command,
                                            jumpWallContactTraversalActive,
                                            elevatedWallTakeoffAnchorActive,
                                            playerPosition,
                                            jumpWallTakeoffSafeX,
                                            hasCommandGroundContact,
                                            groundedWallRetryRadius));

                // When the anchor applies, the adjacent surface uses its source edge; otherwise it
                // is searched for. A found surface whose chain continues the path turns contact
                // traversal on, and this method itself never sets that flag back to false.
                if (!elevatedWallTakeoffPreparationActive)
                {
                    if (elevatedWallTakeoffAnchorActive)
                    {
                        adjacentSurfaceAvailable = true;
                        adjacentSurfaceSourceEdgeX = jumpWallTakeoffSourceEdgeX;
                    }
                    else
                    {
                        adjacentSurfaceAvailable = TryResolveAdjacentElevatedJumpSurface(
                            platformPathfinder,
                            playerPosition,
                            command,
                            commandGroundHit,
                            out adjacentSurfaceSourceEdgeX,
                            out bool resolvedChainContinuesAdjacentPath);
                        if (adjacentSurfaceAvailable && resolvedChainContinuesAdjacentPath)
                        {
                            jumpWallContactTraversalActive = true;
                        }
                    }
                }

                // At least 0.5. An arrive distance of 0.2 gives max(0.5, 0.4) = 0.5, while 0.4
                // gives 0.8.
                float wallTakeoffSafeReachDistance = Mathf.Max(0.5f, platformPathfinder.Config.ArriveDistance * 2f);
                // While airborne with the anchor applying, the climb is re-armed whenever the keep
                // check passes with its anchor argument fixed to true.
                if (!elevatedWallTakeoffPreparationActive &&
                    !hasCommandGroundContact &&
                    elevatedWallTakeoffAnchorActive &&
                    PlayerAutoPilotPlatformNavigation.ShouldKeepElevatedWallClimb(
                        command,
                        playerPosition,
                        jumpWallCeilingRetreatActive,
                        wallTakeoffSafeReachDistance,
                        true,
                        jumpWallTakeoffSourceEdgeX,
                        jumpWallTakeoffSafeX))
                {
                    jumpWallClimbActive = true;
                }

                // Preparing a takeoff takes priority over arming the climb: it drops the climb and
                // rewrites the frame. Arming is considered only when preparation is not needed,
                // the frame already requests a jump, and there is forward contact or an adjacent
                // surface.
                if (!elevatedWallTakeoffPreparationActive &&
                    PlayerAutoPilotPlatformNavigation.ShouldPrepareElevatedWallClimbTakeoff(
                        command,
                        playerPosition,
                        hasCommandGroundContact,
                        adjacentSurfaceAvailable,
                        adjacentSurfaceSourceEdgeX,
                        collisionSenses != null ? collisionSenses.CollSize.x * 0.5f : 0f))
                {
                    jumpWallClimbActive = false;
                    frame = PlayerAutoPilotPlatformNavigation.ApplyElevatedWallClimbTakeoffPreparation(
                        frame,
                        command);
                }
                else if (!elevatedWallTakeoffPreparationActive &&
                         frame.Jump &&
                         PlayerAutoPilotPlatformNavigation.ShouldArmElevatedWallClimb(
                             command,
                             playerPosition,
                             hasCommandGroundContact,
                             forwardSurfaceTouching || adjacentSurfaceAvailable))
                {
                    jumpWallClimbActive = true;
                }

                float groundReferenceY = collisionSenses != null ? collisionSenses.GroundMid.y : playerPosition.y;
                // An armed climb is dropped once the keep check fails. Here the anchor argument is
                // the raw jumpWallTakeoffAnchorActive field rather than the preserved value used
                // above.
                if (!elevatedWallTakeoffPreparationActive &&
                    jumpWallClimbActive &&
                    !PlayerAutoPilotPlatformNavigation.ShouldKeepElevatedWallClimb(
                        command,
                        playerPosition,
                        jumpWallCeilingRetreatActive,
                        wallTakeoffSafeReachDistance,
                        jumpWallTakeoffAnchorActive,
                        jumpWallTakeoffSourceEdgeX,
                        jumpWallTakeoffSafeX))
                {
                    jumpWallClimbActive = false;
                }

                // Recomputed on every jump frame from its previous value, the contact traversal
                // flag and the ground reference y.
                jumpWallLandingCommitActive = PlayerAutoPilotPlatformNavigation.ShouldLatchWallTraversalLandingCommit(
                    command,
                    jumpWallContactTraversalActive,
                    jumpWallLandingCommitActive,
                    groundReferenceY);
                // Requires an issued boost, active contact traversal, an applying anchor, no
                // ground and no landing commit. Once the wall-jump state is seen during it, the
                // issued flag stays latched until ground or a new command clears it.
                bool wallContactWallJumpActive = jumpWallContactBoostIssued &&
                                                 jumpWallContactTraversalActive &&
                                                 elevatedWallTakeoffAnchorActive &&
                                                 !hasCommandGroundContact &&
                                                 !jumpWallLandingCommitActive;
                bool playerInWallJumpState =
                    player.StateMachine?.CurrentState == player.WallJumpState;
                if (wallContactWallJumpActive && playerInWallJumpState)
                {
                    jumpWallTraversalWallJumpIssued = true;
                }

                bool wallContactStartActive = jumpWallClimbActive ||
                                              wallContactWallJumpActive;
                // Starts only when not preparing and not already retreating, and when the start
                // check accepts the climb or wall-jump contact along with ground, ceiling and
                // ground y. Starting resets the retreat counters and traversal progress.
                if (!elevatedWallTakeoffPreparationActive && !jumpWallCeilingRetreatActive &&
                    PlayerAutoPilotPlatformNavigation.ShouldStartElevatedWallCeilingRetreat(
                        command,
                        isExitObjective || context.HasTarget,
                        wallContactStartActive,
                        hasCommandGroundContact,
                        hasCommandCeilingContact,
                        groundReferenceY))
                {
                    jumpWallCeilingRetreatActive = true;
                    jumpWallCeilingRetreatFrames = 0;
                    jumpWallBlockedFrames = 0;
                    ResetJumpTraversalProgress();
                }

                // Skipped entirely while a takeoff preparation owns the frame, so preparation
                // frames keep their alignment input without apex gating, boost changes or
                // recovery.
                if (!elevatedWallTakeoffPreparationActive)
                {
                    frame = PlayerAutoPilotPlatformNavigation.ApplyElevatedWallClimbSteering(
                        frame,
                        command,
                        jumpWallClimbActive,
                        playerPosition,
                        groundReferenceY,
                        jumpWallTakeoffAnchorActive,
                        jumpWallTakeoffSafeX,
                        anchoredWallTraversalContactActive,
                        jumpWallLandingCommitActive,
                        true);

                    // Captured before the apex gate, so the early boost check sees the jump
                    // request as it was before gating.
                    bool airJumpRequestedBeforeSteering = frame.Jump;
                    frame = PlayerAutoPilotPlatformNavigation.ApplyAirJumpApexGate(
                        frame,
                        hasCommandGroundContact,
                        hasCommandCeilingContact,
                        airborneApexVelocityY,
                        2f,
                        jumpCommandObservedAscent);

                    bool playerInInAirState =
                        player.StateMachine?.CurrentState == player.InAirState;
                    bool chainedSurfaceContactActive =
                        PlayerAutoPilotPlatformNavigation.ShouldMaintainElevatedWallContact(
                            jumpWallContactTraversalActive,
                            forwardSurfaceHit,
                            elevatedWallTakeoffAnchorActive,
                            forwardSurfaceHit.point.x,
                            jumpWallTakeoffSourceEdgeX,
                            0.4f);
                    bool wallContactBoostTargetInRange =
                        chainedSurfaceContactActive ||
                        anchoredWallTraversalContactActive;
                    // Arms at most once per command, because pending, issued and closed each block
                    // it. Arming opens a 12-frame window with delivery and apex wait not yet
                    // started.
                    if (PlayerAutoPilotPlatformNavigation.ShouldArmEarlyWallTraversalAirJump(
                            airJumpRequestedBeforeSteering,
                            jumpWallContactTraversalActive,
                            jumpWallClimbActive,
                            wallContactBoostTargetInRange,
                            playerInJumpState || playerInInAirState,
                            hasCommandGroundContact,
                            hasCommandCeilingContact,
                            jumpWallContactBoostPending ||
                                jumpWallContactBoostIssued ||
                                jumpWallContactBoostClosed,
                            airborneApexVelocityY,
                            2f))
                    {
                        jumpWallContactBoostPending = true;
                        jumpWallContactBoostDeliveryStarted = false;
                        jumpWallContactBoostApexWaitStarted = false;
                        jumpWallContactBoostPendingFrames = 12;
                    }

                    // A pending boost closes on ground, on ceiling contact, or when its counter
                    // runs out; closing sets the closed flag, which blocks re-arming until ground
                    // or a new command. Delivery starting at 4 presses jump on the start frame and
                    // the next three, leaving 0. The frame after that closes the boost unless the
                    // jump state already turned it into issued.
                    if (jumpWallContactBoostPending)
                    {
                        if (hasCommandGroundContact ||
                            hasCommandCeilingContact ||
                            jumpWallContactBoostPendingFrames <= 0)
                        {
                            jumpWallContactBoostPending = false;
                            jumpWallContactBoostDeliveryStarted = false;
                            jumpWallContactBoostApexWaitStarted = false;
                            jumpWallContactBoostPendingFrames = 0;
                            jumpWallContactBoostClosed = true;
                        }
                        else
                        {
                            frame = PlayerAutoPilotPlatformNavigation.ApplyLatchedWallTraversalAirJumpAlignment(
                                frame,
                                playerPosition,
                                jumpWallTakeoffSafeX,
                                chainedSurfaceContactActive);
                            if (!jumpWallContactBoostDeliveryStarted)
                            {
                                // Jump stays suppressed while the boost waits, so the latched
                                // boost decides when the press happens.
                                frame.Jump = false;
                                if (PlayerAutoPilotPlatformNavigation.ShouldDeliverLatchedWallTraversalAirJump(
                                        playerInInAirState,
                                        hasCommandGroundContact,
                                        hasCommandCeilingContact,
                                        jumpCommandObservedAscent,
                                        airborneApexVelocityY,
                                        2f))
                                {
                                    jumpWallContactBoostDeliveryStarted = true;
                                    jumpWallContactBoostApexWaitStarted = false;
                                    jumpWallContactBoostPendingFrames = 4;
                                }
                                else
                                {
                                    // Computed from the old apex-wait flag, so the wait-frame
                                    // resolver sees the first in-air frame once before the flag is
                                    // set; 30 is passed as its final argument.
                                    bool wallTraversalApexDelayArmed =
                                        playerInInAirState &&
                                        !jumpWallContactBoostApexWaitStarted;
                                    jumpWallContactBoostPendingFrames =
                                        PlayerAutoPilotPlatformNavigation.ResolveLatchedWallTraversalAirJumpWaitFrames(
                                            playerInInAirState,
                                            jumpWallContactBoostApexWaitStarted,
                                            jumpWallContactBoostPendingFrames,
                                            30);
                                    if (wallTraversalApexDelayArmed)
                                    {
                                        jumpWallContactBoostApexWaitStarted = true;
                                    }
                                }
                            }

                            if (jumpWallContactBoostDeliveryStarted)
                            {
                                frame.Jump = true;
                                jumpWallContactBoostPendingFrames--;
                            }
                        }
                    }

                    // Runs only without ceiling contact or retreat. It re-steers the climb with
                    // the anchor treated as active, applies accepted air-jump steering, then
                    // presses and holds jump when the press check, given whether the player is
                    // wall sliding, allows it.
                    if (wallContactWallJumpActive &&
                        !hasCommandCeilingContact &&
                        !jumpWallCeilingRetreatActive)
                    {
                        bool continueSurfaceChase =
                            PlayerAutoPilotPlatformNavigation.ShouldChaseAcceptedWallTraversalContact(
                                wallContactWallJumpActive,
                                jumpWallTraversalWallJumpIssued,
                                chainedSurfaceTouching,
                                airborneApexVelocityY,
                                2f);
                        frame = PlayerAutoPilotPlatformNavigation.ApplyElevatedWallClimbSteering(
                            frame,
                            command,
                            true,
                            playerPosition,
                            groundReferenceY,
                            true,
                            jumpWallTakeoffSafeX,
                            continueSurfaceChase,
                            false,
                            false);
                        frame = PlayerAutoPilotPlatformNavigation.ApplyAcceptedWallTraversalAirJumpSteering(
                            frame,
                            command,
                            playerPosition,
                            groundReferenceY,
                            jumpWallTraversalWallJumpIssued);
                        if (PlayerAutoPilotPlatformNavigation.ShouldPressAcceptedWallTraversalWallJump(
                                wallContactWallJumpActive,
                                player.StateMachine?.CurrentState == player.WallSlideState,
                                jumpWallTraversalWallJumpIssued,
                                hasCommandCeilingContact))
                        {
                            frame.Jump = true;
                            frame.JumpHold = true;
                        }
                    }

                    // Retreat steering and jump wall recovery never both run in one frame.
                    // Recovery gets the same objective flag, exit or combat target, that the
                    // retreat start check received.
                    if (jumpWallCeilingRetreatActive)
                    {
                        frame = PlayerAutoPilotPlatformNavigation.ApplyElevatedWallCeilingRetreat(
                            frame,
                            command,
                            true,
                            hasCommandCeilingContact,
                            jumpWallTakeoffAnchorActive &&
                                elevatedWallTakeoffAnchorActive,
                            chainedSurfaceTouching);
                    }
                    else
                    {
                        frame = ApplyJumpWallRecoveryIfNeeded(
                            frame,
                            command,
                            isExitObjective || context.HasTarget,
                            collisionSenses,
                            airborneApexVelocityY);
                    }
                }

                // True when any wall traversal latch is set. It is passed to the ordinary edge
                // landing steering together with whether an edge landing target was found.
                bool walkJumpPreparationOwnsInput =
                    elevatedWallTakeoffPreparationActive ||
                    jumpWallTakeoffAnchorActive ||
                    jumpWallContactTraversalActive ||
                    jumpWallLandingCommitActive ||
                    jumpWallClimbActive ||
                    jumpWallCeilingRetreatActive ||
                    jumpWallRecoveryActive ||
                    jumpWallGroundedRetrySettleActive ||
                    jumpWallGroundedRetryTakeoffIssued;
                // The out x is passed alongside the bool that reports whether such a target was
                // found.
                bool hasForwardEdgeLandingTarget =
                    TryResolveBodyTightEdgeLandingSteeringTarget(
                        platformPathfinder,
                        command,
                        groundReferenceY,
                        collisionSenses != null
                            ? collisionSenses.CollSize.x * 0.5f
                            : 0f,
                        out float forwardEdgeLandingTargetX);
                frame = PlayerAutoPilotPlatformNavigation.ApplyOrdinaryAirborneEdgeLandingSteering(
                    frame,
                    command,
                    playerPosition,
                    hasCommandGroundContact,
                    walkJumpPreparationOwnsInput,
                    hasForwardEdgeLandingTarget,
                    forwardEdgeLandingTargetX);
            }
            else if (!walkJumpPreparationActive)
            {
                jumpCommandObservedAscent = false;
                ResetJumpWallRecoveryState(false);
            }

            // A frame with no move, jump, hold or forced drop is sent without a platform frame,
            // but HasPathCommand still marks that a path command exists.
            if (!frame.HasMove && !frame.Jump && !frame.JumpHold && !frame.ForceDropDown)
            {
                return ResolveAuthority(new PlayerAutoPilotAuthorityRequest
                {
                    Objective = CurrentObjective,
                    HasTarget = context.HasTarget,
                    HasNavigationTarget = context.HasNavigationTarget,
                    PlayerPosition = context.PlayerPosition,
                    TargetPosition = ResolvePathTargetPosition(context),
                    HasPathCommand = true,
                    HasPlatformFrame = false,
                    AttackDistance = context.AttackDistance,
                    AttackHeightTolerance = settings.AttackHeightTolerance
                });
            }

            // Only this final request carries the command type, the ranged walk attack distance
            // and the defensive spacing flag.
            return ResolveAuthority(new PlayerAutoPilotAuthorityRequest
            {
                Objective = CurrentObjective,
                HasTarget = context.HasTarget,
                HasNavigationTarget = context.HasNavigationTarget,
                PlayerPosition = context.PlayerPosition,
                TargetPosition = ResolvePathTargetPosition(context),
                HasPathCommand = true,
                PathCommandType = command.CommandType,
                HasPlatformFrame = true,
                PlatformFrame = frame,
                AttackDistance = context.AttackDistance,
                RangedWalkAttackDistance = ResolveRangedWalkAttackDistance(),
                AttackHeightTolerance = settings.AttackHeightTolerance,
                UseDefensiveCombatSpacing = context.UseDefensiveCombatSpacing
            });
        }
    }
}
