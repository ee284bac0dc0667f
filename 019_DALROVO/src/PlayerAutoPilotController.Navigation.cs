/*
 * Decides each frame how the autopilot's platform navigation should drive the player, and records
 * what it decided for diagnostics. ResolveAuthority passes grounding and watchdog state to the
 * authority resolver and keeps the combat-plane lock current. ShouldRequestPlatformPath asks for a
 * new path when the session cannot be reused. The reuse check then tests target identity, height
 * and displacement before the current command's own progress checks for walking, falling or
 * jumping. These checks keep per-command progress fields across frames, and each branch resets the
 * trackers of the other command kinds. GetDiagnosticSummary turns this shared state into one line
 * of key=value pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using DALROVO.CoreSystem;
using DALROVO.Debugging;
using DALROVO.PlatformNavigation;
using DALROVO.UI;
using TelnoLio.Pathfinding2D;

namespace DALROVO
{
    public partial class PlayerAutoPilotController : MonoBehaviour, IPlayerAutoPilotController, IPlayerAutoPilotInteractionController
    {
        /// <summary>
        /// The grounded and watchdog flags are written into the request before Resolve so the
        /// resolver sees the current frame. In ArrivedCombatPlane mode the lock is captured again
        /// only when none exists or the combat-plane target has moved more than 0.1 units (squared
        /// 0.01). For example, moving from (3,2) to (3.05,2) gives 0.0025 and keeps the old lock.
        /// </summary>
        private PlayerAutoPilotControlEvaluation ResolveAuthority(PlayerAutoPilotAuthorityRequest request)
        {
            CollisionSenses collisionSenses = player.Core.GetCoreComponent<CollisionSenses>();
            // Ground is a RaycastHit2D, so its implicit bool conversion means a collider was hit.
            request.IsGrounded = collisionSenses != null && collisionSenses.Ground;
            request.SuppressLocalAttackOverride = IsAttackWatchdogSuppressed(currentTarget);
            PlayerAutoPilotAuthorityResult authority = PlayerAutoPilotAuthorityResolver.Resolve(request);
            CaptureAuthorityDiagnostics(authority);
            if (authority.Decision.Mode == PlayerAutoPilotControlMode.ArrivedCombatPlane && authority.HasCombatPlaneTarget)
            {
                lastPathActive = false;
                lastArrivedCombatPlane = true;
                // The lock is never refreshed while the attack watchdog suppresses the current
                // target.
                if (!IsAttackWatchdogSuppressed(currentTarget) &&
                    (!hasArrivedCombatPlaneLock || (arrivedCombatPlaneResolvedTarget - authority.CombatPlaneTarget).sqrMagnitude > 0.01f))
                {
                    CaptureArrivedCombatPlaneLock(authority.CombatPlaneTarget);
                }
            }
            return PlayerAutoPilotControlEvaluation.FromAuthority(authority);
        }

        /// <summary>
        /// These copies are the source GetDiagnosticSummary reports for authority, offense and
        /// distance fields.
        /// </summary>
        private void CaptureAuthorityDiagnostics(PlayerAutoPilotAuthorityResult authority)
        {
            lastControlDecision = authority.Decision;
            lastFinalInputSource = authority.Decision.FinalInputSource;
            lastAuthorityReason = authority.AuthorityReason;
            lastCanLocalAttack = authority.CanLocalAttack;
            lastDistanceToTarget = authority.DistanceToTarget;
            lastHeightDeltaToTarget = authority.HeightDeltaToTarget;
        }

        /// <summary>
        /// Keeps the cached pathfinder only while it exists and uses player air-platform semantics.
        /// Otherwise it resolves a fresh one and caches it only if it qualifies, or null if it does
        /// not. The bool result reports whether a usable pathfinder is now cached.
        /// </summary>
        private bool TryResolvePlatformPathfinder(out Platform2DPathfinder pathfinder)
        {
            // The Unity object comparison makes a destroyed pathfinder count as missing, which
            // forces a new resolve.
            if (!(platformPathfinder != null) ||
                !PlatformNavigationResolver.UsesPlayerAirPlatformSemantics(platformPathfinder))
            {
                // The Try method's return value is ignored; whether the result qualifies is
                // decided by the semantics check on the next line.
                PlatformNavigationResolver.TryResolvePlayerPathfinder(out Platform2DPathfinder resolved);
                platformPathfinder = PlatformNavigationResolver.UsesPlayerAirPlatformSemantics(resolved) ? resolved : null;
            }

            pathfinder = platformPathfinder;
            return pathfinder != null;
        }

        /// <summary>
        /// Builds a single-line snapshot for logging. When a path is active or the combat plane has
        /// been reached, the command fields come from the last applied command rather than the live
        /// path, so the log matches what actually drove the player.
        /// </summary>
        public string GetDiagnosticSummary()
        {
            Vector2 playerPosition = player ? (Vector2)player.Core.Position : (Vector2)transform.position;
            string target = currentTarget
                ? $"{currentTarget.name}#{currentTarget.GetInstanceID()}@{currentTarget.Position:F2}"
                : "none";
            Platform2DPath pathDiagnostics = platformPathfinder ? platformPathfinder.CurrentPath : null;
            MoveCommand? command = pathDiagnostics?.GetCurrentCommand();
            string commandText = command.HasValue
                ? $"{command.Value.CommandType}@{command.Value.Target:F2}"
                : "none";
            // With no active path and no arrival, the live path command is shown, or "none" when
            // the path has no current command.
            string commandType = !lastPathActive && !lastArrivedCombatPlane
                ? command?.CommandType.ToString() ?? "none"
                : lastPathCommandType.ToString();
            // Without an active path and without a live command, the target reads as Vector2.zero
            // and the facing as 0.
            Vector2 commandTarget = lastPathActive || lastArrivedCombatPlane
                ? lastPathCommandTarget
                : command.HasValue ? (Vector2)command.Value.Target : Vector2.zero;
            int commandFacingDirection = lastPathActive || lastArrivedCombatPlane
                ? lastPathCommandFacingDirection
                : command?.FacingDirection ?? 0;
            string commandListText = FormatDiagnosticValue(platformPathfinder
                ? platformPathfinder.GetSnapshot().CommandDebug
                : lastPathCommandList, DiagnosticLongValueMaxLength);
            string surfaceSegmentText = FormatDiagnosticValue(platformPathfinder
                    ? platformPathfinder.GetSnapshot().SurfaceSegmentDebug
                    : "none", DiagnosticLongValueMaxLength);
            StringBuilder diagnostics = new StringBuilder();
            diagnostics.Append("[AutoPilot] ");
            diagnostics.Append($"Enabled={IsEnabled}, GameState={GameManager.CurrentGameState}, Phase={lastPhase}, Objective={CurrentObjective}, ");
            diagnostics.Append($"SessionPhase={platformNavigationSession.Phase}, PathKind={platformNavigationSession.PathKind}, ");
            diagnostics.Append("RequestReason=" + lastPathRequestReason + ", RefreshReason=" + lastPathRefreshReason + ", ");
            diagnostics.Append("Player=" + playerPosition.ToString("F2") + ", Target=" + target + ", ");
            diagnostics.Append($"PathSuccess={lastPlatformPathResult.Success}, ");
            diagnostics.Append($"LastFailure={lastPlatformPathResult.FailureReason}, ");
            diagnostics.Append("OriginalTarget=" + lastPlatformPathResult.OriginalTarget.ToString("F2") + ", ");
            diagnostics.Append("ResolvedTarget=" + lastPlatformPathResult.ResolvedTarget.ToString("F2") + ", ");
            // Commands is 0 and Index is -1 when no path exists.
            diagnostics.Append("Commands=" + (pathDiagnostics?.Commands?.Count).GetValueOrDefault() + ", Index=" + (pathDiagnostics != null ? pathDiagnostics.CurrentIndex : -1) + ", ");
            diagnostics.Append("CommandList=" + commandListText + ", ");
            diagnostics.Append("SurfaceSegments=" + surfaceSegmentText + ", ");
            diagnostics.Append("Command=" + commandText + ", CommandType=" + commandType + ", ");
            diagnostics.Append($"CommandTarget={commandTarget.ToString("F2")}, FacingDirection={commandFacingDirection}, ");
            diagnostics.Append("NavigationTarget=" + lastNavigationTarget.ToString("F2") + ", ExitDoorTarget=" + lastExitDoorTarget + ", ");
            diagnostics.Append($"RoomObjective={lastRoomObjectiveType}, ");
            diagnostics.Append($"RoomObjectiveTargetId={lastRoomObjectiveTargetId}, ");
            diagnostics.Append($"RoomObjectiveRouteCost={lastRoomObjectiveRouteCost:F2}, ");
            diagnostics.Append("RoomObjectiveReason=" + lastRoomObjectiveReason + ", ");
            diagnostics.Append($"ReachableTargetCount={lastReachableTargetCount}, ");
            diagnostics.Append($"UnreachableTargetCount={lastUnreachableTargetCount}, ");
            diagnostics.Append($"PathDeviation={lastPathDeviation:F2}, ");
            diagnostics.Append($"AuthorityReason={lastAuthorityReason}, CanLocalAttack={lastCanLocalAttack}, ");
            diagnostics.Append($"DistanceToTarget={lastDistanceToTarget:F2}, HeightDeltaToTarget={lastHeightDeltaToTarget:F2}, ");
            diagnostics.Append($"HasMove={lastAppliedFrame.HasMove}, Move={lastAppliedFrame.Move.ToString("F2")}, ");
            diagnostics.Append($"Dash={lastAppliedFrame.Dash}, Jump={lastAppliedFrame.Jump}, JumpHold={lastAppliedFrame.JumpHold}, AttackFacingOverride={lastAppliedFrame.HasAttackFacingOverride}, ");
            // Vy falls back to 0 when there is no player or no Movement component.
            float playerVerticalVelocity = player
                ? player.Core.GetCoreComponent<Movement>()?.CurrentVelocity.y ?? 0f
                : 0f;
            diagnostics.Append($"Interact={lastAppliedFrame.Interact}, LastInteractAge={(playerNow - lastInteractTime):F2}, Vy={playerVerticalVelocity:F2}, ");
            CollisionSenses diagnosticSenses = player ? player.Core.GetCoreComponent<CollisionSenses>() : null;
            int diagnosticFacingDirection = player ? player.Core.GetCoreComponent<Movement>()?.FacingDirection ?? 0 : 0;
            // WallAhead probes horizontally in the facing direction over the wall-check distance
            // against all platforms. It is false when facing is 0 or there are no collision
            // senses.
            bool wallAhead = diagnosticSenses != null && diagnosticFacingDirection != 0 &&
                             diagnosticSenses.HorizontalCheck(diagnosticFacingDirection, diagnosticSenses.WallCheckDistance, diagnosticSenses.WhatIsAllPlatform);
            diagnostics.Append(diagnosticSenses != null
                ? $"Ground={(bool)diagnosticSenses.Ground}, Ceiling={(bool)diagnosticSenses.Ceiling}, GroundOneWay={diagnosticSenses.GroundOneWay}, WallAhead={wallAhead}, Facing={diagnosticFacingDirection}, "
                : "Collision=none, ");
            diagnostics.Append($"AttackFacingDirection={lastAppliedFrame.AttackFacingDirection}, ");
            diagnostics.Append($"ControlMode={lastControlDecision.Mode}, AllowOffense={lastControlDecision.AllowOffense}, ");
            diagnostics.Append($"AllowAttackFacing={lastControlDecision.AllowAttackFacing}, ");
            diagnostics.Append($"PrimaryAttack={lastAppliedFrame.PrimaryAttack}, SecondaryAttack={lastAppliedFrame.SecondaryAttack}, ");
            diagnostics.Append($"Skill={lastAppliedFrame.Skill}, Ultimate={lastAppliedFrame.Ultimate}, ");
            diagnostics.Append($"PathActive={lastPathActive}, ArrivedCombatPlane={lastArrivedCombatPlane}, ");
            diagnostics.Append("ArrivedLockReason=" + lastArrivedLockReason + ", FinalInputSource=" + lastFinalInputSource + ", ");
            diagnostics.Append($"AttackFacingSuppressed={lastAttackFacingSuppressed}, OffenseSuppressed={lastOffenseSuppressed}, ");
            diagnostics.Append($"TargetLocked={lastTargetLocked}, PathFailed={lastPathFailed}");
            diagnostics.Append($", UnreachableStalemateFrames={unreachableStalemateFrames}");
            // The watchdog counts as suppressing only while a target id is set and the current
            // frame has not passed SuppressUntilFrame.
            diagnostics.Append($", WatchdogSuppressed={(attackWatchdog.SuppressedTargetId != 0 && Time.frameCount <= attackWatchdog.SuppressUntilFrame)}");
            diagnostics.Append($", OffGraphConsecutiveStartNodeFailures={offGraphConsecutiveStartNodeFailures}");
            diagnostics.Append($", JumpWallClimbActive={jumpWallClimbActive}, JumpWallCeilingRetreatActive={jumpWallCeilingRetreatActive}");
            diagnostics.Append($", JumpWallContactBoostPending={jumpWallContactBoostPending}, JumpWallContactBoostDeliveryStarted={jumpWallContactBoostDeliveryStarted}, JumpWallContactBoostPendingFrames={jumpWallContactBoostPendingFrames}, JumpWallContactBoostIssued={jumpWallContactBoostIssued}, JumpWallContactBoostClosed={jumpWallContactBoostClosed}, JumpWallTraversalWallJumpIssued={jumpWallTraversalWallJumpIssued}");
            diagnostics.Append($", JumpWallTakeoffPending={jumpWallTakeoffPending}, JumpWallTakeoffAnchorActive={jumpWallTakeoffAnchorActive}, JumpWallContactTraversalActive={jumpWallContactTraversalActive}, JumpWallLandingCommitActive={jumpWallLandingCommitActive}, JumpWallTakeoffCommandTarget={jumpWallTakeoffCommand.Target.ToString("F2")}, JumpWallTakeoffSourceEdgeX={jumpWallTakeoffSourceEdgeX:F2}, JumpWallTakeoffSafeX={jumpWallTakeoffSafeX:F2}");
            // The ten most recent recorded frames are appended after the fixed fields.
            AppendRecentDiagnosticFrames(diagnostics, 10);
            return diagnostics.ToString();
        }

        /// <summary>
        /// Priority order: the combat target first, then an explicit navigation move target, then
        /// the general navigation target.
        /// </summary>
        private Vector2 ResolvePathTargetPosition(PlayerAutoPilotContext context)
        {
            return context.HasTarget
                ? context.TargetPosition
                : context.HasNavigationMoveTarget
                    ? context.NavigationMoveTargetPosition
                    : context.NavigationTargetPosition;
        }

        /// <summary>
        /// Exit navigation reuses the combat frame builder unchanged.
        /// </summary>
        private static PlayerAutoPilotInputFrame BuildExitNavigationFrame(PlayerAutoPilotContext context)
        {
            return PlayerAutoPilotBrain.BuildCombatFrame(context);
        }

        /// <summary>
        /// Without CollisionSenses a default hit with no collider is passed, and its point is
        /// Vector2.zero.
        /// </summary>
        private Vector2 ResolveCurrentPathPosition(Vector2 actorPosition)
        {
            CollisionSenses collisionSenses = player.Core.GetCoreComponent<CollisionSenses>();
            RaycastHit2D groundHit = collisionSenses != null ? collisionSenses.Ground : default;
            return PlayerAutoPilotPlatformNavigation.ResolveGroundedPathPosition(actorPosition, groundHit, groundHit.point);
        }

        /// <summary>
        /// Finds the surface group under the player and the group of the segment at the command
        /// target; either stays -1 when the graph, the ground hit or the segment is missing. If the
        /// helper judges the grounded walk surface wrong, the path, session and all traversal
        /// trackers are dropped and a frame is built that walks straight toward the target. For
        /// example, target x 4 and player x 3.2 give an error of 0.8 and Move (1,0). Errors under
        /// 0.05 leave no move.
        /// </summary>
        private bool TryBuildGroundedWalkSurfaceRecovery(
            Platform2DPathfinder pathfinder,
            PlayerAutoPilotPlatformCommand command,
            PlayerAutoPilotContext context,
            RaycastHit2D groundHit,
            CollisionSenses collisionSenses,
            out PlayerAutoPilotControlEvaluation evaluation)
        {
            evaluation = default;
            PlatformGraphGenerator graph = pathfinder ? pathfinder.GraphGenerator : null;
            int actorSurfaceGroupId = -1;
            int commandSurfaceGroupId = -1;
            if (graph != null && groundHit)
            {
                // The tolerance never drops below 0.05 even if the config value is smaller.
                float tolerance = Mathf.Max(0.05f, pathfinder.Config.WalkCommandVerticalTolerance);
                actorSurfaceGroupId = graph.FindSurfaceGroupAt(groundHit.point, groundHit.collider, tolerance);
                if (graph.TryFindSurfaceSegmentAt(command.Target, tolerance, out PlatformSurfaceSegment target))
                {
                    commandSurfaceGroupId = target.GroupId;
                }
            }

            if (!PlayerAutoPilotPlatformNavigation.ShouldRecoverGroundedWalkSurface(
                    command.CommandType,
                    groundHit,
                    actorSurfaceGroupId,
                    commandSurfaceGroupId))
            {
                return false;
            }

            pathfinder.ClearPath();
            platformNavigationSession = PlatformNavigationSession.Empty;
            ResetBlockedWalkJumpState();
            ResetWalkCommandProgress();
            ResetJumpTraversalProgress();
            ResetJumpWallRecoveryState(false);
            float horizontalError = ResolvePathTargetPosition(context).x - player.Core.Position.x;
            PlayerAutoPilotInputFrame frame = PlayerAutoPilotInputFrame.Empty;
            if (Mathf.Abs(horizontalError) >= 0.05f)
            {
                frame.HasMove = true;
                frame.Move = new Vector2(horizontalError > 0f ? 1f : -1f, 0f);
            }
            // Grounded is passed as true here, so the off-graph recovery treats the player as
            // standing; the one-way flag decides its drop-through behaviour.
            frame = PlayerAutoPilotPlatformNavigation.ApplyOffGraphRecovery(frame, true, collisionSenses != null && collisionSenses.GroundOneWay, ref offGraphRecoveryLatchedDirection);

            // These fields mark the frame as a failed path for the diagnostics and the rest of the
            // controller.
            lastPathFailed = true;
            lastPathRequestReason = "GroundedWalkSurfaceMismatch";
            lastPathRefreshReason = "GroundedWalkSurfaceRecovery";
            lastFinalInputSource = "GroundedWalkSurfaceRecovery";
            evaluation = PlayerAutoPilotControlEvaluation.PlatformNavigate(frame, "GroundedWalkSurfaceRecovery");
            return true;
        }

        /// <summary>
        /// Off-graph recovery runs only after the start node was not found on the latest transient
        /// failure and at least five such failures came in a row; otherwise the frame passes
        /// through unchanged.
        /// </summary>
        private PlayerAutoPilotInputFrame ApplyOffGraphRecoveryIfEligible(PlayerAutoPilotInputFrame frame)
        {
            if (!lastTransientFailureWasStartNodeNotFound ||
                offGraphConsecutiveStartNodeFailures < 5)
            {
                return frame;
            }

            CollisionSenses senses = player.Core.GetCoreComponent<CollisionSenses>();
            return PlayerAutoPilotPlatformNavigation.ApplyOffGraphRecovery(frame,
                                                                            senses != null && senses.Ground,
                                                                            senses != null && senses.GroundOneWay,
                                                                            ref offGraphRecoveryLatchedDirection);
        }

        /// <summary>
        /// Records the combat target's instance id, position and expiry frame. Nothing is recorded
        /// when there is no combat target, so pure navigation failures never start a cooldown.
        /// </summary>
        private void RegisterNavigationFailureCooldown(PlayerAutoPilotContext context)
        {
            if (!context.HasTarget || currentTarget == null)
            {
                return;
            }

            navigationFailureCooldownTargetId = currentTarget.GetInstanceID();
            navigationFailureCooldownTargetPosition = currentTarget.Position;
            navigationFailureCooldownUntilFrame = Time.frameCount + NavigationFailureCooldownFrames;
        }

        /// <summary>
        /// The cooldown applies only to the same instance, up to and including the expiry frame,
        /// and while the target stays within 1.5 units of where the failure happened. For example,
        /// recorded (10,0) and current (11,1) are 1.41 apart, so the cooldown still holds; once the
        /// target moves further it is treated as worth retrying.
        /// </summary>
        private bool IsCombatTargetOnNavigationFailureCooldown(Core target)
        {
            return target != null &&
                   navigationFailureCooldownTargetId != 0 &&
                   Time.frameCount <= navigationFailureCooldownUntilFrame &&
                   target.GetInstanceID() == navigationFailureCooldownTargetId &&
                   Vector2.Distance(target.Position, navigationFailureCooldownTargetPosition) <= 1.5f;
        }

        /// <summary>
        /// An id of 0 is the "no cooldown" marker that IsCombatTargetOnNavigationFailureCooldown
        /// checks first.
        /// </summary>
        private void ClearNavigationFailureCooldown()
        {
            navigationFailureCooldownTargetId = 0;
            navigationFailureCooldownTargetPosition = Vector2.zero;
            navigationFailureCooldownUntilFrame = -1;
        }

        /// <summary>
        /// The fallback frame is produced only for elevated targets; otherwise frame stays Empty
        /// and false is returned.
        /// </summary>
        private bool TryBuildElevatedTargetFallbackFrame(PlayerAutoPilotContext context, out PlayerAutoPilotInputFrame frame)
        {
            frame = PlayerAutoPilotInputFrame.Empty;
            if (!RequiresElevatedTargetTraversal(context))
            {
                return false;
            }

            frame = BuildElevatedTargetFallbackFrame(context);
            return true;
        }

        private PlayerAutoPilotInputFrame BuildElevatedTargetFallbackFrame(PlayerAutoPilotContext context)
        {
            // Facing defaults to 1, to the right, when there is no Movement component.
            int facing = player.Core.GetCoreComponent<Movement>()?.FacingDirection ?? 1;
            return PlayerAutoPilotPlatformNavigation.BuildElevatedTargetFallbackFrame(
                context.PlayerPosition,
                context.TargetPosition,
                facing);
        }

        private bool RequiresElevatedTargetTraversal(PlayerAutoPilotContext context)
        {
            return IsElevatedTarget(context);
        }

        /// <summary>
        /// A target counts as elevated when its y minus the player's y is at least
        /// ElevatedTargetMinHeight. Horizontal distance is ignored, and it is false when there is
        /// no combat target.
        /// </summary>
        private bool IsElevatedTarget(PlayerAutoPilotContext context)
        {
            if (!context.HasTarget)
            {
                return false;
            }

            Vector2 targetOffset = context.TargetPosition - context.PlayerPosition;
            return targetOffset.y >= settings.ElevatedTargetMinHeight;
        }
        /// <summary>
        /// forceRequest always equals the return value. requestReason is "NoNavigablePath", the
        /// refresh reason from the session check, or "ReuseSession" when no request is needed.
        /// </summary>
        private bool ShouldRequestPlatformPath(Platform2DPathfinder pathfinder, PlayerAutoPilotContext context, Vector2 pathPosition, Vector2 targetPosition, out bool forceRequest, out string requestReason)
        {
            forceRequest = false;
            if (!IsCurrentPathNavigable(pathfinder))
            {
                forceRequest = true;
                requestReason = "NoNavigablePath";
                return true;
            }

            if (!ShouldReusePlatformNavigationSession(pathfinder, context, pathPosition, targetPosition, out requestReason))
            {
                forceRequest = true;
                return true;
            }

            requestReason = "ReuseSession";
            return false;
        }

        /// <summary>
        /// Runs the checks in order and returns false with the first failing reason.
        /// Airborne-sensitive commands can defer the target-change, height and displacement checks,
        /// but the command progress checks still run because they track stalls across frames.
        /// </summary>
        private bool ShouldReusePlatformNavigationSession(Platform2DPathfinder pathfinder, PlayerAutoPilotContext context, Vector2 pathPosition, Vector2 targetPosition, out string refreshReason)
        {
            if (!platformNavigationSession.Active)
            {
                refreshReason = "NoSession";
                return false;
            }

            if (!PlayerAutoPilotPlatformNavigation.IsNavigablePathKind(platformNavigationSession.PathKind))
            {
                refreshReason = "PathKind=" + platformNavigationSession.PathKind;
                return false;
            }

            MoveCommand? currentCommand = pathfinder.GetCurrentCommand();
            // A missing CollisionSenses counts as grounded when deciding whether to defer.
            bool deferTargetDisplacementRefresh = currentCommand.HasValue &&
                                                   PlayerAutoPilotPlatformNavigation.ShouldDeferTargetDisplacementRefresh(
                                                       PlayerAutoPilotPlatformNavigation.ToPlatformCommandType(PlatformNavigationTypeMapper.FromMoveCommandType(currentCommand.Value.CommandType)),
                                                       player.Core.GetCoreComponent<CollisionSenses>()?.Ground ?? true);
            if (!deferTargetDisplacementRefresh && context.HasTarget && !platformNavigationSession.MatchesTarget(currentTarget))
            {
                refreshReason = "TargetChanged";
                return false;
            }

            // Only vertical change against AttackHeightTolerance is tested here. For example, with
            // a tolerance of 1, a target that was requested at y 2 and is now at y 3.4 forces a
            // refresh.
            if (!deferTargetDisplacementRefresh && context.HasTarget &&
                Mathf.Abs(targetPosition.y - platformNavigationSession.RequestedTarget.y) > settings.AttackHeightTolerance)
            {
                refreshReason = "TargetHeightChanged";
                return false;
            }

            // This runs before the TargetMoved test and updates the stall trackers as a side
            // effect, so it executes on every reuse check that gets this far.
            if (TryResolvePathCommandRefreshReason(pathfinder, pathPosition, out refreshReason))
            {
                return false;
            }

            float targetDelta = Vector2.Distance(platformNavigationSession.RequestedTarget, targetPosition);
            // The distance threshold is at least 2 units. A setting of 1.5 becomes 2, so a target
            // that moved 2.3 units triggers "TargetMoved".
            if (!deferTargetDisplacementRefresh && targetDelta >= Mathf.Max(settings.PlatformPathTargetRefreshDistance, 2f))
            {
                refreshReason = "TargetMoved";
                return false;
            }

            refreshReason = "ReuseSession";
            return true;
        }

        /// <summary>
        /// Records the distance to the current command target as lastPathDeviation, then dispatches
        /// by command type. Fall and DropDown go to downward tracking. Jump goes through the wall
        /// and landing suppression checks before jump tracking. All other types use walk stall
        /// tracking and then the deviation test. Each branch resets the trackers belonging to the
        /// other types.
        /// </summary>
        private bool TryResolvePathCommandRefreshReason(Platform2DPathfinder pathfinder, Vector2 playerPosition, out string refreshReason)
        {
            refreshReason = "ReuseSession";
            lastPathDeviation = 0f;
            MoveCommand? currentCommand = pathfinder.GetCurrentCommand();
            // With no current command, every progress tracker and the jump-wall recovery state are
            // cleared and no refresh is reported.
            if (!currentCommand.HasValue)
            {
                ResetBlockedWalkJumpState();
                ResetWalkCommandProgress();
                ResetDownwardTraversalProgress();
                ResetJumpTraversalProgress();
                ResetJumpWallRecoveryState(false);
                return false;
            }

            lastPathDeviation = Vector2.Distance(playerPosition, currentCommand.Value.Target);
            float threshold = ResolvePathDeviationThreshold(pathfinder);
            PlayerAutoPilotPlatformCommandType commandType = PlayerAutoPilotPlatformNavigation.ToPlatformCommandType(PlatformNavigationTypeMapper.FromMoveCommandType(currentCommand.Value.CommandType));
            if (commandType == PlayerAutoPilotPlatformCommandType.Fall ||
                commandType == PlayerAutoPilotPlatformCommandType.DropDown)
            {
                ResetWalkCommandProgress();
                ResetJumpTraversalProgress();
                return TryResolveDownwardTraversalRefreshReason(playerPosition, currentCommand.Value.Target, commandType, threshold, out refreshReason);
            }

            if (commandType == PlayerAutoPilotPlatformCommandType.Jump)
            {
                ResetWalkCommandProgress();
                ResetDownwardTraversalProgress();
                CollisionSenses collisionSenses = player.Core.GetCoreComponent<CollisionSenses>();
                // Without CollisionSenses the player counts as grounded and the surface height
                // falls back to the player's own y.
                bool grounded = collisionSenses?.Ground ?? true;
                float verticalVelocity = player.Core.GetCoreComponent<Movement>()?.CurrentVelocity.y ?? 0f;
                float playerSurfaceY = collisionSenses != null ? collisionSenses.GroundMid.y : playerPosition.y;
                PlayerAutoPilotPlatformCommand diagnosticJumpCommand = new PlayerAutoPilotPlatformCommand(
                    commandType,
                    currentCommand.Value.Target,
                    currentCommand.Value.FacingDirection,
                    currentCommand.Value.HasWallContactAnchor,
                    currentCommand.Value.WallContactX);
                // Half the collider width is passed as the body half-width when checking for a
                // one-way jump target that fits tightly around the body.
                bool bodyTightTarget = TryResolveBodyTightOneWayJumpTarget(pathfinder, diagnosticJumpCommand, playerSurfaceY, collisionSenses != null ? collisionSenses.CollSize.x * 0.5f : 0f, out float expectedTargetY);
                // The transition holds only while airborne and once the player's surface is within
                // the walk tolerance (at least 0.05) of the expected target height.
                bool elevatedWallCeilingTransition = bodyTightTarget && !grounded &&
                                                     playerSurfaceY >= expectedTargetY - Mathf.Max(0.05f, pathfinder.Config.WalkCommandVerticalTolerance);
                bool elevatedWallCeilingRetreat = PlayerAutoPilotPlatformNavigation.ShouldSuppressElevatedWallCeilingRetreatRefresh(jumpWallCeilingRetreatActive, jumpWallCeilingRetreatFrames, 10);
                // During a wall climb the wall-exit refresh is held back, unless a ceiling retreat
                // is active and the retreat helper, given its frame count and the limit of 10,
                // does not ask to keep holding it.
                bool suppressWallExitRefresh = jumpWallClimbActive && (!jumpWallCeilingRetreatActive || elevatedWallCeilingRetreat);
                // Once both the traversal wall jump and the contact boost have been issued and the
                // player is airborne and no longer rising, the hold is lifted so a failed climb
                // can trigger a refresh.
                if (jumpWallTraversalWallJumpIssued && jumpWallContactBoostIssued && !grounded && verticalVelocity <= 0f)
                {
                    suppressWallExitRefresh = false;
                }
                if (PlayerAutoPilotPlatformNavigation.ShouldSuppressJumpTraversalRefresh(
                        suppressWallExitRefresh,
                        grounded,
                        elevatedWallCeilingRetreat,
                        jumpWallRecoveryActive,
                        jumpWallTakeoffPending,
                        jumpWallGroundedRetrySettleActive || jumpWallGroundedRetryTakeoffIssued,
                        jumpWallLandingCommitActive,
                        verticalVelocity,
                        elevatedWallCeilingTransition))
                {
                    // When suppressed, the session is kept and refreshReason stays "ReuseSession".
                    return false;
                }
                return TryResolveJumpTraversalRefreshReason(playerPosition, currentCommand.Value, threshold, out refreshReason);
            }

            ResetDownwardTraversalProgress();
            ResetJumpTraversalProgress();
            // The stall check comes first; the deviation test runs only when no stall was
            // reported. This path covers every command type other than jump and downward ones, not
            // just Walk.
            if (TryResolveWalkCommandRefreshReason(playerPosition, currentCommand.Value.Target, threshold, out refreshReason))
            {
                return true;
            }

            if (PlayerAutoPilotPlatformNavigation.IsPathCommandDeviated(playerPosition, currentCommand.Value.Target, threshold, commandType))
            {
                ResetJumpTraversalProgress();
                // Walk progress is reset on deviation only for Walk commands.
                if (commandType == PlayerAutoPilotPlatformCommandType.Walk)
                {
                    ResetWalkCommandProgress();
                }
                refreshReason = "PlayerDeviated";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reports a stall when the distance to the same command target fails to shrink by 0.05 for
        /// 30 calls in a row. Arrival tolerance is max(0.25, threshold × 0.25): a threshold of 2
        /// gives 0.5, and within it tracking resets without a refresh.
        /// </summary>
        private bool TryResolveWalkCommandRefreshReason(
            Vector2 playerPosition,
            Vector2 commandTarget,
            float threshold,
            out string refreshReason)
        {
            refreshReason = "ReuseSession";
            float currentDistance = Vector2.Distance(playerPosition, commandTarget);
            float arrivalTolerance = Mathf.Max(0.25f, threshold * 0.25f);
            if (currentDistance <= arrivalTolerance)
            {
                ResetWalkCommandProgress();
                return false;
            }

            // A new target, one more than 0.1 units from the tracked one, restarts tracking from
            // the current distance.
            if (!hasWalkCommandProgress || (walkCommandTarget - commandTarget).sqrMagnitude > 0.01f)
            {
                hasWalkCommandProgress = true;
                walkCommandTarget = commandTarget;
                walkCommandLastDistance = currentDistance;
                walkCommandStallFrames = 0;
                return false;
            }

            // Progress of 0.05 or more moves the baseline and clears the stall count. Smaller
            // gains accumulate stall frames, so creeping forward at 0.01 per call still stalls
            // after 30 calls.
            if (walkCommandLastDistance - currentDistance >= 0.05f)
            {
                walkCommandLastDistance = currentDistance;
                walkCommandStallFrames = 0;
                return false;
            }

            walkCommandStallFrames++;
            if (walkCommandStallFrames < 30)
            {
                return false;
            }

            ResetWalkCommandProgress();
            refreshReason = "WalkCommandStalled";
            return true;
        }

        /// <summary>
        /// Checks, in order, for a landing on the wrong surface, horizontal drift and having
        /// reached the target height, and then tracks vertical progress. The stall limit is 10
        /// calls, shorter than walking's 30. For example, with target y 0, a threshold of 1 and the
        /// player stuck at y 3, the tenth call without downward progress reports
        /// "TraversalStalled".
        /// </summary>
        private bool TryResolveDownwardTraversalRefreshReason(
            Vector2 playerPosition,
            Vector2 commandTarget,
            PlayerAutoPilotPlatformCommandType commandType,
            float threshold,
            out string refreshReason)
        {
            refreshReason = "ReuseSession";
            CollisionSenses collisionSenses = player.Core.GetCoreComponent<CollisionSenses>();
            RaycastHit2D groundHit = collisionSenses != null ? collisionSenses.Ground : default;
            // Without CollisionSenses the player is treated as grounded, and the wrong-surface
            // check is skipped entirely.
            bool grounded = collisionSenses == null || groundHit;
            if (collisionSenses != null &&
                PlayerAutoPilotPlatformNavigation.ShouldRefreshGroundedFallAfterUnexpectedLanding(commandType, grounded, collisionSenses.GroundOneWay, groundHit.point.y, commandTarget.y, threshold))
            {
                ResetDownwardTraversalProgress();
                refreshReason = "FallLandedOnWrongSurface";
                return true;
            }

            if (PlayerAutoPilotPlatformNavigation.ShouldRefreshDownwardTraversalForHorizontalDeviation(playerPosition.x, commandTarget.x, threshold, grounded))
            {
                ResetDownwardTraversalProgress();
                refreshReason = "PlayerDeviated";
                return true;
            }

            // Being at most threshold above the target, or anywhere below it, counts as having
            // descended enough.
            if (playerPosition.y - commandTarget.y <= threshold)
            {
                ResetDownwardTraversalProgress();
                return false;
            }

            // A different command type, or a target more than 0.1 units away from the tracked one,
            // starts fresh tracking from the current y.
            if (!IsSameDownwardTraversalCommand(commandType, commandTarget))
            {
                hasDownwardTraversalProgress = true;
                downwardTraversalCommandType = commandType;
                downwardTraversalTarget = commandTarget;
                downwardTraversalLastY = playerPosition.y;
                downwardTraversalStallFrames = 0;
                return false;
            }

            if (downwardTraversalLastY - playerPosition.y >= 0.05f)
            {
                downwardTraversalLastY = playerPosition.y;
                downwardTraversalStallFrames = 0;
                return false;
            }

            // Rising by 0.05 or more, for example during a bounce, neither counts as a stall nor
            // moves the baseline, so later progress is still measured from the lower point.
            if (playerPosition.y - downwardTraversalLastY >= 0.05f)
            {
                return false;
            }

            downwardTraversalStallFrames++;
            if (downwardTraversalStallFrames < 10)
            {
                return false;
            }

            ResetDownwardTraversalProgress();
            refreshReason = "TraversalStalled";
            return true;
        }

        /// <summary>
        /// Matches only while tracking is active, with the same command type and a target within
        /// 0.1 units (squared 0.01).
        /// </summary>
        private bool IsSameDownwardTraversalCommand(PlayerAutoPilotPlatformCommandType commandType, Vector2 commandTarget)
        {
            return hasDownwardTraversalProgress &&
                   downwardTraversalCommandType == commandType &&
                   (downwardTraversalTarget - commandTarget).sqrMagnitude <= 0.01f;
        }
    }
}
