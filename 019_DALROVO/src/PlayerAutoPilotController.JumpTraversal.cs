/*
 * Tracks whether the autopilot is making progress on jump commands, detects stalls, and manages
 * the per-command jump-wall recovery and elevated wall-climb takeoff state. Surface geometry comes
 * from the pathfinder's graph generator: the ground hit or a path command target is matched to
 * surface segments, and pairs of segments are classed as adjacent or wall-aligned transitions.
 * Stall detection and wall recovery are counter-driven: 30 stalled jump frames force a refresh,
 * and 10 consecutive blocked frames start a wall recovery that can fire once per command. The
 * reset helpers are layered: ResetJumpWallRecoveryState calls ResetJumpWallTakeoffPending unless
 * the takeoff anchor is preserved, and both call ResetGroundedExplicitWallTraversalRetrySettle.
 * The remaining helpers build path diagnostics, navigation session records and platform commands
 * from path move commands.
 */
using System.Text;
using DALROVO.CoreSystem;
using DALROVO.PlatformNavigation;
using UnityEngine;
using TelnoLio.Pathfinding2D;

namespace DALROVO
{
    public partial class PlayerAutoPilotController : MonoBehaviour, IPlayerAutoPilotController, IPlayerAutoPilotInteractionController
    {
        /// <summary>
        /// Puts downward traversal tracking back to neutral values (Walk type, zero target, zero
        /// counters), so the next downward traversal starts without stall history.
        /// </summary>
        void ResetDownwardTraversalProgress()
        {
            hasDownwardTraversalProgress = false;
            downwardTraversalCommandType = PlayerAutoPilotPlatformCommandType.Walk;
            downwardTraversalTarget = Vector2.zero;
            downwardTraversalLastY = 0f;
            downwardTraversalStallFrames = 0;
        }

        /// <summary>
        /// Returns true only when the same jump command has stalled, and then sets refreshReason to
        /// "JumpStalled". Otherwise it returns false and leaves "ReuseSession". A new or changed
        /// command restarts tracking, and any frame whose distance to the target shrinks by at
        /// least JumpTraversalProgressEpsilon clears the stall count. After 29 stalled calls it
        /// still returns false; the 30th returns true.
        /// </summary>
        bool TryResolveJumpTraversalRefreshReason(
            Vector2 playerPosition,
            MoveCommand command,
            float threshold,
            out string refreshReason)
        {
            // Default reason, kept on every path that returns false.
            refreshReason = "ReuseSession";

            Vector2 commandTarget = command.Target;
            // The command is always wrapped as a Jump, whatever the move command's own type, so it
            // can be compared with the stored jump traversal command.
            PlayerAutoPilotPlatformCommand platformCommand = new PlayerAutoPilotPlatformCommand(
                PlayerAutoPilotPlatformCommandType.Jump,
                commandTarget,
                command.FacingDirection,
                command.HasWallContactAnchor,
                command.WallContactX);
            float targetDistance = Vector2.Distance(playerPosition, commandTarget);

            // The first sighting of a command only records a baseline distance and never counts as
            // a stall.
            if (!hasJumpTraversalProgress ||
                !PlayerAutoPilotPlatformNavigation.IsSameJumpTraversalCommand(jumpTraversalCommand, platformCommand))
            {
                hasJumpTraversalProgress = true;
                jumpTraversalCommand = platformCommand;
                jumpTraversalLastDistance = targetDistance;
                jumpTraversalStallFrames = 0;
                return false;
            }

            // Progress means the straight-line distance to the target fell by at least the epsilon
            // since the last recorded distance. Holding still or moving away gives a zero or
            // negative difference, so that frame counts as a stall.
            if (jumpTraversalLastDistance - targetDistance >= JumpTraversalProgressEpsilon)
            {
                jumpTraversalLastDistance = targetDistance;
                jumpTraversalStallFrames = 0;
                return false;
            }

            // The counter is cleared only by progress or by a new command, so the 30 stalled
            // frames must come without any progress frame between them.
            jumpTraversalStallFrames++;
            if (jumpTraversalStallFrames < 30)
            {
                return false;
            }

            // Clearing progress makes the next call treat this command as fresh. The wall recovery
            // reset keeps the takeoff anchor only when the navigation helper decides it should
            // survive a stall on this command.
            ResetJumpTraversalProgress();
            ResetJumpWallRecoveryState(
                PlayerAutoPilotPlatformNavigation.ShouldPreserveElevatedWallClimbTakeoffAnchorAfterJumpStall(
                    jumpWallTakeoffAnchorActive,
                    jumpWallTakeoffCommand,
                    platformCommand,
                    jumpWallLandingCommitActive));
            refreshReason = "JumpStalled";
            return true;
        }

