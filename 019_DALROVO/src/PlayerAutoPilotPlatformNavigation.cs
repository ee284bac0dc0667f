namespace DALROVO
{
    using UnityEngine;
    using TelnoLio.Pathfinding2D;

    public static class PlayerAutoPilotPlatformNavigation
    {
        /// <summary>
        /// Horizontal dead zone shared by most direction resolvers: an x gap smaller than this
        /// gives direction 0, so the actor is treated as already over the target. It is also the
        /// smallest |Move.x| that ApplyGroundedSolidDropDownApproach accepts as a real Fall
        /// direction worth latching.
        /// </summary>
        private const float SettledOneWayLandingTolerance = 0.05f;
        /// <summary>
        /// Minimum height of the actor above a Fall target before ApplySolidGroundFallWalkOff
        /// steers off a solid ledge; for example actor y 5 and target y 3.5 gives 1.5, which is
        /// below 2, so no walk-off steering is applied.
        /// </summary>
        public const float FallWalkOffMinHeightAboveTarget = 2f;
        /// <summary>
        /// Default x band around the next jump target inside which ShouldSkipRedundantFallPreamble
        /// treats the actor as already arrived.
        /// </summary>
        public const float RedundantFallPreambleJumpArriveBand = 2f;
        /// <summary>
        /// Default vertical slack in ShouldSkipRedundantFallPreamble: the next jump target must be
        /// more than this above the fall target, and the actor may stand at most this far below the
        /// jump target.
        /// </summary>
        public const float RedundantFallPreambleJumpHeightSlack = 0.5f;
        /// <summary>
        /// Largest height of the actor above the next jump target at which the fall preamble may
        /// still be skipped.
        /// </summary>
        public const float RedundantFallPreambleMaxHeightAboveJumpTarget = 2f;
        /// <summary>
        /// Smallest x distance from a jump target at which ShouldStartJumpWallRecovery may fire;
        /// closer than this no recovery starts.
        /// </summary>
        public const float JumpWallRecoveryMinHorizontalError = 0.5f;
        /// <summary>
        /// Vertical margin used against jump targets: recovery and ceiling retreat need the actor
        /// more than this below the target, and ShouldArmElevatedWallClimb needs the target more
        /// than this above the actor.
        /// </summary>
        public const float JumpWallRecoveryBelowTargetTolerance = 0.25f;
        /// <summary>
        /// Shared clearance for wall-contact climbs: the height the actor's bottom must reach above
        /// a target surface, the gap added to the half-width at takeoff, the default width of the
        /// safe-side band, and the x dead zone when steering to the target.
        /// </summary>
        public const float ElevatedWallClimbClearance = 0.4f;
        /// <summary>
        /// Tolerance for aligning onto a safe takeoff x and dead zone for steering toward an
        /// airborne landing x.
        /// </summary>
        public const float ElevatedWallClimbTakeoffAlignmentTolerance = 0.05f;
        /// <summary>
        /// Target-surface arrival band for fresh same-surface jump approaches.
        /// </summary>
        public const float SameSurfaceJumpApproachMaxHeight = 2f;

        /// <summary>
        /// Picks a horizontal direction with a per-type resolver, then adds per-type flags. Jump
        /// always moves with y 1 and presses jump and hold, even when its direction is 0; DropDown
        /// moves with y -1 and forces the drop; Fall forces a drop only once it is inside the dead
        /// zone of its target x. Walk and other types only move sideways. Example: a Walk with
        /// target x 3 from x 2.98 gives |0.02| &lt; 0.05, direction 0, so no move is set.
        /// </summary>
        public static PlayerAutoPilotInputFrame BuildFrame(
            PlayerAutoPilotPlatformCommand command,
            Vector2 currentPosition)
        {
            PlayerAutoPilotInputFrame frame = PlayerAutoPilotInputFrame.Empty;
            int direction;
            switch (command.CommandType)
            {
                case PlayerAutoPilotPlatformCommandType.Fall:
                    direction = ResolveFallDirection(command, currentPosition);
                    break;
                case PlayerAutoPilotPlatformCommandType.Jump:
                    direction = ResolveJumpDirection(command, currentPosition);
                    break;
                case PlayerAutoPilotPlatformCommandType.Walk:
                    direction = ResolveWalkDirection(command, currentPosition);
                    break;
                default:
                    direction = ResolveDirection(command, currentPosition);
                    break;
            }

            // A zero direction leaves the move fields as Empty has them; the Jump and DropDown
            // cases below still set Move themselves.
            if (direction != 0)
            {
                frame.HasMove = true;
                frame.Move = new Vector2(direction, 0f);
            }

            switch (command.CommandType)
            {
                case PlayerAutoPilotPlatformCommandType.Jump:
                    frame.HasMove = true;
                    // Jump replaces Move even with direction 0, so a straight-up jump is sent once
                    // the actor is within the dead zone of the target x.
                    frame.Move = new Vector2(direction, 1f);
                    frame.Jump = true;
                    frame.JumpHold = true;
                    break;
                case PlayerAutoPilotPlatformCommandType.DropDown:
                    frame.HasMove = true;
                    // Down input plus a forced drop; Jump is cleared so the frame never asks for a
                    // drop and a jump together.
                    frame.Move = new Vector2(direction, -1f);
                    frame.Jump = false;
                    frame.ForceDropDown = true;
                    break;
                case PlayerAutoPilotPlatformCommandType.Fall:
                {
                    // A Fall already within the dead zone of its target x cannot reach an edge by
                    // walking, so the drop is forced; with a non-zero direction the actor keeps
                    // walking toward the edge instead.
                    if (direction == 0)
                    {
                        frame.ForceDropDown = true;
                    }
                    break;
                }
            }

            return frame;
        }

        /// <summary>
        /// Returns -1, 0 or 1 toward the fall target's x, with 0 inside the
        /// SettledOneWayLandingTolerance band; it uses the same rule as ResolveJumpDirection.
        /// Example: target x 10 from x 9.9 gives delta 0.1, which passes the band, so 1.
        /// </summary>
        public static int ResolveFallDirection(
            PlayerAutoPilotPlatformCommand command,
            Vector2 currentPosition)
        {
            float deltaX = command.Target.x - currentPosition.x;
            if (Mathf.Abs(deltaX) >= SettledOneWayLandingTolerance)
            {
                if (!(deltaX > 0f))
                {
                    return -1;
                }

                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Jump, Fall and DropDown count as traversals; Walk and any other type do not.
        /// </summary>
        public static bool IsTraversalCommand(
            PlayerAutoPilotPlatformCommandType commandType)
        {
            return commandType == PlayerAutoPilotPlatformCommandType.Jump ||
                commandType == PlayerAutoPilotPlatformCommandType.Fall ||
                commandType == PlayerAutoPilotPlatformCommandType.DropDown;
        }

        /// <summary>
        /// Projects grounded walk progress from collider-clamped ground height while preserving horizontal intent.
        /// </summary>
        public static Vector2 ResolveGroundedPathPosition(
            Vector2 actorPosition,
            bool isGrounded,
            Vector2 groundPoint)
        {
            // Airborne actors keep their raw position; grounded ones take y from the ground point
            // so path progress is measured at surface height, while x always stays the actor's
            // own.
            if (!isGrounded)
            {
                return actorPosition;
            }

            return new Vector2(actorPosition.x, groundPoint.y);
        }

        /// <summary>
        /// Detects grounded walk commands where sensors have landed on another walkable surface.
        /// </summary>
        public static bool ShouldRecoverGroundedWalkSurface(
            PlayerAutoPilotPlatformCommandType commandType,
            bool isGrounded,
            int groundSurfaceGroup,
            int commandSurfaceGroup)
        {
            // True for a grounded Walk whose ground group differs from the command's group, or
            // when either group is negative; a negative id therefore never matches, so -1 against
            // -1 still returns true.
            return commandType == PlayerAutoPilotPlatformCommandType.Walk &&
                isGrounded &&
                (groundSurfaceGroup < 0 ||
                    commandSurfaceGroup < 0 ||
                    groundSurfaceGroup != commandSurfaceGroup);
        }

        /// <summary>
        /// Jump rail targets can be followed midair, but a moving target's current
        /// x/y must not rewrite the committed jump arc before the actor has landed.
        /// </summary>
        public static bool ShouldDeferTargetDisplacementRefresh(
            PlayerAutoPilotPlatformCommandType activeCommandType,
            bool isGrounded)
        {
            // Only an airborne Jump defers; once the actor is grounded, or for any other command
            // type, the refresh may proceed.
            return activeCommandType == PlayerAutoPilotPlatformCommandType.Jump &&
                !isGrounded;
        }

        /// <summary>
        /// Facing from the navigation frame is kept unless it is 0 on a Jump or Fall; then
        /// ResolveTraversalDirection chooses it from jump velocity, next target, combat target and
        /// finally the command target, in that order. Walk and DropDown keep a zero facing, so
        /// their direction later comes from the target delta in BuildFrame. The wall contact anchor
        /// flag and x are copied through unchanged.
        /// </summary>
        public static PlayerAutoPilotPlatformCommand ToPlatformCommand(
            DALROVO.PlatformNavigation.PlatformNavigationCommandFrame frame,
            Vector2 currentPosition,
            Vector2 combatTargetPosition,
            float deadZone)
        {
            PlayerAutoPilotPlatformCommandType commandType = ToPlatformCommandType(frame.CommandType);
            int facingDirection = frame.FacingDirection;
            if (facingDirection == 0 &&
                (commandType == PlayerAutoPilotPlatformCommandType.Jump ||
                    commandType == PlayerAutoPilotPlatformCommandType.Fall))
            {
                // frame.FacingDirection is 0 here, so the resolver's first two checks fall through
                // and the result depends on velocity and the target positions.
                facingDirection = ResolveTraversalDirection(
                    currentPosition,
                    frame.Target,
                    frame.FacingDirection,
                    frame.JumpVelocityX,
                    frame.HasUpcomingTraversal,
                    frame.NextTarget,
                    combatTargetPosition,
                    deadZone);
            }

            return new PlayerAutoPilotPlatformCommand(
                commandType,
                frame.Target,
                facingDirection,
                frame.HasWallContactAnchor,
                frame.WallContactX);
        }

        /// <summary>
        /// Radial deviation: true when the actor is farther than threshold from the target, and a
        /// threshold of zero or less disables the check. Squared lengths avoid a square root; for
        /// example an offset of (3, 4) against threshold 4 gives 25 &gt; 16, so deviated.
        /// </summary>
        public static bool IsPathCommandDeviated(
            Vector2 currentPosition,
            Vector2 commandTarget,
            float threshold)
        {
            if (threshold <= 0f)
            {
                return false;
            }

            return (currentPosition - commandTarget).sqrMagnitude > threshold * threshold;
        }

        /// <summary>
        /// cross-deviation: Jump involves projectile motion, so tolerance must be on X distance.
        /// </summary>
        public static bool IsPathCommandDeviated(
            Vector2 currentPosition,
            Vector2 commandTarget,
            float threshold,
            PlayerAutoPilotPlatformCommandType commandType)
        {
            // A threshold of zero or less disables deviation for every command type, matching the
            // radial overload.
            if (threshold <= 0f)
            {
                return false;
            }

            // Per-type tolerance: Jump checks only x, Walk checks only y, and Fall, DropDown and
            // unknown types use the radial check. Example: a Walk at (10, 2.3) against target (0,
            // 2) with threshold 0.5 is not deviated, because only the 0.3 height error counts.
            switch (commandType)
            {
                case PlayerAutoPilotPlatformCommandType.Jump:
                    return Mathf.Abs(currentPosition.x - commandTarget.x) > threshold;
                case PlayerAutoPilotPlatformCommandType.Fall:
                case PlayerAutoPilotPlatformCommandType.DropDown:
                    return IsPathCommandDeviated(currentPosition, commandTarget, threshold);
                case PlayerAutoPilotPlatformCommandType.Walk:
                    // A Walk may be anywhere along its surface; only a change of height beyond the
                    // threshold counts as deviation.
                    return Mathf.Abs(currentPosition.y - commandTarget.y) > threshold;
                default:
                    return IsPathCommandDeviated(currentPosition, commandTarget, threshold);
            }
        }

        /// <summary>
        /// Only a grounded actor triggers the refresh, and a threshold of zero or less disables it.
        /// Example: current x 4, target x 6, threshold 1.5 gives 2 &gt; 1.5, so a refresh is
        /// requested.
        /// </summary>
        public static bool ShouldRefreshDownwardTraversalForHorizontalDeviation(
            float currentX,
            float targetX,
            float threshold,
            bool isGrounded)
        {
            return isGrounded &&
                threshold > 0f &&
                Mathf.Abs(currentX - targetX) > threshold;
        }

        /// <summary>
        /// Final gate on the drop and jump flags. DropDown always forces the drop and clears jump;
        /// Fall forces the drop only while the ground under the actor is one-way. Any other case
        /// returns the frame unchanged.
        /// </summary>
        public static PlayerAutoPilotInputFrame ApplyDropDownJumpGate(
            PlayerAutoPilotInputFrame frame,
            PlayerAutoPilotPlatformCommandType commandType,
            bool isGroundOneWay)
        {
            if (commandType == PlayerAutoPilotPlatformCommandType.DropDown)
            {
                frame.ForceDropDown = true;
                frame.Jump = false;
                return frame;
            }

            if (commandType == PlayerAutoPilotPlatformCommandType.Fall && isGroundOneWay)
            {
                frame.ForceDropDown = true;
            }

            return frame;
        }

        /// <summary>
        /// Approaches the drop edge on a solid floor without forcing a one-way drop first.
        /// </summary>
        public static PlayerAutoPilotInputFrame ApplyGroundedSolidDropDownApproach(
            PlayerAutoPilotInputFrame frame,
            PlayerAutoPilotPlatformCommand command,
            Vector2 currentPosition,
            bool isGrounded,
            bool isGroundOneWay,
            ref int latchedDirection)
        {
            // During a Fall the frame is untouched and the latch only records the frame's sideways
            // direction, so a following DropDown on solid ground, which latches only when the
            // latch is 0, keeps heading the same way.
            if (command.CommandType == PlayerAutoPilotPlatformCommandType.Fall)
            {
                if (frame.HasMove && Mathf.Abs(frame.Move.x) >= SettledOneWayLandingTolerance)
                {
                    latchedDirection = frame.Move.x > 0f ? 1 : -1;
                }
                return frame;
            }

            // Every other non-DropDown command type resets the latch and leaves the frame as
            // built.
            if (command.CommandType != PlayerAutoPilotPlatformCommandType.DropDown)
            {
                latchedDirection = 0;
                return frame;
            }

            // In the air or on one-way ground the built drop-down input stands, and the latch is
            // cleared.
            if (!isGrounded || isGroundOneWay)
            {
                latchedDirection = 0;
                return frame;
            }

            float deltaX = command.Target.x - currentPosition.x;
            // The direction is fixed once and then held, so passing the target x does not flip the
            // actor back; for example target x 5 from x 3 latches 1, and the actor keeps moving
            // right even beyond x 5.
            if (latchedDirection == 0 && Mathf.Abs(deltaX) >= SettledOneWayLandingTolerance)
            {
                latchedDirection = deltaX > 0f ? 1 : -1;
            }

            // Drop, jump and hold are cleared so the actor only walks toward the edge; with no
            // latch, meaning the target was inside the dead zone when first seen, HasMove is false
            // and Move.x is 0.
            frame.ForceDropDown = false;
            frame.Jump = false;
            frame.JumpHold = false;
            frame.HasMove = latchedDirection != 0;
            frame.Move = new Vector2(
                latchedDirection,
                0f);

            return frame;
        }

        /// <summary>
        /// Keeps a safe horizontal walk on a solid floor until the drop edge is within commit range.
        /// Steering only; never toggles one-way or jump input.
        /// </summary>
        public static PlayerAutoPilotInputFrame ApplySolidGroundFallWalkOff(
            PlayerAutoPilotInputFrame frame,
            PlayerAutoPilotPlatformCommand command,
            Vector2 currentPosition,
            bool isGrounded,
            bool isGroundOneWay,
            float commitWindow,
            ref int latchedDirection)
        {
            // The frame passes through and the latch is cleared unless this is a grounded Fall on
            // solid ground.
            if (command.CommandType != PlayerAutoPilotPlatformCommandType.Fall ||
                !isGrounded ||
                isGroundOneWay)
            {
                latchedDirection = 0;
                return frame;
            }

            float deltaX = command.Target.x - currentPosition.x;
            // Outside the commit window the base frame's own steering toward the target continues
            // unchanged.
            if (Mathf.Abs(deltaX) >= commitWindow)
            {
                latchedDirection = 0;
                return frame;
            }

            // With the target less than FallWalkOffMinHeightAboveTarget below the actor, no
            // walk-off is steered.
            if (currentPosition.y - command.Target.y < FallWalkOffMinHeightAboveTarget)
            {
                latchedDirection = 0;
                return frame;
            }

            // Direction priority: command facing, then an earlier latched direction, then the sign
            // of the target delta, with a delta of exactly 0 counted as right. Example: facing 0,
            // latch 0, target x 7 from x 7 gives 1, and that 1 is latched.
            int direction = command.FacingDirection != 0
                ? command.FacingDirection
                : latchedDirection != 0
                    ? latchedDirection
                    : deltaX >= 0f ? 1 : -1;
            latchedDirection = direction;

            // Only ForceDropDown is cleared, so a Fall built right over its target walks off the
            // solid edge instead of requesting a drop-through; the jump flags are left as they
            // were.
            frame.ForceDropDown = false;
            frame.HasMove = true;
            frame.Move = new Vector2(direction, 0f);
            return frame;
        }

        /// <summary>
        /// Overlay for an actor off the path graph. In the air it leaves the frame alone and clears
        /// the latch; on one-way ground it forces a drop; on solid ground it keeps walking in one
        /// latched direction, taken from the frame's horizontal move the first time. With neither a
        /// latch nor a horizontal move, the frame is returned unchanged and nothing is latched.
        /// </summary>
        public static PlayerAutoPilotInputFrame ApplyOffGraphRecovery(
            PlayerAutoPilotInputFrame frame,
            bool isGrounded,
            bool isGroundOneWay,
            ref int latchedDirection)
        {
            if (!isGrounded)
            {
                latchedDirection = 0;
                return frame;
            }

            if (isGroundOneWay)
            {
                latchedDirection = 0;
                frame.ForceDropDown = true;
                return frame;
            }

            // Example: latch 0 and Move.x -0.3 latches -1, and later frames keep -1 even when the
            // built frame points the other way.
            int direction = latchedDirection != 0
                ? latchedDirection
                : frame.HasMove && frame.Move.x != 0f
                    ? frame.Move.x > 0f ? 1 : -1
                    : 0;
            if (direction == 0)
            {
                return frame;
            }

            latchedDirection = direction;
            frame.HasMove = true;
            frame.Move = new Vector2(direction, 0f);
            return frame;
        }
        /// <summary>
        /// When fall-off already lands on the next jump rail height band, consume it immediately.
        /// </summary>
        public static bool ShouldSkipRedundantFallPreamble(
            PlayerAutoPilotPlatformCommandType currentType,
            Vector2 currentTarget,
            bool hasNextCommand,
            PlayerAutoPilotPlatformCommandType nextType,
            Vector2 nextTarget,
            Vector2 playerPosition,
            bool isGrounded,
            float arriveBand = RedundantFallPreambleJumpArriveBand,
            float verticalTolerance = RedundantFallPreambleJumpHeightSlack)
        {
            // Only a grounded Fall followed by a Jump can be skipped.
            if (!isGrounded ||
                currentType != PlayerAutoPilotPlatformCommandType.Fall ||
                !hasNextCommand ||
                nextType != PlayerAutoPilotPlatformCommandType.Jump)
            {
                return false;
            }

            // The jump target must lie more than the slack above the fall target; otherwise the
            // fall is kept.
            if (nextTarget.y <= currentTarget.y + verticalTolerance)
            {
                return false;
            }

            // Example with defaults: jump target (10, 4), actor at (11.5, 3.7): height -0.3 lies
            // within [-0.5, 2] and the x gap 1.5 is below 2, so the fall is skipped, provided the
            // fall target is below y 3.5.
            float heightAboveNextTarget = playerPosition.y - nextTarget.y;
            if (heightAboveNextTarget < -verticalTolerance ||
                heightAboveNextTarget > RedundantFallPreambleMaxHeightAboveJumpTarget)
            {
                return false;
            }

            return Mathf.Abs(playerPosition.x - nextTarget.x) < arriveBand;
        }

        /// <summary>
        /// Holds an airborne jump press back until the apex. The press is cleared while rising
        /// faster than the threshold, before any ascent has been seen, or while touching a ceiling;
        /// grounded frames and frames without a press pass through. Example: threshold 0.5 and
        /// upward velocity 2 clear the press; velocity 0.3 after an observed ascent keeps it.
        /// </summary>
        public static PlayerAutoPilotInputFrame ApplyAirJumpApexGate(
            PlayerAutoPilotInputFrame frame,
            bool isGrounded,
            bool isTouchingCeiling,
            float verticalVelocity,
            float apexVelocityThreshold,
            bool hasObservedAscent = true)
        {
            if (!frame.Jump || isGrounded)
            {
                return frame;
            }

            if ((!hasObservedAscent || verticalVelocity > apexVelocityThreshold) ||
                isTouchingCeiling)
            {
                frame.Jump = false;
            }

            return frame;
        }

        /// <summary>
        /// True only in a narrow window: the wall-contact climb is active with the wall in range,
        /// the actor is airborne in a jump or air state, no ceiling is touched, no boost has been
        /// issued, and it still rises faster than the apex threshold. It is the rising-phase
        /// counterpart of ShouldDeliverLatchedWallTraversalAirJump, which needs velocity at or
        /// below the same threshold.
        /// </summary>
        public static bool ShouldArmEarlyWallTraversalAirJump(
            bool jumpRequested,
            bool wallContactTraversalActive,
            bool wallClimbActive,
            bool wallWithinContactRange,
            bool isJumpOrInAirState,
            bool isGrounded,
            bool isTouchingCeiling,
            bool boostIssued,
            float verticalVelocity,
            float apexVelocityThreshold)
        {
            return jumpRequested &&
                wallContactTraversalActive &&
                wallClimbActive &&
                wallWithinContactRange &&
                isJumpOrInAirState &&
                !isGrounded &&
                !isTouchingCeiling &&
                !boostIssued &&
                verticalVelocity > apexVelocityThreshold;
        }

        /// <summary>
        /// Delivery needs an observed ascent and a velocity at or below the apex threshold, so a
        /// press armed while rising waits until the actor has slowed; a ceiling touch or landing
        /// blocks it.
        /// </summary>
        public static bool ShouldDeliverLatchedWallTraversalAirJump(
            bool isInAirState,
            bool isGrounded,
            bool isTouchingCeiling,
            bool hasObservedAscent,
            float verticalVelocity,
            float apexVelocityThreshold)
        {
            return isInAirState &&
                !isGrounded &&
                !isTouchingCeiling &&
                hasObservedAscent &&
                verticalVelocity <= apexVelocityThreshold;
        }

        /// <summary>
        /// Client-local gate for an explicit authored wall traversal.
        ///
        /// The takeoff anchor, not the generic command reach, decides whether a wall
        /// contact jump is close enough for the real wall-jump input to fire.
        /// </summary>
        public static bool IsWithinAnchoredWallTraversalBoostRange(
            PlayerAutoPilotPlatformCommand command,
            bool wallContactTraversalActive,
            bool matchesTakeoffAnchor,
            Vector2 currentPosition,
            float safeTakeoffX,
            bool isGrounded,
            float proximity = ElevatedWallClimbClearance)
        {
            // Proximity is measured only in x around the safe takeoff x; negative proximity counts
            // as 0, and the 0.001 widens the band slightly. Example: proximity 0.4, safe x 5,
            // actor x 5.39 is within.
            bool withinAnchor = Mathf.Abs(currentPosition.x - safeTakeoffX) <=
                Mathf.Max(0f, proximity) + 0.001f;
            // Grounded actors must also stand on the safe side of the takeoff x; airborne ones
            // need only the proximity band.
            return command.CommandType == PlayerAutoPilotPlatformCommandType.Jump &&
                command.FacingDirection != 0 &&
                command.HasWallContactAnchor &&
                wallContactTraversalActive &&
                matchesTakeoffAnchor &&
                withinAnchor &&
                (!isGrounded ||
                    IsSafeElevatedWallClimbTakeoffPosition(
                        currentPosition,
                        command.FacingDirection,
                        safeTakeoffX));
        }

        /// <summary>
        /// Starts for an airborne Jump blocked by a wall ahead while not rising and not touching a
        /// ceiling, still at least 0.5 from the target in x and more than 0.25 below it. Example:
        /// target (8, 5) and actor (6, 4.5) falling against a wall give |2| &gt;= 0.5 and 4.5 &lt;
        /// 4.75, so recovery starts.
        /// </summary>
        public static bool ShouldStartJumpWallRecovery(
            PlayerAutoPilotPlatformCommand command,
            Vector2 currentPosition,
            bool allowTraversalRecovery,
            bool isGrounded,
            bool isTouchingCeiling,
            bool isWallAhead,
            float verticalVelocity)
        {
            if (!allowTraversalRecovery ||
                command.CommandType != PlayerAutoPilotPlatformCommandType.Jump ||
                isGrounded ||
                isTouchingCeiling ||
                !isWallAhead ||
                verticalVelocity > 0f)
            {
                return false;
            }

            if (Mathf.Abs(command.Target.x - currentPosition.x) < JumpWallRecoveryMinHorizontalError)
            {
                return false;
            }

            return currentPosition.y < command.Target.y - JumpWallRecoveryBelowTargetTolerance;
        }

        /// <summary>
        /// Recovery input is neutral: no move, no jump and no hold, so the actor gets no steering
        /// or jump while recovering; ForceDropDown is left as it was.
        /// </summary>
        public static PlayerAutoPilotInputFrame ApplyJumpWallRecovery(
            PlayerAutoPilotInputFrame frame)
        {
            frame.HasMove = false;
            frame.Move = Vector2.zero;
            frame.Jump = false;
            frame.JumpHold = false;
            return frame;
        }

        /// <summary>
        /// For a Jump whose target is on the surface the actor stands on, the jump is replaced by a
        /// plain walk toward the target x; inside the 0.05 dead zone no move is sent.
        /// </summary>
        public static PlayerAutoPilotInputFrame ApplyGroundedSameSurfaceJumpApproach(
            PlayerAutoPilotInputFrame frame,
            PlayerAutoPilotPlatformCommand command,
            Vector2 currentPosition,
            bool isGroundedOnTargetSurface)
        {
            if (command.CommandType != PlayerAutoPilotPlatformCommandType.Jump ||
                !isGroundedOnTargetSurface)
            {
                return frame;
            }

            int direction = ResolveJumpDirection(command, currentPosition);
            frame.HasMove = direction != 0;
            frame.Move = new Vector2(direction, 0f);
            frame.Jump = false;
            frame.JumpHold = false;
            return frame;
        }

        /// <summary>
        /// Pure horizontal steering toward the landing X of an ordinary airborne jump.
        /// Wall-contact and special traversals keep their own steering.
        /// </summary>
        public static PlayerAutoPilotInputFrame ApplyOrdinaryAirborneEdgeLandingSteering(
            PlayerAutoPilotInputFrame frame,
            PlayerAutoPilotPlatformCommand command,
            Vector2 currentPosition,
            bool isGrounded,
            bool hasSpecialTraversalAuthority,
            bool hasLandingSteeringTarget,
            float landingSteeringTargetX)
        {
            // Wall-contact, special or unaimed jumps, grounded actors, missing steering targets
            // and non-finite x values all pass the frame through.
            if (command.CommandType != PlayerAutoPilotPlatformCommandType.Jump ||
                isGrounded ||
                hasSpecialTraversalAuthority ||
                !hasLandingSteeringTarget ||
                command.HasWallContactAnchor ||
                command.FacingDirection == 0 ||
                float.IsNaN(currentPosition.x) ||
                float.IsInfinity(currentPosition.x) ||
                float.IsNaN(landingSteeringTargetX) ||
                float.IsInfinity(landingSteeringTargetX))
            {
                return frame;
            }

            // Full-stick steering with a 0.05 dead zone while vertical input is kept. Example:
            // target x 3.0 from x 3.2 gives -1; from 3.03 gives 0, yet HasMove stays true so a
            // neutral x is sent.
            float deltaX = landingSteeringTargetX - currentPosition.x;
            float direction = Mathf.Abs(deltaX) < ElevatedWallClimbTakeoffAlignmentTolerance
                ? 0f
                : deltaX > 0f ? 1f : -1f;
            frame.HasMove = true;
            frame.Move = new Vector2(direction, frame.Move.y);
            return frame;
        }

        /// <summary>
        /// Checks whether a facing jump's target x sits just inside the near edge of the target
        /// surface, within one body reach. The near edge is MinX facing right and MaxX facing left,
        /// and overhang is measured from it along facing. Example: facing right, MinX 10, target x
        /// 10.4, radius 0.3, inset 0.1: reach 0.3 + 0.1 + 0.05 = 0.45 and overhang 0.4, so true.
        /// </summary>
        public static bool IsBodyTightApproachEdgeLanding(
            PlayerAutoPilotPlatformCommand command,
            float targetSurfaceMinX,
            float targetSurfaceMaxX,
            float characterRadius,
            float edgeInset)
        {
            if (command.CommandType != PlayerAutoPilotPlatformCommandType.Jump ||
                command.FacingDirection == 0 ||
                command.HasWallContactAnchor ||
                float.IsNaN(command.Target.x) ||
                float.IsInfinity(command.Target.x) ||
                float.IsNaN(targetSurfaceMinX) ||
                float.IsInfinity(targetSurfaceMinX) ||
                float.IsNaN(targetSurfaceMaxX) ||
                float.IsInfinity(targetSurfaceMaxX) ||
                float.IsNaN(characterRadius) ||
                float.IsInfinity(characterRadius) ||
                float.IsNaN(edgeInset) ||
                float.IsInfinity(edgeInset) ||
                targetSurfaceMaxX < targetSurfaceMinX)
            {
                return false;
            }

            int facingSign = command.FacingDirection > 0 ? 1 : -1;
            float nearEdge = facingSign > 0 ? targetSurfaceMinX : targetSurfaceMaxX;
            float overhang = (command.Target.x - nearEdge) * facingSign;
            // Radius is floored at 0.05 and inset at 0; the extra 0.05 at both ends widens the
            // accepted overhang to [-0.05, reach].
            float bodyReach = Mathf.Max(0.05f, characterRadius) + Mathf.Max(0f, edgeInset) + 0.05f;
            return overhang >= -0.05f && overhang <= bodyReach;
        }

        /// <summary>
        /// Closing-steer target X for a body-tight edge landing. None while the predicate fails.
        /// </summary>
        public static bool TryResolveBodyTightEdgeLandingSteeringTarget(
            PlayerAutoPilotPlatformCommand command,
            float targetSurfaceMinX,
            float targetSurfaceMaxX,
            float targetSurfaceY,
            bool targetSurfaceIsOneWay,
            float actorBottomY,
            float characterRadius,
            float edgeInset,
            out float steeringTargetX)
        {
            // The out value is 0 on every false return.
            steeringTargetX = 0f;
            if (!IsBodyTightApproachEdgeLanding(
                    command,
                    targetSurfaceMinX,
                    targetSurfaceMaxX,
                    characterRadius,
                    edgeInset) ||
                float.IsNaN(targetSurfaceY) ||
                float.IsInfinity(targetSurfaceY) ||
                float.IsNaN(actorBottomY) ||
                float.IsInfinity(actorBottomY))
            {
                return false;
            }

            int facingSign = command.FacingDirection > 0 ? 1 : -1;
            // The underfoot range keeps the whole body plus 0.05 on the surface; a surface
            // narrower than that gives no target. Example: surface 10 to 11 with radius 0.5 gives
            // 10.55 > 10.45, so false.
            float halfWidth = Mathf.Max(0.05f, characterRadius);
            float underfootMinX = targetSurfaceMinX + halfWidth + 0.05f;
            float underfootMaxX = targetSurfaceMaxX - halfWidth - 0.05f;
            if (underfootMinX > underfootMaxX)
            {
                return false;
            }

            // On a solid surface while the actor's bottom is less than the clearance above it, the
            // steer points two half-widths short of the near edge on the approach side. Example:
            // facing right, MinX 10, radius 0.3 gives steer x 9.4.
            if (!targetSurfaceIsOneWay &&
                actorBottomY < targetSurfaceY + ElevatedWallClimbClearance)
            {
                float flushNearEdge = facingSign > 0 ? targetSurfaceMinX : targetSurfaceMaxX;
                steeringTargetX = flushNearEdge - facingSign * halfWidth * 2f;
                return true;
            }

            // Once high enough, or on one-way surfaces, the steer goes past the target by one
            // half-width on solid surfaces or two on one-way ones, clamped to the underfoot range.
            // Example: solid, facing right, target 10.4, radius 0.3, surface 10 to 14: raw 10.7,
            // range [10.35, 13.65], so 10.7.
            float minForwardOverhang = targetSurfaceIsOneWay
                ? halfWidth * 2f
                : halfWidth;
            float rawTargetX = command.Target.x + facingSign * minForwardOverhang;
            steeringTargetX = Mathf.Clamp(rawTargetX, underfootMinX, underfootMaxX);
            return true;
        }

        /// <summary>
        /// Completes a same-surface Jump once the actor is within the arrive distance in x, floored
        /// at 0.05. Grounded arrival always completes; an airborne one completes only when physical
        /// landing is not required, the actor is not rising, and it is at most
        /// SameSurfaceJumpApproachMaxHeight above the target. A blocking wall traversal prevents
        /// completion in every case.
        /// </summary>
        public static bool ShouldAdvanceArrivedSameSurfaceJump(
            PlayerAutoPilotPlatformCommandType commandType,
            Vector2 currentPosition,
            Vector2 commandTarget,
            bool sharesTargetSurface,
            bool isGrounded,
            float verticalVelocity,
            float arriveDistance,
            bool hasBlockingWallTraversal,
            bool requiresPhysicalLanding = false)
        {
            if (commandType != PlayerAutoPilotPlatformCommandType.Jump ||
                !sharesTargetSurface ||
                hasBlockingWallTraversal ||
                Mathf.Abs(currentPosition.x - commandTarget.x) > Mathf.Max(0.05f, arriveDistance))
            {
                return false;
            }

            if (isGrounded)
            {
                return true;
            }

            if (requiresPhysicalLanding)
            {
                return false;
            }

            return verticalVelocity <= 0f &&
                IsLowAirborneSameSurfaceJumpCandidate(currentPosition, commandTarget, sharesTargetSurface);
        }

        public static bool ShouldBlockSameSurfaceJumpCompletionForWallTraversal(
            bool takeoffPending,
            bool wallContactTraversalActive,
            bool landingCommitActive,
            bool wallClimbActive,
            bool ceilingRetreatActive,
            bool wallRecoveryActive,
            bool isGrounded,
            float verticalVelocity,
            float actorBottomY,
            float commandTargetY)
        {
            // A landing commit counts as settled when airborne, nearly still vertically and within
            // 0.05 of the target height; then wall-contact, climb and commit states no longer
            // block. A pending takeoff, ceiling retreat or wall recovery blocks in all cases.
            bool settledLandingCommit = landingCommitActive &&
                !isGrounded &&
                Mathf.Abs(verticalVelocity) <= 0.05f &&
                Mathf.Abs(actorBottomY - commandTargetY) <= 0.05f;

            return takeoffPending ||
                ceilingRetreatActive ||
                wallRecoveryActive ||
                (!settledLandingCommit && (wallContactTraversalActive || landingCommitActive || wallClimbActive));
        }

        /// <summary>
        /// A grounded Fall on solid ground whose ground is more than the tolerance (floored at
        /// 0.05) below its target triggers a refresh. Example: ground y 1, target y 3, tolerance
        /// 0.5 gives 1.5 &lt; 3, so refresh.
        /// </summary>
        public static bool ShouldRefreshGroundedFallAfterUnexpectedLanding(
            PlayerAutoPilotPlatformCommandType commandType,
            bool isGrounded,
            bool isGroundOneWay,
            float currentGroundY,
            float commandTargetY,
            float verticalTolerance)
        {
            return commandType == PlayerAutoPilotPlatformCommandType.Fall &&
                isGrounded &&
                !isGroundOneWay &&
                currentGroundY + Mathf.Max(0.05f, verticalTolerance) < commandTargetY;
        }

        /// <summary>
        /// Arms a climb when a grounded, facing Jump meets a blocking elevated edge and its target
        /// is more than 0.25 above the actor.
        /// </summary>
        public static bool ShouldArmElevatedWallClimb(
            PlayerAutoPilotPlatformCommand command,
            Vector2 currentPosition,
            bool isGrounded,
            bool hasBlockingElevatedEdge)
        {
            return command.CommandType == PlayerAutoPilotPlatformCommandType.Jump &&
                isGrounded &&
                hasBlockingElevatedEdge &&
                command.FacingDirection != 0 &&
                command.Target.y > currentPosition.y + JumpWallRecoveryBelowTargetTolerance;
        }

        /// <summary>
        /// Pure trigger predicate for explicit elevated wall-contact jumps that use the
        /// cached neighbor surface instead of a precomputed blocking-edge detection.
        /// </summary>
        public static bool ShouldPrepareElevatedWallClimbTakeoff(
            PlayerAutoPilotPlatformCommand command,
            Vector2 currentPosition,
            bool isGrounded,
            bool hasAdjacentElevatedSurface,
            float sourceFacingEdgeX,
            float actorHalfWidth)
        {
            if (command.CommandType != PlayerAutoPilotPlatformCommandType.Jump ||
                !isGrounded ||
                !hasAdjacentElevatedSurface ||
                command.FacingDirection == 0)
            {
                return false;
            }

            // The safe takeoff x lies back from the source's facing edge by half-width plus
            // clearance, and preparation is needed only while the actor is past it on the wall
            // side. Example: facing right, edge 10, half-width 0.5 gives safe x 9.1, so an actor
            // at 9.5 needs preparation.
            float safeTakeoffX = ResolveElevatedWallClimbSafeTakeoffX(
                sourceFacingEdgeX,
                command.FacingDirection,
                actorHalfWidth);
            return !IsSafeElevatedWallClimbTakeoffPosition(
                currentPosition,
                command.FacingDirection,
                safeTakeoffX);
        }

        /// <summary>
        /// The signed offset from actor to safe x, measured along facing, must lie in [0, band];
        /// outside it the grounded retry needs realignment. Example: facing right, safe x 9.1, band
        /// 0.4: actor 9.0 gives 0.1, aligned; actor 9.3 gives -0.2 and actor 8.5 gives 0.6, both
        /// need alignment.
        /// </summary>
        public static bool ShouldAlignGroundedExplicitWallTraversalRetry(
            PlayerAutoPilotPlatformCommand command,
            bool wallContactTraversalActive,
            bool matchesTakeoffAnchor,
            bool isGrounded,
            float currentX,
            float safeTakeoffX,
            float safeSideBandWidth = ElevatedWallClimbClearance)
        {
            if (command.CommandType != PlayerAutoPilotPlatformCommandType.Jump ||
                command.FacingDirection == 0 ||
                !command.HasWallContactAnchor ||
                !wallContactTraversalActive ||
                !matchesTakeoffAnchor ||
                !isGrounded)
            {
                return false;
            }

            int direction = command.FacingDirection > 0 ? 1 : -1;
            float signedOffset = (safeTakeoffX - currentX) * direction;
            return signedOffset < -0.001f ||
                signedOffset > Mathf.Max(0f, safeSideBandWidth) + 0.001f;
        }

        /// <summary>
        /// The alignment point is the middle of the safe-side band, half a band behind the safe x.
        /// Example: safe x 9.1, facing right, band 0.4 gives 8.9; with facing 0 the safe x itself
        /// is returned.
        /// </summary>
        public static float ResolveGroundedExplicitWallTraversalRetryAlignmentX(
            float safeTakeoffX,
            int facingDirection,
            float safeSideBandWidth = ElevatedWallClimbClearance)
        {
            int direction = facingDirection > 0 ? 1 : facingDirection < 0 ? -1 : 0;
            return safeTakeoffX - direction * Mathf.Max(0f, safeSideBandWidth) * 0.5f;
        }

        /// <summary>
        /// Detects a fresh grounded retry that must settle onto the aligned anchor
        /// before its jump is issued. Later frames remain owned by the shared
        /// settle/release helpers rather than drifting through this predicate.
        /// </summary>
        public static bool ShouldStartGroundedExplicitWallTraversalRetrySettle(
            PlayerAutoPilotPlatformCommand command,
            bool wallContactTraversalActive,
            bool matchesTakeoffAnchor,
            bool isGrounded,
            bool takeoffIssued,
            float currentX,
            float safeTakeoffX,
            float safeSideBandWidth = ElevatedWallClimbClearance)
        {
            // Adds only the takeoff-issued check to the alignment test, so no settle starts after
            // the jump has already been sent.
            return !takeoffIssued &&
                ShouldAlignGroundedExplicitWallTraversalRetry(
                    command,
                    wallContactTraversalActive,
                    matchesTakeoffAnchor,
                    isGrounded,
                    currentX,
                    safeTakeoffX,
                    safeSideBandWidth);
        }

        /// <summary>
        /// Releases the retry jump when grounded, not yet issued, with a previous x sample, and
        /// within half a band of the band midpoint. It also needs either an actor that was nearly
        /// still between samples, or a move from the wall side back into the band this frame.
        /// Example: safe 9.1, facing right, band 0.4: midpoint 8.9, accepted within 0.2; previous
        /// 9.3 (offset -0.2) and current 9.05 (offset 0.05) count as a crossing.
        /// </summary>
        public static bool ShouldReleaseGroundedExplicitWallTraversalRetryTakeoff(
            bool settleActive,
            bool takeoffIssued,
            bool isGrounded,
            int facingDirection,
            float currentX,
            float previousX,
            bool hasPreviousX,
            float safeTakeoffX,
            float safeSideBandWidth,
            float horizontalStabilityEpsilon)
        {
            if (!settleActive || takeoffIssued || !isGrounded || !hasPreviousX || facingDirection == 0)
            {
                return false;
            }

            float alignmentTargetX = ResolveGroundedExplicitWallTraversalRetryAlignmentX(
                safeTakeoffX,
                facingDirection,
                safeSideBandWidth);
            float acceptedMouthProximity = Mathf.Max(0f, safeSideBandWidth) * 0.5f;
            bool aligned = Mathf.Abs(currentX - alignmentTargetX) <= acceptedMouthProximity + 0.001f;
            bool stable = Mathf.Abs(currentX - previousX) <= Mathf.Max(0f, horizontalStabilityEpsilon) + 0.001f;
            int direction = facingDirection > 0 ? 1 : -1;
            float previousSignedOffset = (safeTakeoffX - previousX) * direction;
            float currentSignedOffset = (safeTakeoffX - currentX) * direction;
            bool projectedWallContactCrossing =
                previousSignedOffset < -0.001f &&
                currentSignedOffset >= -0.001f &&
                currentSignedOffset <= Mathf.Max(0f, safeSideBandWidth) + 0.001f;
            return aligned && (stable || projectedWallContactCrossing);
        }

        /// <summary>
        /// While grounded, a settle in progress or an issued takeoff blocks another retry takeoff;
        /// airborne actors are never blocked here.
        /// </summary>
        public static bool ShouldBlockGroundedExplicitWallTraversalRetryTakeoff(
            bool settleActive,
            bool takeoffIssued,
            bool isGrounded)
        {
            return isGrounded && (settleActive || takeoffIssued);
        }

        /// <summary>
        /// The issued flag may be cleared once the actor has left the ground or the jump state has
        /// ended.
        /// </summary>
        public static bool ShouldClearGroundedExplicitWallTraversalRetryTakeoffIssued(
            bool takeoffIssued,
            bool isGrounded,
            bool jumpStateActive)
        {
            return takeoffIssued && (!isGrounded || !jumpStateActive);
        }

        /// <summary>
        /// Sends the retry takeoff as a full move along facing with jump and hold pressed; non-Jump
        /// or unaimed commands pass through.
        /// </summary>
        public static PlayerAutoPilotInputFrame ApplyGroundedExplicitWallTraversalRetryTakeoff(
            PlayerAutoPilotInputFrame frame,
            PlayerAutoPilotPlatformCommand command)
        {
            if (command.CommandType != PlayerAutoPilotPlatformCommandType.Jump ||
                command.FacingDirection == 0)
            {
                return frame;
            }

            int direction = command.FacingDirection > 0 ? 1 : -1;
            frame.HasMove = true;
            frame.Move = new Vector2(direction, 0f);
            frame.Jump = true;
            frame.JumpHold = true;
            return frame;
        }

        /// <summary>
        /// After issue, movement and new presses are cleared but hold stays pressed, so the jump
        /// already sent keeps its hold without a second press.
        /// </summary>
        public static PlayerAutoPilotInputFrame ApplyGroundedExplicitWallTraversalRetryTakeoffIssuedGate(
            PlayerAutoPilotInputFrame frame)
        {
            frame.HasMove = false;
            frame.Move = Vector2.zero;
            frame.Jump = false;
            frame.JumpHold = true;
            return frame;
        }

        /// <summary>
        /// The out value is always the command's wall contact x, but it counts as valid only for a
        /// facing Jump with the anchor flag set and a finite x.
        /// </summary>
        public static bool TryResolveExplicitWallContactAnchor(
            PlayerAutoPilotPlatformCommand command,
            out float wallContactX)
        {
            wallContactX = command.WallContactX;
            return command.CommandType == PlayerAutoPilotPlatformCommandType.Jump &&
                command.FacingDirection != 0 &&
                command.HasWallContactAnchor &&
                !float.IsNaN(wallContactX) &&
                !float.IsInfinity(wallContactX);
        }

        /// <summary>
        /// Example: facing left, edge 4, half-width 0.5 gives 4 + 0.9 = 4.9; a negative half-width
        /// counts as 0 and facing 0 returns the edge itself.
        /// </summary>
        public static float ResolveElevatedWallClimbSafeTakeoffX(
            float sourceFacingEdgeX,
            int facingDirection,
            float actorHalfWidth)
        {
            if (facingDirection == 0)
            {
                return sourceFacingEdgeX;
            }

            return sourceFacingEdgeX -
                (facingDirection > 0 ? 1f : -1f) *
                (Mathf.Max(0f, actorHalfWidth) + ElevatedWallClimbClearance);
        }

        /// <summary>
        /// The safe side faces away from the wall: at or left of safe x when facing right, at or
        /// right of it when facing left; the tolerance extends it toward the wall. Facing 0 is
        /// never safe.
        /// </summary>
        public static bool IsSafeElevatedWallClimbTakeoffPosition(
            Vector2 currentPosition,
            int facingDirection,
            float safeTakeoffX,
            float directionalTolerance = 0f)
        {
            if (facingDirection == 0)
            {
                return false;
            }

            float tolerance = Mathf.Max(0f, directionalTolerance);
            if (facingDirection < 0)
            {
                return currentPosition.x >= safeTakeoffX - tolerance;
            }

            return currentPosition.x <= safeTakeoffX + tolerance;
        }

        /// <summary>
        /// Waits while airborne or while on the wall side of the takeoff x, with no tolerance.
        /// </summary>
        public static bool ShouldWaitForElevatedWallClimbTakeoff(
            Vector2 currentPosition,
            int facingDirection,
            float safeTakeoffX,
            bool isGrounded)
        {
            return !isGrounded || !IsSafeElevatedWallClimbTakeoffPosition(
                currentPosition,
                facingDirection,
                safeTakeoffX,
                directionalTolerance: 0f);
        }

        /// <summary>
        /// The anchor is kept while the next command's target is within 0.1 of the anchored one,
        /// compared as squared length against 0.01.
        /// </summary>
        public static bool ShouldPreserveElevatedWallClimbTakeoffAnchor(
            bool anchorActive,
            Vector2 anchoredCommandTarget,
            Vector2 nextCommandTarget)
        {
            return anchorActive &&
                (anchoredCommandTarget - nextCommandTarget).sqrMagnitude <= 0.01f;
        }

        /// <summary>
        /// Command-plan safe side: same jump rail, destination, facing, and authored wall contact.
        /// </summary>
        public static bool ShouldPreserveElevatedWallClimbTakeoffAnchor(
            bool anchorActive,
            PlayerAutoPilotPlatformCommand anchoredCommand,
            PlayerAutoPilotPlatformCommand nextCommand)
        {
            return anchorActive &&
                IsSameJumpTraversalCommand(anchoredCommand, nextCommand);
        }

        /// <summary>
        /// Matches need two Jumps with targets within 0.1, equal facing and equal anchor flags;
        /// anchored ones also need approximately equal wall contact x. Non-Jump commands never
        /// match, even when identical.
        /// </summary>
        public static bool IsSameJumpTraversalCommand(
            PlayerAutoPilotPlatformCommand left,
            PlayerAutoPilotPlatformCommand right)
        {
            if (left.CommandType != PlayerAutoPilotPlatformCommandType.Jump ||
                right.CommandType != PlayerAutoPilotPlatformCommandType.Jump ||
                (left.Target - right.Target).sqrMagnitude > 0.01f ||
                left.FacingDirection != right.FacingDirection ||
                left.HasWallContactAnchor != right.HasWallContactAnchor)
            {
                return false;
            }

            return !left.HasWallContactAnchor ||
                Mathf.Approximately(left.WallContactX, right.WallContactX);
        }

        /// <summary>
        /// Deviation threshold can misclassify a stable approach as deviated while the strict takeoff
        /// safety window still says the actor has not crossed the wall side yet. Keep that safe side.
        /// </summary>
        public static bool ShouldPreserveElevatedWallClimbTakeoffAnchorAfterJumpStall(
            bool anchorActive,
            Vector2 anchoredCommandTarget,
            Vector2 stalledCommandTarget,
            bool landingCommitActive)
        {
            // An active landing commit ends anchor preservation after a stall; otherwise the
            // target-only rule applies.
            return !landingCommitActive && ShouldPreserveElevatedWallClimbTakeoffAnchor(
                anchorActive,
                anchoredCommandTarget,
                stalledCommandTarget);
        }

        public static bool ShouldPreserveElevatedWallClimbTakeoffAnchorAfterJumpStall(
            bool anchorActive,
            PlayerAutoPilotPlatformCommand anchoredCommand,
            PlayerAutoPilotPlatformCommand stalledCommand,
            bool landingCommitActive)
        {
            // Same landing-commit gate as the target overload, but the match uses the full jump
            // traversal comparison.
            return !landingCommitActive && ShouldPreserveElevatedWallClimbTakeoffAnchor(
                anchorActive,
                anchoredCommand,
                stalledCommand);
        }

        /// <summary>
        /// Moves opposite to facing, away from the wall, with jump and hold cleared; moving away
        /// from the wall is what brings an actor past the safe takeoff x back to the safe side.
        /// </summary>
        public static PlayerAutoPilotInputFrame ApplyElevatedWallClimbTakeoffPreparation(
            PlayerAutoPilotInputFrame frame,
            PlayerAutoPilotPlatformCommand command)
        {
            if (command.CommandType != PlayerAutoPilotPlatformCommandType.Jump ||
                command.FacingDirection == 0)
            {
                return frame;
            }

            frame.HasMove = true;
            frame.Move = new Vector2(command.FacingDirection > 0 ? -1f : 1f, 0f);
            frame.Jump = false;
            frame.JumpHold = false;
            return frame;
        }

        public static PlayerAutoPilotInputFrame ApplyPendingElevatedWallClimbTakeoff(
            PlayerAutoPilotInputFrame frame,
            PlayerAutoPilotPlatformCommand command,
            Vector2 currentPosition,
            float safeTakeoffX)
        {
            if (command.CommandType != PlayerAutoPilotPlatformCommandType.Jump ||
                command.FacingDirection == 0)
            {
                return frame;
            }

            // Unlike the preparation overlay, movement stops once the actor is on the safe side;
            // until then it backs away from the wall. Example: facing right, safe x 9.1: actor 9.5
            // moves -1, actor 9.1 stops.
            int direction = IsSafeElevatedWallClimbTakeoffPosition(
                currentPosition,
                command.FacingDirection,
                safeTakeoffX)
                ? 0
                : command.FacingDirection > 0 ? -1 : 1;

            frame.HasMove = direction != 0;
            frame.Move = new Vector2(direction, 0f);
            frame.Jump = false;
            frame.JumpHold = false;
            return frame;
        }

        /// <summary>
        /// A pending takeoff is cleared once the actor is airborne with a matching anchor and the
        /// pending frame is fully neutral, with no move, jump, hold or drop.
        /// </summary>
        public static bool ShouldClearAirborneMatchingJumpWallTakeoffPending(
            bool takeoffPending,
            bool isGrounded,
            bool hasMatchingTakeoffAnchor,
            PlayerAutoPilotInputFrame pendingFrame)
        {
            return takeoffPending &&
                !isGrounded &&
                hasMatchingTakeoffAnchor &&
                !pendingFrame.HasMove &&
                !pendingFrame.Jump &&
                !pendingFrame.JumpHold &&
                !pendingFrame.ForceDropDown;
        }

        public static PlayerAutoPilotInputFrame ApplyElevatedWallClimbTakeoffAlignment(
            PlayerAutoPilotInputFrame frame,
            Vector2 currentPosition,
            float safeTakeoffX,
            float alignmentTolerance)
        {
            // Steers toward the safe takeoff x and stops inside the tolerance, with negative
            // tolerance counted as 0; jump and hold are cleared.
            float deltaX = safeTakeoffX - currentPosition.x;
            int direction = Mathf.Abs(deltaX) <= Mathf.Max(0f, alignmentTolerance)
                ? 0
                : deltaX > 0f ? 1 : -1;
            frame.HasMove = direction != 0;
            frame.Move = new Vector2(direction, 0f);
            frame.Jump = false;
            frame.JumpHold = false;
            return frame;
        }

        /// <summary>
        /// Holds a latched airborne wall jump at the anchored wall side, optionally stopping
        /// the horizontal input once the short wall matches the anchor.
        /// </summary>
        public static PlayerAutoPilotInputFrame ApplyLatchedWallTraversalAirJumpAlignment(
            PlayerAutoPilotInputFrame frame,
            Vector2 currentPosition,
            float safeTakeoffX,
            bool shortWallMatchesAnchor)
        {
            // Alignment uses the 0.05 tolerance; a matching short wall then zeroes x, while
            // HasMove and JumpHold are forced on so the airborne jump keeps its hold.
            frame = ApplyElevatedWallClimbTakeoffAlignment(
                frame,
                currentPosition,
                safeTakeoffX,
                ElevatedWallClimbTakeoffAlignmentTolerance);
            if (shortWallMatchesAnchor)
            {
                frame.Move.x = 0f;
            }

            frame.HasMove = true;
            frame.JumpHold = true;
            return frame;
        }

        /// <summary>
        /// Steering for an accepted wall traversal jump, in three phases. After the wall jump is
        /// issued, it steers to the target x with a 0.4 dead zone and releases jump and hold.
        /// Before that, while the actor's bottom is below target y plus clearance, only hold is
        /// kept and the move is left as it was. Once high enough, it steers to the target x while
        /// still holding.
        /// </summary>
        public static PlayerAutoPilotInputFrame ApplyAcceptedWallTraversalAirJumpSteering(
            PlayerAutoPilotInputFrame frame,
            PlayerAutoPilotPlatformCommand command,
            Vector2 currentPosition,
            float actorBottomY,
            bool wallJumpIssued)
        {
            if (command.CommandType != PlayerAutoPilotPlatformCommandType.Jump ||
                command.FacingDirection == 0)
            {
                return frame;
            }

            if (wallJumpIssued)
            {
                float deltaX = command.Target.x - currentPosition.x;
                int direction = Mathf.Abs(deltaX) <= ElevatedWallClimbClearance
                    ? 0
                    : deltaX > 0f ? 1 : -1;
                frame.HasMove = true;
                frame.Move = new Vector2(direction, 0f);
                frame.Jump = false;
                frame.JumpHold = false;
                return frame;
            }

            float requiredBottomY = command.Target.y + ElevatedWallClimbClearance;
            // Mathf.Approximately stops a bottom equal to the required height within float error
            // from counting as below. Example: target y 3 gives required 3.4, so a bottom of 3.2
            // keeps holding.
            if (actorBottomY < requiredBottomY &&
                !Mathf.Approximately(actorBottomY, requiredBottomY))
            {
                frame.Jump = false;
                frame.JumpHold = true;
                return frame;
            }

            float forwardDeltaX = command.Target.x - currentPosition.x;
            int forwardDirection = Mathf.Abs(forwardDeltaX) <= ElevatedWallClimbClearance
                ? 0
                : forwardDeltaX > 0f ? 1 : -1;
            frame.HasMove = true;
            frame.Move = new Vector2(forwardDirection, 0f);
            frame.Jump = false;
            frame.JumpHold = true;
            return frame;
        }

        /// <summary>
        /// Chasing the wall contact happens before the wall jump, once the contact matches or the
        /// actor has slowed to the apex threshold, with a negative threshold counted as 0.
        /// </summary>
        public static bool ShouldChaseAcceptedWallTraversalContact(
            bool acceptedWallTraversalActive,
            bool wallJumpIssued,
            bool matchedWallContact,
            float verticalVelocity,
            float apexVelocityThreshold)
        {
            return acceptedWallTraversalActive &&
                !wallJumpIssued &&
                (matchedWallContact || verticalVelocity <= Mathf.Max(0f, apexVelocityThreshold));
        }

        /// <summary>
        /// The wall jump is pressed only while wall-sliding, not touching a ceiling, and not
        /// already issued.
        /// </summary>
        public static bool ShouldPressAcceptedWallTraversalWallJump(
            bool acceptedWallTraversalActive,
            bool wallSlideStateActive,
            bool wallJumpIssued,
            bool isTouchingCeiling)
        {
            return acceptedWallTraversalActive &&
                wallSlideStateActive &&
                !wallJumpIssued &&
                !isTouchingCeiling;
        }

        /// <summary>
        /// Pure same-side adjacency predicate for elevated wall-contact routes.
        /// The target surface counts as a contact neighbor when it lies higher than the source
        /// by more than the vertical tolerance and the gap between the source's facing edge and
        /// the target's near edge is within edge-gap tolerance.
        /// </summary>
        public static bool IsAdjacentElevatedSurfaceTransition(
            PlatformSurfaceSegment sourceSurface,
            PlatformSurfaceSegment targetSurface,
            int facingDirection,
            float verticalTolerance,
            float edgeGapTolerance)
        {
            // Example: facing right, source MaxX 10 and target MinX 10.1 with gap tolerance 0.2
            // count as adjacent if the target is higher by more than the vertical tolerance. The
            // absolute gap also accepts overlap, such as target MinX 9.9.
            if (sourceSurface == null ||
                targetSurface == null ||
                facingDirection == 0 ||
                targetSurface.Y <= sourceSurface.Y + verticalTolerance)
            {
                return false;
            }

            float facingStartGap = facingDirection > 0
                ? targetSurface.MinX - sourceSurface.MaxX
                : sourceSurface.MinX - targetSurface.MaxX;
            return Mathf.Abs(facingStartGap) <= edgeGapTolerance;
        }

        /// <summary>
        /// Pure far-edge alignment predicate for neighbor re-target.
        /// Returns true when the target's far edge (MaxX for Right, MinX for Left) lines up
        /// with the source's edge on the same side within edge-gap tolerance.
        /// </summary>
        public static bool IsWallAlignedElevatedSurfaceTransition(
            PlatformSurfaceSegment sourceSurface,
            PlatformSurfaceSegment targetSurface,
            int facingDirection,
            float verticalTolerance,
            float edgeGapTolerance)
        {
            if (sourceSurface == null ||
                targetSurface == null ||
                facingDirection == 0 ||
                targetSurface.Y <= sourceSurface.Y + verticalTolerance)
            {
                return false;
            }

            // Example: facing left, source MinX 2 and target MinX 2.1 with tolerance 0.2 give a
            // gap of -0.1, so aligned.
            float farEdgeGap = facingDirection > 0
                ? targetSurface.MaxX - sourceSurface.MaxX
                : sourceSurface.MinX - targetSurface.MinX;
            bool aligned = Mathf.Abs(farEdgeGap) <= edgeGapTolerance;
            return aligned;
        }

        /// <summary>
        /// True when actor x is within tolerance of the surface's edge in the facing direction; a
        /// null surface, facing 0 or negative tolerance gives false.
        /// </summary>
        public static bool IsNearFacingSurfaceEdge(
            PlatformSurfaceSegment surface,
            float actorX,
            int facingDirection,
            float edgeProximityTolerance)
        {
            if (surface == null || facingDirection == 0 || edgeProximityTolerance < 0f)
            {
                return false;
            }

            float facingEdgeX = facingDirection > 0 ? surface.MaxX : surface.MinX;
            return Mathf.Abs(actorX - facingEdgeX) <= edgeProximityTolerance;
        }

        /// <summary>
        /// Keeps wall-contact engagement while a wall is detected during an active traversal;
        /// with a takeoff anchor the detected wall must match the expected wall.
        /// </summary>
        public static bool ShouldMaintainElevatedWallContact(
            bool wallContactTraversalActive,
            bool wallDetected,
            bool hasTakeoffAnchor,
            float detectedWallX,
            float expectedWallX,
            float wallMatchTolerance = ElevatedWallClimbClearance)
        {
            // An inactive traversal or a missing wall ends contact before any anchor test.
            if (!wallContactTraversalActive || !wallDetected)
            {
                return false;
            }

            // No takeoff anchor: engagement is binary
            if (!hasTakeoffAnchor)
            {
                return true;
            }

            // Validate inputs
            if (float.IsNaN(detectedWallX) || float.IsInfinity(detectedWallX) ||
                float.IsNaN(expectedWallX) || float.IsInfinity(expectedWallX) ||
                float.IsNaN(wallMatchTolerance) || float.IsInfinity(wallMatchTolerance) ||
                wallMatchTolerance < 0f)
            {
                return false;
            }

            // With anchor, detected wall must match the expected wall surface
            return Mathf.Abs(detectedWallX - expectedWallX) <= wallMatchTolerance;
        }

        /// <summary>
        /// Horizontal steering during an active climb for a facing Jump; HasMove is always set.
        /// Priority: a landing commit steers to the target x with a 0.4 dead zone and clears jump
        /// and hold; then a bottom risen above target plus clearance moves forward; then held wall
        /// contact presses into the wall; then the anchor band logic; otherwise neutral. Outside
        /// the commit branch, jump flags and vertical input are kept.
        /// </summary>
        public static PlayerAutoPilotInputFrame ApplyElevatedWallClimbSteering(
            PlayerAutoPilotInputFrame frame,
            PlayerAutoPilotPlatformCommand command,
            bool wallClimbActive,
            Vector2 currentPosition,
            float actorBottomY,
            bool hasTakeoffAnchor = false,
            float safeTakeoffX = 0f,
            bool maintainWallContact = false,
            bool landingCommitActive = false,
            bool allowSafeSideApproach = true)
        {
            if (command.CommandType != PlayerAutoPilotPlatformCommandType.Jump ||
                !wallClimbActive ||
                command.FacingDirection == 0)
            {
                return frame;
            }

            frame.HasMove = true;
            if (landingCommitActive)
            {
                float deltaX = command.Target.x - currentPosition.x;
                float direction = Mathf.Abs(deltaX) <= ElevatedWallClimbClearance
                    ? 0f
                    : deltaX > 0f ? 1f : -1f;
                frame.Jump = false;
                frame.JumpHold = false;
                frame.Move = new Vector2(direction, 0f);
                return frame;
            }

            float moveX;
            if (actorBottomY >= command.Target.y + ElevatedWallClimbClearance)
            {
                // Already at or above the upper surface: move onto it.
                moveX = command.FacingDirection > 0 ? 1f : -1f;
            }
            else if (maintainWallContact)
            {
                // Keep pressing into the wall rather than retreat or neutral-stall.
                moveX = command.FacingDirection > 0 ? 1f : -1f;
            }
            else if (hasTakeoffAnchor)
            {
                int direction = command.FacingDirection > 0 ? 1 : -1;
                // Example: facing right, safe x 9.1: actor 9.3 gives -0.2 < -0.05, retreat left;
                // actor 8.9 gives 0.2 within the band, neutral; actor 8.0 gives 1.1, approach
                // right when allowed.
                float signedSideOffset = (safeTakeoffX - currentPosition.x) * direction;
                if (signedSideOffset < -0.05f)
                {
                    // Overshot the wall side of the threshold: retreat away from the edge.
                    moveX = -direction;
                }
                else if (signedSideOffset <= ElevatedWallClimbClearance)
                {
                    // Within the safe band: hold neutral so the actor is not carried
                    // past the safe takeoff threshold.
                    moveX = 0f;
                }
                else if (allowSafeSideApproach)
                {
                    // Beyond the far side of the threshold: approach it.
                    moveX = direction;
                }
                else
                {
                    moveX = 0f;
                }
            }
            else
            {
                // Callers without a safe-takeoff anchor keep neutral behavior.
                moveX = 0f;
            }

            frame.Move = new Vector2(moveX, frame.Move.y);
            return frame;
        }

        /// <summary>
        /// A commit already active stays active; otherwise it latches when an active wall traversal
        /// jump's actor bottom reaches target y plus 0.4.
        /// </summary>
        public static bool ShouldLatchWallTraversalLandingCommit(
            PlayerAutoPilotPlatformCommand command,
            bool wallContactTraversalActive,
            bool landingCommitActive,
            float actorBottomY)
        {
            if (landingCommitActive)
            {
                return true;
            }

            return wallContactTraversalActive &&
                command.CommandType == PlayerAutoPilotPlatformCommandType.Jump &&
                command.FacingDirection != 0 &&
                actorBottomY >= command.Target.y + ElevatedWallClimbClearance;
        }

        /// <summary>
        /// Example: target y 2 and actor y 3.5 give 1.5 within [0, 2], a candidate; an actor below
        /// the target is never one.
        /// </summary>
        public static bool IsLowAirborneSameSurfaceJumpCandidate(
            Vector2 currentPosition,
            Vector2 commandTarget,
            bool sharesTargetSurface)
        {
            float heightAboveTarget = currentPosition.y - commandTarget.y;
            return sharesTargetSurface &&
                heightAboveTarget >= 0f &&
                heightAboveTarget <= SameSurfaceJumpApproachMaxHeight;
        }

        /// <summary>
        /// Retreat starts when a climbing, airborne jump hits a ceiling while its bottom is still
        /// more than 0.25 below the target.
        /// </summary>
        public static bool ShouldStartElevatedWallCeilingRetreat(
            PlayerAutoPilotPlatformCommand command,
            bool allowTraversalRecovery,
            bool wallClimbActive,
            bool isGrounded,
            bool isTouchingCeiling,
            float actorBottomY)
        {
            return allowTraversalRecovery &&
                wallClimbActive &&
                command.CommandType == PlayerAutoPilotPlatformCommandType.Jump &&
                command.FacingDirection != 0 &&
                !isGrounded &&
                isTouchingCeiling &&
                actorBottomY < command.Target.y - JumpWallRecoveryBelowTargetTolerance;
        }

        /// <summary>
        /// The climb is kept during ceiling retreat, while within the max x distance of the target,
        /// or, with an anchor, while inside the takeoff band.
        /// </summary>
        public static bool ShouldKeepElevatedWallClimb(
            PlayerAutoPilotPlatformCommand command,
            Vector2 currentPosition,
            bool ceilingRetreatActive,
            float maxHorizontalDistance,
            bool hasTakeoffAnchor = false,
            float sourceFacingEdgeX = 0f,
            float safeTakeoffX = 0f)
        {
            if (ceilingRetreatActive)
            {
                return true;
            }

            if (command.CommandType == PlayerAutoPilotPlatformCommandType.Jump &&
                command.FacingDirection != 0 &&
                Mathf.Abs(command.Target.x - currentPosition.x) <= maxHorizontalDistance)
            {
                return true;
            }

            return hasTakeoffAnchor &&
                IsWithinElevatedWallClimbTakeoffBand(
                    command,
                    currentPosition,
                    sourceFacingEdgeX,
                    safeTakeoffX);
        }

        public static bool IsWithinElevatedWallClimbTakeoffBand(
            PlayerAutoPilotPlatformCommand command,
            Vector2 currentPosition,
            float sourceFacingEdgeX,
            float safeTakeoffX,
            float tolerance = ElevatedWallClimbClearance)
        {
            if (command.CommandType != PlayerAutoPilotPlatformCommandType.Jump ||
                command.FacingDirection == 0 ||
                tolerance < 0f)
            {
                return false;
            }

            // The band spans the lowest to highest of safe x, source edge and target x, widened by
            // tolerance. Example: 9.1, 10 and 10.5 with 0.4 give [8.7, 10.9].
            float minimum = Mathf.Min(safeTakeoffX, Mathf.Min(sourceFacingEdgeX, command.Target.x)) -
                tolerance;
            float maximum = Mathf.Max(safeTakeoffX, Mathf.Max(sourceFacingEdgeX, command.Target.x)) +
                tolerance;
            return currentPosition.x >= minimum && currentPosition.x <= maximum;
        }

        /// <summary>
        /// An ordinary one-way landing, pending takeoff or ceiling retreat always suppresses the
        /// refresh; wall recovery or an airborne climb suppresses it unless a landing commit has
        /// settled, meaning airborne with |vy| &lt;= 0.05. Unlike the same-surface completion
        /// block, this settle test ignores target height.
        /// </summary>
        public static bool ShouldSuppressJumpTraversalRefresh(
            bool wallClimbActive,
            bool isGrounded,
            bool ceilingRetreatActive,
            bool wallRecoveryActive,
            bool takeoffPending = false,
            bool groundedRetryActive = false,
            bool landingCommitActive = false,
            float verticalVelocity = 0f,
            bool ordinaryOneWayLandingActive = false)
        {
            bool settledLandingCommit = landingCommitActive &&
                !isGrounded &&
                Mathf.Abs(verticalVelocity) <= 0.05f;

            return ordinaryOneWayLandingActive ||
                takeoffPending ||
                ceilingRetreatActive ||
                (!settledLandingCommit && (wallRecoveryActive || (wallClimbActive && !isGrounded)));
        }

        /// <summary>
        /// Countdown: in the air state before the apex wait has started it reloads the full wait;
        /// every other call counts down by one, floored at 0. Example: a wait of 6 gives 6, then 5,
        /// 4 and so on to 0.
        /// </summary>
        public static int ResolveLatchedWallTraversalAirJumpWaitFrames(
            bool isInAirState,
            bool apexWaitStarted,
            int currentFrames,
            int apexWaitFrames)
        {
            return isInAirState && !apexWaitStarted
                ? Mathf.Max(0, apexWaitFrames)
                : Mathf.Max(0, currentFrames - 1);
        }

        /// <summary>
        /// Retreat ends once the actor is airborne and clear of the ceiling; landing does not
        /// release it here.
        /// </summary>
        public static bool ShouldReleaseElevatedWallCeilingRetreat(
            bool retreatActive,
            bool isGrounded,
            bool isTouchingCeiling)
        {
            return retreatActive && !isGrounded && !isTouchingCeiling;
        }

        /// <summary>
        /// Refreshes are suppressed for the first maxSuppressedFrames retreat frames; for example a
        /// maximum of 3 suppresses frames 0, 1 and 2.
        /// </summary>
        public static bool ShouldSuppressElevatedWallCeilingRetreatRefresh(
            bool retreatActive,
            int retreatFrames,
            int maxSuppressedFrames)
        {
            return retreatActive && retreatFrames < Mathf.Max(0, maxSuppressedFrames);
        }

        public static PlayerAutoPilotInputFrame ApplyElevatedWallCeilingRetreat(
            PlayerAutoPilotInputFrame frame,
            PlayerAutoPilotPlatformCommand command,
            bool retreatActive,
            bool moveAwayFromCeiling,
            bool hasTakeoffAnchor,
            bool wallContactReached)
        {
            if (!retreatActive ||
                command.CommandType != PlayerAutoPilotPlatformCommandType.Jump ||
                command.FacingDirection == 0)
            {
                return frame;
            }

            int direction = command.FacingDirection > 0 ? 1 : -1;
            float moveX;
            // With an anchor and moveAwayFromCeiling, the actor keeps moving toward the wall until
            // contact is reached, then stops; without an anchor it moves away from the wall when
            // asked, else stays neutral. Jump and hold are released in every case.
            if (hasTakeoffAnchor && moveAwayFromCeiling)
            {
                moveX = wallContactReached ? 0f : direction;
            }
            else
            {
                moveX = moveAwayFromCeiling ? -direction : 0f;
            }
            frame.HasMove = true;
            frame.Move = new Vector2(moveX, 0f);
            frame.Jump = false;
            frame.JumpHold = false;
            return frame;
        }

        /// <summary>
        /// Builds a jump frame toward an elevated target: x moves toward the target with the 0.05
        /// dead zone, falling back on current facing and then on right, so it always moves;
        /// JumpHold is not set.
        /// </summary>
        public static PlayerAutoPilotInputFrame BuildElevatedTargetFallbackFrame(
            Vector2 currentPosition,
            Vector2 targetPosition,
            int currentFacingDirection)
        {
            PlayerAutoPilotInputFrame frame = PlayerAutoPilotInputFrame.Empty;
            int direction = ResolveDirection(targetPosition, currentPosition, currentFacingDirection);
            frame.HasMove = true;
            frame.Move = new Vector2(direction, 1f);
            frame.Jump = true;
            return frame;
        }

        public static bool IsArrivedPlatformPath(
            Platform2DPath path,
            Vector2 currentPosition,
            Vector2 resolvedTarget,
            float arriveDistance)
        {
            if (path == null || path.Status != PathStatus.Found)
            {
                return false;
            }

            // A path with pending commands is not arrived until it is complete; a path with no
            // commands is judged by distance alone.
            bool hasCommands = path.Commands != null && path.Commands.Count > 0;
            if (hasCommands && !path.IsComplete)
            {
                return false;
            }

            // Null or not-found paths were rejected above, so only distance to the resolved target
            // decides here.
            return Vector2.Distance(currentPosition, resolvedTarget) <= arriveDistance;
        }

        public static bool ShouldSuppressAttackFacingOverride(
            bool pathActive,
            bool arrivedCombatPlane)
        {
            // The attack facing override is suppressed while a path is active and the combat plane
            // has not been reached.
            return pathActive && !arrivedCombatPlane;
        }

        public static bool ShouldKeepArrivedCombatPlaneLock(
            Vector2 targetPosition,
            Vector2 resolvedTarget,
            float maxTargetDistance,
            float heightTolerance)
        {
            // The lock holds while the target stays within the height tolerance and the max x
            // distance of the resolved target.
            if (Mathf.Abs(targetPosition.y - resolvedTarget.y) > heightTolerance)
            {
                return false;
            }

            return Mathf.Abs(targetPosition.x - resolvedTarget.x) <= maxTargetDistance;
        }

        public static bool IsPlayerOnArrivedCombatPlane(
            Vector2 playerPosition,
            Vector2 resolvedTarget,
            float heightTolerance)
        {
            // Only height decides whether the player is on the combat plane; x is ignored.
            return Mathf.Abs(playerPosition.y - resolvedTarget.y) <= heightTolerance;
        }

        public static bool IsNavigablePathKind(PlatformPathCompletionKind completionKind)
        {
            // Observation and Arrival completions are navigable; any other kind is not.
            return completionKind == PlatformPathCompletionKind.Observation ||
                completionKind == PlatformPathCompletionKind.Arrival;
        }

        public static bool IsTargetSideNavigationFailure(PlatformPathFailureReason reason)
        {
            // These five reasons count as target-side failures; every other reason returns false.
            return reason == PlatformPathFailureReason.NoOneWayLandingBand ||
                reason == PlatformPathFailureReason.NoTargetLandingSpan ||
                reason == PlatformPathFailureReason.NoUsableFallPlanes ||
                reason == PlatformPathFailureReason.NoJumpClimb ||
                reason == PlatformPathFailureReason.NoFallAuthority;
        }

        public static bool ShouldArmBlockedWalkJump(
            bool isElevatedCombatTarget,
            bool isExitNavigation,
            int walkStallFrames,
            int stallThreshold)
        {
            // Elevated combat targets arm the jump at once; exit navigation arms it after at least
            // stallThreshold stalled walk frames; otherwise it stays unarmed.
            if (isElevatedCombatTarget)
            {
                return true;
            }

            return isExitNavigation && walkStallFrames >= stallThreshold;
        }

        public static bool ShouldContinueBlockedWalkJumpHold(
            PlayerAutoPilotPlatformCommandType commandType,
            int remainingHoldFrames)
        {
            // The jump hold continues only while still walking and with frames left.
            return commandType == PlayerAutoPilotPlatformCommandType.Walk &&
                remainingHoldFrames > 0;
        }

        /// <summary>
        /// Clears attack, skill and ultimate inputs and the attack facing override.
        /// </summary>
        public static PlayerAutoPilotInputFrame SuppressOffensiveInputs(PlayerAutoPilotInputFrame frame)
        {
            frame.PrimaryAttack = false;
            frame.SecondaryAttack = false;
            frame.Skill = false;
            frame.Ultimate = false;
            frame.HasAttackFacingOverride = false;
            frame.AttackFacingDirection = 0;
            return frame;
        }

        /// <summary>
        /// For a Walk, the jump is injected within targetDistance in x of the walk target, or when
        /// no traversal follows; other command types never inject it.
        /// </summary>
        public static bool ShouldInjectBlockedElevatedWalkJump(
            Vector2 currentPosition,
            PlayerAutoPilotPlatformCommand command,
            bool hasUpcomingTraversal,
            float targetDistance)
        {
            if (command.CommandType != PlayerAutoPilotPlatformCommandType.Walk)
            {
                return false;
            }

            if (Mathf.Abs(command.Target.x - currentPosition.x) <= targetDistance)
            {
                return true;
            }

            return !hasUpcomingTraversal;
        }

        /// <summary>
        /// Priority: walk target, combat target, then current facing, each target needing to clear
        /// the dead zone; 0 when all fail. Example: dead zone 0.2, walk delta 0.1 and combat delta
        /// -3 give -1.
        /// </summary>
        public static int ResolveBlockedElevatedWalkJumpDirection(
            Vector2 currentPosition,
            Vector2 walkTargetPosition,
            Vector2 combatTargetPosition,
            int currentFacingDirection,
            float deadZone)
        {
            float walkTargetDeltaX = walkTargetPosition.x - currentPosition.x;
            if (Mathf.Abs(walkTargetDeltaX) >= deadZone)
            {
                return walkTargetDeltaX > 0f ? 1 : -1;
            }

            float combatTargetDeltaX = combatTargetPosition.x - currentPosition.x;
            if (Mathf.Abs(combatTargetDeltaX) >= deadZone)
            {
                return combatTargetDeltaX > 0f ? 1 : -1;
            }

            if (currentFacingDirection > 0) return 1;
            if (currentFacingDirection < 0) return -1;
            return 0;
        }

        /// <summary>
        /// Order: command facing, horizontal velocity, next target, combat target, command target,
        /// with each candidate needing to clear the dead zone. Example: dead zone 0.1, velocity
        /// 0.05, no next target and combat delta 2 give 1.
        /// </summary>
        public static int ResolveTraversalDirection(
            Vector2 currentPosition,
            Vector2 commandTargetPosition,
            int commandFacingDirection,
            float horizontalVelocity,
            bool hasNextTarget,
            Vector2 nextTargetPosition,
            Vector2 combatTargetPosition,
            float deadZone)
        {
            if (commandFacingDirection > 0) return 1;
            if (commandFacingDirection < 0) return -1;

            if (Mathf.Abs(horizontalVelocity) >= deadZone)
            {
                return horizontalVelocity > 0f ? 1 : -1;
            }

            if (hasNextTarget)
            {
                float nextTargetDeltaX = nextTargetPosition.x - currentPosition.x;
                if (Mathf.Abs(nextTargetDeltaX) >= deadZone)
                {
                    return nextTargetDeltaX > 0f ? 1 : -1;
                }
            }

            float combatTargetDeltaX = combatTargetPosition.x - currentPosition.x;
            if (Mathf.Abs(combatTargetDeltaX) >= deadZone)
            {
                return combatTargetDeltaX > 0f ? 1 : -1;
            }

            float deltaX = commandTargetPosition.x - currentPosition.x;
            if (Mathf.Abs(deltaX) >= deadZone)
            {
                return deltaX > 0f ? 1 : -1;
            }

            return 0;
        }

        /// <summary>
        /// Used by BuildFrame for DropDown and other non-Walk, non-Jump, non-Fall types: explicit
        /// facing wins, else the target delta with the 0.05 dead zone.
        /// </summary>
        private static int ResolveDirection(
            PlayerAutoPilotPlatformCommand command,
            Vector2 currentPosition)
        {
            if (command.FacingDirection > 0)
            {
                return 1;
            }

            if (command.FacingDirection < 0)
            {
                return -1;
            }

            float deltaX = command.Target.x - currentPosition.x;
            if (Mathf.Abs(deltaX) < SettledOneWayLandingTolerance)
            {
                return 0;
            }

            if (!(deltaX > 0f))
            {
                return -1;
            }

            return 1;
        }

        /// <summary>
        /// Ignores facing and uses only the target delta, with the same rule as
        /// ResolveFallDirection.
        /// </summary>
        private static int ResolveJumpDirection(
            PlayerAutoPilotPlatformCommand command,
            Vector2 currentPosition)
        {
            float deltaX = command.Target.x - currentPosition.x;
            if (Mathf.Abs(deltaX) >= SettledOneWayLandingTolerance)
            {
                if (!(deltaX > 0f))
                {
                    return -1;
                }

                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Walk direction comes from the target delta only; facing is never read.
        /// </summary>
        private static int ResolveWalkDirection(
            PlayerAutoPilotPlatformCommand command,
            Vector2 currentPosition)
        {
            float deltaX = command.Target.x - currentPosition.x;
            if (Mathf.Abs(deltaX) < SettledOneWayLandingTolerance)
            {
                return 0;
            }

            return deltaX > 0f ? 1 : -1;
        }

        /// <summary>
        /// Jump, Fall and DropDown map one to one, and any other navigation type becomes Walk.
        /// </summary>
        public static PlayerAutoPilotPlatformCommandType ToPlatformCommandType(
            DALROVO.PlatformNavigation.PlatformNavigationCommandType commandType)
        {
            switch (commandType)
            {
                case DALROVO.PlatformNavigation.PlatformNavigationCommandType.Jump:
                    return PlayerAutoPilotPlatformCommandType.Jump;
                case DALROVO.PlatformNavigation.PlatformNavigationCommandType.Fall:
                    return PlayerAutoPilotPlatformCommandType.Fall;
                case DALROVO.PlatformNavigation.PlatformNavigationCommandType.DropDown:
                    return PlayerAutoPilotPlatformCommandType.DropDown;
                default:
                    return PlayerAutoPilotPlatformCommandType.Walk;
            }
        }

        /// <summary>
        /// Never returns 0: with the target inside the dead zone and a zero fallback, it picks
        /// right.
        /// </summary>
        private static int ResolveDirection(
            Vector2 targetPosition,
            Vector2 currentPosition,
            int fallbackDirection)
        {
            float deltaX = targetPosition.x - currentPosition.x;
            if (Mathf.Abs(deltaX) >= SettledOneWayLandingTolerance)
            {
                return deltaX > 0f ? 1 : -1;
            }

            if (fallbackDirection > 0) return 1;
            if (fallbackDirection < 0) return -1;
            return 1;
        }
    }
}