        /// <summary>
        /// Returns either the incoming frame unchanged or the frame rewritten by
        /// ApplyJumpWallRecovery. Recovery starts after 10 consecutive frames that the start check
        /// accepts. It then rewrites every frame until the actor is grounded, and it can start only
        /// once per jump command because jumpWallRecoveryUsed stays set until the command changes.
        /// </summary>
        PlayerAutoPilotInputFrame ApplyJumpWallRecoveryIfNeeded(
            PlayerAutoPilotInputFrame frame,
            PlayerAutoPilotPlatformCommand command,
            bool allowTraversalRecovery,
            CollisionSenses collisionSenses,
            float verticalVelocity)
        {
            // Must run first: when the command differs from the stored one, this resets the
            // recovery flags, so each new command gets its own one-time recovery.
            EnsureJumpWallRecoveryCommand(command);

            // A missing CollisionSenses is treated as airborne.
            bool isGrounded = collisionSenses != null && collisionSenses.Ground;
            if (jumpWallRecoveryActive)
            {
                // Landing ends the recovery and returns this frame untouched. jumpWallRecoveryUsed
                // stays true, so recovery cannot start again for the same command.
                if (isGrounded)
                {
                    jumpWallRecoveryActive = false;
                    jumpWallBlockedFrames = 0;
                    return frame;
                }

                return PlayerAutoPilotPlatformNavigation.ApplyJumpWallRecovery(frame);
            }

            // Recovery has already run for this command.
            if (jumpWallRecoveryUsed)
            {
                return frame;
            }

            // Takes the sign of the horizontal input with a 0.01 dead zone. For example, Move.x of
            // -0.3 gives -1, while 0.005 or no move gives 0, and with 0 the wall probe below is
            // skipped.
            int moveDirection = frame.HasMove && Mathf.Abs(frame.Move.x) > 0.01f
                ? frame.Move.x > 0f ? 1 : -1
                : 0;
            // Probes for a wall in the direction of travel, using the collision senses' own wall
            // check distance and all-platform layer mask.
            bool isHorizontalBlocked = moveDirection != 0
                && collisionSenses != null
                && collisionSenses.HorizontalCheck(
                    moveDirection,
                    collisionSenses.WallCheckDistance,
                    collisionSenses.WhatIsAllPlatform);

            // When the helper declines, the blocked counter goes back to zero, so only consecutive
            // qualifying frames count toward the 10-frame threshold.
            if (!PlayerAutoPilotPlatformNavigation.ShouldStartJumpWallRecovery(
                    command,
                    player.Core.Position,
                    allowTraversalRecovery,
                    isGrounded,
                    collisionSenses != null && collisionSenses.Ceiling,
                    isHorizontalBlocked,
                    verticalVelocity))
            {
                jumpWallBlockedFrames = 0;
                return frame;
            }

            // The 10th consecutive qualifying call falls through and starts recovery on that same
            // frame.
            jumpWallBlockedFrames++;
            if (jumpWallBlockedFrames < 10)
            {
                return frame;
            }

            // Active drives the following frames; Used blocks a second recovery for this command.
            jumpWallRecoveryActive = true;
            jumpWallRecoveryUsed = true;
            return PlayerAutoPilotPlatformNavigation.ApplyJumpWallRecovery(frame);
        }

        /// <summary>
        /// True when the ground segment under the player and the segment at the jump target share a
        /// GroupId. When that lookup fails, for example with no ground hit, it falls back to an
        /// airborne check. The helper is first called with sharesTargetSurface set to true as a
        /// gate, then again with the result of a segment lookup made at the player's x and the
        /// target's y.
        /// </summary>
        static bool IsOnOrApproachingJumpTargetSurface(
            Platform2DPathfinder pathfinder,
            Vector2 playerPosition,
            Vector2 commandTarget,
            RaycastHit2D groundHit)
        {
            if (TryResolveJumpSurfaceSegments(
                    pathfinder,
                    playerPosition,
                    commandTarget,
                    groundHit,
                    out PlatformSurfaceSegment groundSegment,
                    out PlatformSurfaceSegment targetSegment) &&
                groundSegment.GroupId == targetSegment.GroupId)
            {
                return true;
            }

            // The Unity object bool test is false for a null or destroyed pathfinder, and that
            // leaves no graph generator.
            PlatformGraphGenerator graphGenerator = pathfinder ? pathfinder.GraphGenerator : null;
            if (graphGenerator == null ||
                !PlayerAutoPilotPlatformNavigation.IsLowAirborneSameSurfaceJumpCandidate(
                    playerPosition,
                    commandTarget,
                    sharesTargetSurface: true))
            {
                return false;
            }

            // Tolerance has a floor of 0.05. For example, a configured 0.02 becomes 0.05, and 0.2
            // stays 0.2.
            float verticalTolerance = Mathf.Max(0.05f, pathfinder.Config.WalkCommandVerticalTolerance);
            // Projects the player horizontally onto the target's height, asking whether the
            // surface level with the target at the player's x belongs to the same group.
            Vector3 playerTriangulationPosition = new Vector3(
                playerPosition.x,
                commandTarget.y,
                0f);
            bool sameSurfaceFromTriangulation =
                graphGenerator.TryFindSurfaceSegmentAt(playerTriangulationPosition, verticalTolerance, out groundSegment)
                && graphGenerator.TryFindSurfaceSegmentAt(commandTarget, verticalTolerance, out targetSegment)
                && groundSegment.GroupId == targetSegment.GroupId;
            return PlayerAutoPilotPlatformNavigation.IsLowAirborneSameSurfaceJumpCandidate(
                playerPosition,
                commandTarget,
                sameSurfaceFromTriangulation);
        }

        /// <summary>
        /// Stricter form of IsOnOrApproachingJumpTargetSurface: a shared GroupId alone is not
        /// enough. The two segments must also be at nearly the same height with overlapping x
        /// ranges, as judged by AreEquivalentJumpSurfaceSegments. It uses the same airborne
        /// fallback through a projected lookup.
        /// </summary>
        static bool IsOnOrApproachingSameJumpTargetSegment(
            Platform2DPathfinder pathfinder,
            Vector2 playerPosition,
            Vector2 commandTarget,
            RaycastHit2D groundHit)
        {
            if (TryResolveJumpSurfaceSegments(
                    pathfinder,
                    playerPosition,
                    commandTarget,
                    groundHit,
                    out PlatformSurfaceSegment groundSegment,
                    out PlatformSurfaceSegment targetSegment))
            {
                float surfaceTolerance = Mathf.Max(0.05f, pathfinder.Config.WalkCommandVerticalTolerance);
                return AreEquivalentJumpSurfaceSegments(
                    groundSegment,
                    targetSegment,
                    surfaceTolerance);
            }

            PlatformGraphGenerator graphGenerator = pathfinder ? pathfinder.GraphGenerator : null;
            if (graphGenerator == null ||
                !PlayerAutoPilotPlatformNavigation.IsLowAirborneSameSurfaceJumpCandidate(
                    playerPosition,
                    commandTarget,
                    sharesTargetSurface: true))
            {
                return false;
            }

            float verticalTolerance = Mathf.Max(0.05f, pathfinder.Config.WalkCommandVerticalTolerance);
            Vector3 playerTriangulationPosition = new Vector3(
                playerPosition.x,
                commandTarget.y,
                0f);
            // Fallback uses the same equivalence test, but on segments found at the player's x
            // projected to the target's y.
            return graphGenerator.TryFindSurfaceSegmentAt(playerTriangulationPosition, verticalTolerance, out groundSegment)
                && graphGenerator.TryFindSurfaceSegmentAt(commandTarget, verticalTolerance, out targetSegment)
                && AreEquivalentJumpSurfaceSegments(groundSegment, targetSegment, verticalTolerance);
        }

        /// <summary>
        /// Same reference, including both null, counts as equivalent; one null or different groups
        /// does not. Otherwise the heights must differ by at most the tolerance, and the x ranges
        /// must overlap or leave a gap no wider than the tolerance. For example, with [0,4] at Y=2
        /// and [4.03,8] at Y=2.02 and tolerance 0.05: 4.03 &lt;= 4 + 0.05, and 0.02 &lt;= 0.05, so
        /// they are equivalent.
        /// </summary>
        static bool AreEquivalentJumpSurfaceSegments(
            PlatformSurfaceSegment first,
            PlatformSurfaceSegment second,
            float verticalTolerance)
        {
            if (ReferenceEquals(first, second))
            {
                return true;
            }

            if (first == null || second == null || first.GroupId != second.GroupId)
            {
                return false;
            }

            return Mathf.Abs(first.Y - second.Y) <= verticalTolerance
                && Mathf.Max(first.MinX, second.MinX) <= Mathf.Min(first.MaxX, second.MaxX) + verticalTolerance;
        }

        /// <summary>
        /// Finds the x of the source edge the jump leaves from and whether wall contact is needed.
        /// It returns true only when the player is horizontally within max(tolerance,
        /// ArriveDistance) of that edge. Both ground and target segments must resolve first, even
        /// when the command carries an explicit wall contact anchor.
        /// </summary>
        static bool TryResolveAdjacentElevatedJumpSurface(
            Platform2DPathfinder pathfinder,
            Vector2 playerPosition,
            PlayerAutoPilotPlatformCommand command,
            RaycastHit2D groundHit,
            out float sourceFacingEdgeX,
            out bool requiresWallContact)
        {
            int facingDirection = command.FacingDirection;
            // Outputs start at 0 and false so that every failed return leaves them at those
            // values.
            sourceFacingEdgeX = 0f;
            requiresWallContact = false;

            if (!TryResolveJumpSurfaceSegments(
                    pathfinder,
                    playerPosition,
                    command.Target,
                    groundHit,
                    out PlatformSurfaceSegment sourceSegment,
                    out PlatformSurfaceSegment targetSegment))
            {
                return false;
            }

            float verticalTolerance = Mathf.Max(0.05f, pathfinder.Config.WalkCommandVerticalTolerance);
            // An explicit wall contact anchor on the command overrides the edge derived from
            // segment geometry and always requires wall contact.
            if (PlayerAutoPilotPlatformNavigation.TryResolveExplicitWallContactAnchor(command, out sourceFacingEdgeX))
            {
                requiresWallContact = true;
            }
            else
            {
                bool isSameLevelTransition =
                    PlayerAutoPilotPlatformNavigation.IsAdjacentElevatedSurfaceTransition(
                        sourceSegment,
                        targetSegment,
                        facingDirection,
                        verticalTolerance,
                        verticalTolerance);
                bool isWallAlignedTransition =
                    PlayerAutoPilotPlatformNavigation.IsWallAlignedElevatedSurfaceTransition(
                        sourceSegment,
                        targetSegment,
                        facingDirection,
                        verticalTolerance,
                        verticalTolerance);

                if (!isSameLevelTransition && !isWallAlignedTransition)
                {
                    return false;
                }

                // Facing right leaves from the segment's MaxX; facing left leaves from its MinX.
                sourceFacingEdgeX = facingDirection > 0 ? sourceSegment.MaxX : sourceSegment.MinX;
                // Wall contact is needed only for a wall-aligned transition that is not also a
                // same-level one; when both hold it is treated as a same-level hop.
                requiresWallContact = isWallAlignedTransition && !isSameLevelTransition;
            }

            // For example, with the edge at 10, the player at 9.7, tolerance 0.05 and
            // ArriveDistance 0.4: |9.7 - 10| = 0.3 <= 0.4, so it returns true.
            return Mathf.Abs(playerPosition.x - sourceFacingEdgeX)
                <= Mathf.Max(verticalTolerance, pathfinder.Config.ArriveDistance);
        }

        /// <summary>
        /// Arms the takeoff anchor for the current jump command when none is active, storing the
        /// source edge, the safe takeoff x and whether the actor must still move there. It refuses
        /// when an anchor is already active, the command is not a Jump, or the facing is 0. The
        /// edge comes from an explicit anchor or, failing that, from the path's previous walk
        /// command.
        /// </summary>
        bool TryBeginElevatedWallClimbTakeoffAnchor(
            Platform2DPathfinder pathfinder,
            PlayerAutoPilotPlatformCommand command,
            int facingDirection,
            Vector2 currentPosition,
            float actorHalfWidth,
            bool isGrounded)
        {
            if (jumpWallTakeoffAnchorActive ||
                command.CommandType != PlayerAutoPilotPlatformCommandType.Jump ||
                facingDirection == 0)
            {
                return false;
            }

            float sourceFacingEdgeX;
            bool requiresWallContact;
            if (PlayerAutoPilotPlatformNavigation.TryResolveExplicitWallContactAnchor(command, out sourceFacingEdgeX))
            {
                requiresWallContact = true;
            }
            else if (!TryResolvePreviousJumpSourceEdge(
                         pathfinder,
                         command,
                         facingDirection,
                         out sourceFacingEdgeX,
                         out requiresWallContact))
            {
                return false;
            }

            // Clears the grounded retry settle flags before arming, so they do not carry over from
            // an earlier anchor into this one.
            ResetGroundedExplicitWallTraversalRetrySettle();
            jumpWallTakeoffAnchorActive = true;
            jumpWallContactTraversalActive = requiresWallContact;
            // A newly armed anchor never starts with a landing commit.
            jumpWallLandingCommitActive = false;
            jumpWallTakeoffCommand = command;
            jumpWallTakeoffSourceEdgeX = sourceFacingEdgeX;
            jumpWallTakeoffSafeX =
                PlayerAutoPilotPlatformNavigation.ResolveElevatedWallClimbSafeTakeoffX(
                    sourceFacingEdgeX,
                    facingDirection,
                    actorHalfWidth);
            // Pending records whether the actor still has to reach the safe x before taking off,
            // as judged by the helper from position, facing and grounding.
            jumpWallTakeoffPending =
                PlayerAutoPilotPlatformNavigation.ShouldWaitForElevatedWallClimbTakeoff(
                    currentPosition,
                    facingDirection,
                    jumpWallTakeoffSafeX,
                    isGrounded);
            return true;
        }

        /// <summary>
        /// Looks ahead from the current Walk command for a Jump within the next two commands,
        /// skipping Walks and stopping at any other type. When that jump has a nonzero facing and
        /// either an explicit wall anchor or an adjacent or wall-aligned source-to-target
        /// transition, and the grounded player stands on the source segment, it arms or keeps the
        /// takeoff anchor. Off the safe x it sets shouldAlign; on it, the path is advanced to the
        /// jump.
        /// </summary>
        bool TryPrepareUpcomingElevatedWallClimbTakeoff(
            Platform2DPathfinder pathfinder,
            Vector2 currentPosition,
            RaycastHit2D groundHit,
            float actorHalfWidth,
            out PlayerAutoPilotPlatformCommand upcomingJumpCommand,
            out bool shouldAlign)
        {
            upcomingJumpCommand = default;
            shouldAlign = false;

            Platform2DPath navigablePath = pathfinder?.CurrentPath;
            // Guards against a missing path or an index outside the command list before any
            // command is read.
            if (navigablePath?.Commands == null ||
                navigablePath.CurrentIndex < 0 ||
                navigablePath.CurrentIndex >= navigablePath.Commands.Count)
            {
                return false;
            }

            // Preparation happens only while the current command is a Walk.
            if (PlayerAutoPilotPlatformNavigation.ToPlatformCommandType(
                    PlatformNavigationTypeMapper.FromMoveCommandType(navigablePath.Commands[navigablePath.CurrentIndex].CommandType)) !=
                PlayerAutoPilotPlatformCommandType.Walk)
            {
                return false;
            }

            int jumpCommandIndex = -1;
            // For example, CurrentIndex 3 with 5 commands checks only index 4, while with 10
            // commands it checks 4 and 5.
            int lastLookaheadIndex = Mathf.Min(
                navigablePath.Commands.Count - 1,
                navigablePath.CurrentIndex + 2);
            for (int commandIndex = navigablePath.CurrentIndex + 1;
                 commandIndex <= lastLookaheadIndex;
                 commandIndex++)
            {
                PlayerAutoPilotPlatformCommandType commandType =
                    PlayerAutoPilotPlatformNavigation.ToPlatformCommandType(
                        PlatformNavigationTypeMapper.FromMoveCommandType(
                            navigablePath.Commands[commandIndex].CommandType));
                if (commandType == PlayerAutoPilotPlatformCommandType.Walk)
                {
                    continue;
                }

                // Any type other than Walk or Jump, for example a drop, ends the scan with no
                // upcoming takeoff.
                if (commandType != PlayerAutoPilotPlatformCommandType.Jump)
                {
                    break;
                }

                jumpCommandIndex = commandIndex;
                break;
            }

            if (jumpCommandIndex < 0)
            {
                return false;
            }

            MoveCommand jumpCommand = navigablePath.Commands[jumpCommandIndex];
            // Reduces the jump's facing to its sign: 1, -1 or 0.
            int facingDirection = jumpCommand.FacingDirection > 0
                ? 1
                : jumpCommand.FacingDirection < 0 ? -1 : 0;
            if (facingDirection == 0)
            {
                return false;
            }

            upcomingJumpCommand = new PlayerAutoPilotPlatformCommand(
                PlayerAutoPilotPlatformCommandType.Jump,
                jumpCommand.Target,
                facingDirection,
                jumpCommand.HasWallContactAnchor,
                jumpCommand.WallContactX);
            bool hasExplicitWallContactAnchor =
                PlayerAutoPilotPlatformNavigation.TryResolveExplicitWallContactAnchor(
                    upcomingJumpCommand,
                    out float explicitSourceFacingEdgeX);

            // The pathfinder is known to be non-null here, because a null pathfinder gives a null
            // path and returns above.
            PlatformGraphGenerator graphGenerator = pathfinder.GraphGenerator;
            if (graphGenerator == null)
            {
                return false;
            }

            float verticalTolerance = Mathf.Max(0.05f, pathfinder.Config.WalkCommandVerticalTolerance);
            // jumpCommandIndex is at least CurrentIndex + 1, so the index before it is valid. The
            // jump starts from that command's target, which may be the current walk itself.
            MoveCommand sourceCommand = navigablePath.Commands[jumpCommandIndex - 1];
            if (!graphGenerator.TryFindSurfaceSegmentAt(
                    sourceCommand.Target,
                    verticalTolerance,
                    out PlatformSurfaceSegment sourceSegment) ||
                !graphGenerator.TryFindSurfaceSegmentAt(
                    jumpCommand.Target,
                    verticalTolerance,
                    out PlatformSurfaceSegment targetSegment))
            {
                return false;
            }

            bool isWallAlignedTransition =
                PlayerAutoPilotPlatformNavigation.IsWallAlignedElevatedSurfaceTransition(
                    sourceSegment,
                    targetSegment,
                    facingDirection,
                    verticalTolerance,
                    verticalTolerance);
            bool isAdjacentTransition =
                PlayerAutoPilotPlatformNavigation.IsAdjacentElevatedSurfaceTransition(
                    sourceSegment,
                    targetSegment,
                    facingDirection,
                    verticalTolerance,
                    verticalTolerance);
            // An explicit anchor is enough even when the segments form neither kind of transition.
            if (!hasExplicitWallContactAnchor && !isAdjacentTransition && !isWallAlignedTransition)
            {
                return false;
            }

            // Worked out before the ground checks, so that a player who has left the source
            // segment can clear a preserved anchor below.
            bool preserveExistingTakeoffAnchor =
                PlayerAutoPilotPlatformNavigation.ShouldPreserveElevatedWallClimbTakeoffAnchor(
                    jumpWallTakeoffAnchorActive,
                    jumpWallTakeoffCommand,
                    upcomingJumpCommand);
            // An airborne player gets no preparation, so the groundHit test below always passes.
            if (!groundHit)
            {
                return false;
            }

            if (groundHit)
            {
                Vector3 triangulationPosition = new Vector3(
                    currentPosition.x,
                    groundHit.point.y,
                    0f);
                // The player must stand on the very segment instance the jump starts from. If not,
                // an anchor kept for this jump is cleared because the player is no longer on its
                // source.
                if (!graphGenerator.TryFindSurfaceSegmentAt(
                        triangulationPosition,
                        verticalTolerance,
                        out PlatformSurfaceSegment currentSegment) ||
                    !ReferenceEquals(currentSegment, sourceSegment))
                {
                    if (preserveExistingTakeoffAnchor)
                    {
                        ResetJumpWallTakeoffPending();
                    }
                    return false;
                }
            }

            // A preserved anchor keeps the edge and safe x recorded when it was armed; only a new
            // anchor computes them here.
            if (!preserveExistingTakeoffAnchor)
            {
                ResetGroundedExplicitWallTraversalRetrySettle();
                float sourceFacingEdgeX = hasExplicitWallContactAnchor
                    ? explicitSourceFacingEdgeX
                    : facingDirection > 0
                        ? sourceSegment.MaxX
                        : sourceSegment.MinX;
                jumpWallTakeoffAnchorActive = true;
                // Wall contact is needed for an explicit anchor, or for a wall-aligned transition
                // that is not also adjacent.
                jumpWallContactTraversalActive = hasExplicitWallContactAnchor
                    || (isWallAlignedTransition && !isAdjacentTransition);
                jumpWallLandingCommitActive = false;
                jumpWallTakeoffCommand = upcomingJumpCommand;
                jumpWallTakeoffSourceEdgeX = sourceFacingEdgeX;
                jumpWallTakeoffSafeX =
                    PlayerAutoPilotPlatformNavigation.ResolveElevatedWallClimbSafeTakeoffX(
                        jumpWallTakeoffSourceEdgeX,
                        facingDirection,
                        actorHalfWidth);
            }

            // Uses a fixed 0.05 tolerance for the safe position; groundHit is always true at this
            // point.
            bool isAtSafeTakeoffPosition =
                groundHit &&
                PlayerAutoPilotPlatformNavigation.IsSafeElevatedWallClimbTakeoffPosition(
                    currentPosition,
                    facingDirection,
                    jumpWallTakeoffSafeX,
                    0.05f);
            jumpWallTakeoffPending = !isAtSafeTakeoffPosition;
            if (!isAtSafeTakeoffPosition)
            {
                // The caller should steer toward the safe x first; the path stays on the walk
                // command until then.
                shouldAlign = true;
                return true;
            }

            // At the safe x, the walk commands before the jump are dropped so that the jump
            // becomes the path's current command.
            while (navigablePath.CurrentIndex < jumpCommandIndex)
            {
                pathfinder.AdvanceToNextCommand();
            }

            return true;
        }

        /// <summary>
        /// Finds the source edge for a jump taken as the path's current command. The source point
        /// is the path start when the index is 0, or else the previous command's target, which must
        /// be a Walk. The edge and wall contact rule match TryResolveAdjacentElevatedJumpSurface.
        /// An explicit wall anchor on the command answers at once without reading the path.
        /// </summary>
        static bool TryResolvePreviousJumpSourceEdge(
            Platform2DPathfinder pathfinder,
            PlayerAutoPilotPlatformCommand command,
            int facingDirection,
            out float sourceFacingEdgeX,
            out bool requiresWallContact)
        {
            sourceFacingEdgeX = 0f;
            requiresWallContact = false;
            if (pathfinder == null ||
                command.CommandType != PlayerAutoPilotPlatformCommandType.Jump ||
                facingDirection == 0)
            {
                return false;
            }

            if (PlayerAutoPilotPlatformNavigation.TryResolveExplicitWallContactAnchor(command, out sourceFacingEdgeX))
            {
                requiresWallContact = true;
                return true;
            }

            Platform2DPath navigablePath = pathfinder.CurrentPath;
            if (navigablePath?.Commands == null ||
                navigablePath.CurrentIndex < 0 ||
                navigablePath.CurrentIndex >= navigablePath.Commands.Count)
            {
                return false;
            }

            Vector3 sourcePosition;
            // The first command has no predecessor, so the jump starts from where the path began.
            if (navigablePath.CurrentIndex == 0)
            {
                sourcePosition = navigablePath.StartPosition;
            }
            else
            {
                MoveCommand previousCommand = navigablePath.Commands[navigablePath.CurrentIndex - 1];
                // A non-Walk predecessor, such as another jump, gives no grounded source surface
                // to take off from.
                if (PlayerAutoPilotPlatformNavigation.ToPlatformCommandType(
                        PlatformNavigationTypeMapper.FromMoveCommandType(previousCommand.CommandType)) !=
                    PlayerAutoPilotPlatformCommandType.Walk)
                {
                    return false;
                }

                sourcePosition = previousCommand.Target;
            }

            PlatformGraphGenerator graphGenerator = pathfinder.GraphGenerator;
            if (graphGenerator == null)
            {
                return false;
            }

            float verticalTolerance = Mathf.Max(0.05f, pathfinder.Config.WalkCommandVerticalTolerance);
            if (!graphGenerator.TryFindSurfaceSegmentAt(
                    sourcePosition,
                    verticalTolerance,
                    out PlatformSurfaceSegment sourceSegment) ||
                !graphGenerator.TryFindSurfaceSegmentAt(
                    command.Target,
                    verticalTolerance,
                    out PlatformSurfaceSegment targetSegment))
            {
                return false;
            }

            bool isSameLevelTransition =
                PlayerAutoPilotPlatformNavigation.IsAdjacentElevatedSurfaceTransition(
                    sourceSegment,
                    targetSegment,
                    facingDirection,
                    verticalTolerance,
                    verticalTolerance);
            bool isWallAlignedTransition =
                PlayerAutoPilotPlatformNavigation.IsWallAlignedElevatedSurfaceTransition(
                    sourceSegment,
                    targetSegment,
                    facingDirection,
                    verticalTolerance,
                    verticalTolerance);

            if (!isSameLevelTransition && !isWallAlignedTransition)
            {
                return false;
            }

            sourceFacingEdgeX = facingDirection > 0 ? sourceSegment.MaxX : sourceSegment.MinX;
            requiresWallContact = isWallAlignedTransition && !isSameLevelTransition;
            return true;
        }

        /// <summary>
        /// Resolves the segment under the player and the segment at the target, and requires a
        /// ground hit. The player lookup uses the ground hit's y instead of the player's own y, so
        /// it queries the surface actually under the player. Callers should rely on the outputs
        /// only when this returns true.
        /// </summary>
        static bool TryResolveJumpSurfaceSegments(
            Platform2DPathfinder pathfinder,
            Vector2 playerPosition,
            Vector2 commandTarget,
            RaycastHit2D groundHit,
            out PlatformSurfaceSegment groundSegment,
            out PlatformSurfaceSegment targetSegment)
        {
            groundSegment = null;
            targetSegment = null;

            PlatformGraphGenerator graphGenerator = pathfinder ? pathfinder.GraphGenerator : null;
            if (graphGenerator == null || !groundHit)
            {
                return false;
            }

            float verticalTolerance = Mathf.Max(0.05f, pathfinder.Config.WalkCommandVerticalTolerance);
            Vector3 playerTriangulationPosition = new Vector3(
                playerPosition.x,
                groundHit.point.y,
                0f);
            return graphGenerator.TryFindSurfaceSegmentAt(
                       playerTriangulationPosition,
                       verticalTolerance,
                       out groundSegment)
                   && graphGenerator.TryFindSurfaceSegmentAt(
                       commandTarget,
                       verticalTolerance,
                       out targetSegment);
        }

        /// <summary>
        /// Applies only to Jump commands without a wall contact anchor. It finds the target segment
        /// and passes its bounds, height, one-way flag, edge inset and the actor's bottom y and
        /// radius to the navigation helper, which produces the steering x.
        /// </summary>
        static bool TryResolveBodyTightEdgeLandingSteeringTarget(
            Platform2DPathfinder pathfinder,
            PlayerAutoPilotPlatformCommand command,
            float actorBottomY,
            float actorRadius,
            out float steeringTargetX)
        {
            steeringTargetX = 0f;

            PlatformGraphGenerator graphGenerator = pathfinder ? pathfinder.GraphGenerator : null;
            if (graphGenerator == null ||
                command.CommandType != PlayerAutoPilotPlatformCommandType.Jump ||
                command.HasWallContactAnchor)
            {
                return false;
            }

            float verticalTolerance = Mathf.Max(0.05f, pathfinder.Config.WalkCommandVerticalTolerance);
            // Zero, negative, NaN or infinite radii fall back to the graph config's
            // CharacterRadius. For example, 0.3 is used as given, while 0 uses the config value.
            float resolvedActorRadius = actorRadius > 0f && !float.IsNaN(actorRadius) && !float.IsInfinity(actorRadius)
                ? actorRadius
                : graphGenerator.Config.CharacterRadius;
            if (!graphGenerator.TryFindSurfaceSegmentAt(
                    command.Target,
                    verticalTolerance,
                    out PlatformSurfaceSegment targetSegment) ||
                !PlayerAutoPilotPlatformNavigation.TryResolveBodyTightEdgeLandingSteeringTarget(
                    command,
                    targetSegment.MinX,
                    targetSegment.MaxX,
                    targetSegment.Y,
                    targetSegment.IsOneWay,
                    actorBottomY,
                    resolvedActorRadius,
                    graphGenerator.Config.EdgeInset,
                    out steeringTargetX))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same checks as the edge landing steering resolver, plus the target segment must be
        /// one-way. The steering x is discarded; on success it outputs only the segment's surface
        /// height.
        /// </summary>
        static bool TryResolveBodyTightOneWayJumpTarget(
            Platform2DPathfinder pathfinder,
            PlayerAutoPilotPlatformCommand command,
            float actorBottomY,
            float actorRadius,
            out float targetSurfaceY)
        {
            targetSurfaceY = 0f;

            PlatformGraphGenerator graphGenerator = pathfinder ? pathfinder.GraphGenerator : null;
            if (graphGenerator == null ||
                command.CommandType != PlayerAutoPilotPlatformCommandType.Jump ||
                command.HasWallContactAnchor)
            {
                return false;
            }

            float verticalTolerance = Mathf.Max(0.05f, pathfinder.Config.WalkCommandVerticalTolerance);
            float resolvedActorRadius = actorRadius > 0f && !float.IsNaN(actorRadius) && !float.IsInfinity(actorRadius)
                ? actorRadius
                : graphGenerator.Config.CharacterRadius;
            if (!graphGenerator.TryFindSurfaceSegmentAt(
                    command.Target,
                    verticalTolerance,
                    out PlatformSurfaceSegment targetSegment) ||
                !targetSegment.IsOneWay ||
                !PlayerAutoPilotPlatformNavigation.TryResolveBodyTightEdgeLandingSteeringTarget(
                    command,
                    targetSegment.MinX,
                    targetSegment.MaxX,
                    targetSegment.Y,
                    targetSegment.IsOneWay,
                    actorBottomY,
                    resolvedActorRadius,
                    graphGenerator.Config.EdgeInset,
                    out _))
            {
                return false;
            }

            // Set only after the helper accepted the landing, so a false return leaves 0.
            targetSurfaceY = targetSegment.Y;
            return true;
        }

        /// <summary>
        /// Ties the recovery state to one jump command: when the same command is already recorded
        /// it does nothing. Otherwise it resets the recovery state, keeping the takeoff anchor when
        /// the helper says it belongs to this command, and records the new command.
        /// </summary>
        void EnsureJumpWallRecoveryCommand(PlayerAutoPilotPlatformCommand command)
        {
            if (hasJumpWallRecoveryCommand &&
                PlayerAutoPilotPlatformNavigation.IsSameJumpTraversalCommand(jumpWallRecoveryCommand, command))
            {
                return;
            }

            bool preserveTakeoffAnchor =
                PlayerAutoPilotPlatformNavigation.ShouldPreserveElevatedWallClimbTakeoffAnchor(
                    jumpWallTakeoffAnchorActive,
                    jumpWallTakeoffCommand,
                    command);
            // The reset clears hasJumpWallRecoveryCommand and the stored command, so both must be
            // set after it and not before.
            ResetJumpWallRecoveryState(preserveTakeoffAnchor);
            hasJumpWallRecoveryCommand = true;
            jumpWallRecoveryCommand = command;
        }

        /// <summary>
        /// After this, the next stall check treats whatever command it sees as new and records a
        /// fresh baseline.
        /// </summary>
        void ResetJumpTraversalProgress()
        {
            hasJumpTraversalProgress = false;
            jumpTraversalCommand = default;
            jumpTraversalLastDistance = 0f;
            jumpTraversalStallFrames = 0;
        }

        /// <summary>
        /// Clears every per-command jump-wall flag and counter, including ascent, boost, climb,
        /// ceiling retreat and recovery, and always clears the grounded retry settle. The takeoff
        /// anchor fields are cleared only when preserveTakeoffAnchor is false.
        /// </summary>
        void ResetJumpWallRecoveryState(bool preserveTakeoffAnchor = false)
        {
            jumpCommandObservedAscent = false;
            jumpWallContactBoostPending = false;
            jumpWallContactBoostDeliveryStarted = false;
            jumpWallContactBoostApexWaitStarted = false;
            jumpWallContactBoostPendingFrames = 0;
            jumpWallContactBoostIssued = false;
            jumpWallContactBoostClosed = false;
            jumpWallTraversalWallJumpIssued = false;
            hasJumpWallRecoveryCommand = false;
            jumpWallRecoveryCommand = default;
            jumpWallBlockedFrames = 0;
            jumpWallClimbActive = false;
            jumpWallCeilingRetreatActive = false;
            jumpWallCeilingRetreatFrames = 0;
            jumpWallRecoveryActive = false;
            jumpWallRecoveryUsed = false;
            ResetGroundedExplicitWallTraversalRetrySettle();
            if (!preserveTakeoffAnchor)
            {
                ResetJumpWallTakeoffPending();
            }
        }

        /// <summary>
        /// Drops the takeoff anchor entirely: pending, wall contact traversal and landing commit
        /// flags, the stored command and both edge and safe x values.
        /// </summary>
        void ResetJumpWallTakeoffPending()
        {
            jumpWallTakeoffPending = false;
            jumpWallTakeoffAnchorActive = false;
            jumpWallContactTraversalActive = false;
            jumpWallLandingCommitActive = false;
            jumpWallTakeoffCommand = default;
            jumpWallTakeoffSourceEdgeX = 0f;
            jumpWallTakeoffSafeX = 0f;
            ResetGroundedExplicitWallTraversalRetrySettle();
        }

        /// <summary>
        /// NaN together with HasPreviousX false marks that no previous x sample exists.
        /// </summary>
        void ResetGroundedExplicitWallTraversalRetrySettle()
        {
            jumpWallGroundedRetrySettleActive = false;
            jumpWallGroundedRetryTakeoffIssued = false;
            jumpWallGroundedRetryHasPreviousX = false;
            jumpWallGroundedRetryPreviousX = float.NaN;
        }

        /// <summary>
        /// Clears walk stall tracking so the next walk command starts with no history.
        /// </summary>
        void ResetWalkCommandProgress()
        {
            hasWalkCommandProgress = false;
            walkCommandTarget = Vector2.zero;
            walkCommandLastDistance = 0f;
            walkCommandStallFrames = 0;
        }

        /// <summary>
        /// NaN marks that no stall x has been sampled yet.
        /// </summary>
        void ResetBlockedWalkJumpState()
        {
            blockedWalkJumpHoldFrames = 0;
            blockedWalkJumpStallFrames = 0;
            blockedWalkJumpStallLastX = float.NaN;
        }

        /// <summary>
        /// Falls back to 3 when the pathfinder is missing or destroyed, has no config, or is
        /// configured to 0 or less. For example, 1.5 gives 1.5, and 0 gives 3.
        /// </summary>
        static float ResolvePathDeviationThreshold(Platform2DPathfinder pathfinder)
        {
            float configuredThreshold = pathfinder && pathfinder.Config != null
                ? pathfinder.Config.PathDeviationThreshold
                : 0f;
            return configuredThreshold > 0f ? configuredThreshold : 3f;
        }

        /// <summary>
        /// Navigable means the path succeeded, has a completion kind other than NoPath and is not
        /// complete. The pathfinder itself is dereferenced, so it must not be null.
        /// </summary>
        static bool IsCurrentPathNavigable(Platform2DPathfinder pathfinder)
        {
            Platform2DPath currentPath = pathfinder.CurrentPath;
            return currentPath != null &&
                   currentPath.Status == PathStatus.Success &&
                   currentPath.CompletionKind != PlatformPathCompletionKind.NoPath &&
                   !currentPath.IsComplete;
        }

        /// <summary>
        /// Replaces the navigation session from a path result. It is inactive for
        /// FailedPartialBestEffort and NoPath. Phase maps NavigatingToCirclingPlane to Navigating
        /// and ReachedCirclingPlane to ArrivedCombatPlane, and every other kind to Failed, even
        /// kinds that leave the session active. TargetId is 0 when there is no target or the target
        /// object is null or destroyed.
        /// </summary>
        void CapturePlatformNavigationSession(
            PlayerAutoPilotContext context,
            Vector2 requestedTarget,
            PlatformPathResult result)
        {
            platformNavigationSession = new PlatformNavigationSession
            {
                Active = result.CompletionKind != PlatformPathCompletionKind.FailedPartialBestEffort &&
                         result.CompletionKind != PlatformPathCompletionKind.NoPath,
                TargetId = context.HasTarget && currentTarget ? currentTarget.GetInstanceID() : 0,
                Target = context.HasTarget ? currentTarget : null,
                RequestedTarget = requestedTarget,
                ResolvedTarget = result.ResolvedTarget,
                PathKind = result.CompletionKind,
                Phase = result.CompletionKind switch
                {
                    PlatformPathCompletionKind.NavigatingToCirclingPlane => PlatformNavigationSessionPhase.Navigating,
                    PlatformPathCompletionKind.ReachedCirclingPlane => PlatformNavigationSessionPhase.ArrivedCombatPlane,
                    PlatformPathCompletionKind.NoPath => PlatformNavigationSessionPhase.Failed,
                    _ => PlatformNavigationSessionPhase.Failed,
                },
            };

            // Prefers the pathfinder's own command debug text and builds text from the result path
            // only when no pathfinder is available.
            lastPathCommandList = platformPathfinder
                ? platformPathfinder.GetSnapshot().CommandDebug
                : BuildCommandList(result.Path);
        }

        /// <summary>
        /// Renders each command as index:type@target/face=facing, joined with " -&gt; ", with
        /// targets at two decimals. For example, command 0 with target (1, 2) and facing 1 renders
        /// as 0:&lt;type&gt;@(1.00, 2.00)/face=1.
        /// </summary>
        static string BuildCommandList(Platform2DPath path)
        {
            // A null path, null list or empty list all render as "none".
            if (path?.Commands == null || path.Commands.Count == 0)
            {
                return "none";
            }

            StringBuilder builder = new StringBuilder();
            for (int index = 0; index < path.Commands.Count; index++)
            {
                if (index > 0)
                {
                    builder.Append(" -> ");
                }

                MoveCommand command = path.Commands[index];
                builder.Append(index);
                builder.Append(":");
                builder.Append(command.CommandType);
                builder.Append("@");
                builder.Append(command.Target.ToString("F2"));
                builder.Append("/face=");
                builder.Append(command.FacingDirection);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Converts a path move command into an autopilot platform command, passing along the next
        /// path command's target when one exists, the resolved path target position and the
        /// elevated target facing dead zone from settings.
        /// </summary>
        PlayerAutoPilotPlatformCommand ToPlatformCommand(
            MoveCommand command,
            Platform2DPathfinder pathfinder,
            PlayerAutoPilotContext context,
            Vector2 playerPosition)
        {
            bool hasNextCommandTarget = TryGetNextPathCommandTarget(pathfinder, out Vector2 nextCommandTarget);
            return PlayerAutoPilotPlatformNavigation.ToPlatformCommand(
                PlatformNavigationTypeMapper.FromMoveCommand(
                    command,
                    hasNextCommandTarget,
                    nextCommandTarget),
                playerPosition,
                ResolvePathTargetPosition(context),
                settings.ElevatedTargetFacingDeadZone);
        }

        /// <summary>
        /// Sets every control diagnostic back to neutral: flags false, numbers 0, Walk as the
        /// command type, a "None" local combat decision and "None" for every reason string.
        /// </summary>
        void ResetPlatformControlDiagnostics()
        {
            lastPathActive = false;
            lastArrivedCombatPlane = false;
            lastAttackFacingSuppressed = false;
            lastOffenseSuppressed = false;
            lastPathFailed = false;
            lastControlDecision = PlayerAutoPilotControlDecision.LocalCombat("None");
            lastPathCommandType = PlayerAutoPilotPlatformCommandType.Walk;
            lastPathCommandTarget = Vector2.zero;
            lastPathCommandFacingDirection = 0;
            lastPathRequestReason = "None";
            lastPathRefreshReason = "None";
            lastFinalInputSource = "None";
            lastPathDeviation = 0f;
            lastAuthorityReason = "None";
            lastCanLocalAttack = false;
            lastDistanceToTarget = 0f;
            lastHeightDeltaToTarget = 0f;
        }
    }
}
