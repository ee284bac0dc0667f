/*
 * Builds the per-frame decision context for the player autopilot and keeps the state around it: a
 * fixed-size ring buffer of diagnostic frames, the exit-door and arrived-combat-plane locks, and
 * helpers that look ahead in the pathfinder's command list. BuildContext gathers health, cooldown
 * timestamps and combat distances. For weapons using defensive spacing it also finds a nearby
 * threat count and a retreat direction by probing walls and ledges. When there is no combat target
 * and the objective or room state allows it, BuildContext resolves an exit or interaction
 * navigation target: a still-valid locked door first, then a randomly chosen available door that
 * becomes the new lock, then the room's Exit point. Locks persist across frames until a release
 * call clears them and stores a reason string for diagnostics; ClearRuntimeFrameState resets all
 * of this state at once.
 */
namespace DALROVO
{
    public partial class PlayerAutoPilotController : UnityEngine.MonoBehaviour, IPlayerAutoPilotController, IPlayerAutoPilotInteractionController
    {
        /// <summary>
        /// Returns every piece of autopilot runtime state to its idle value: input frame,
        /// objective, targets, navigation session, room-objective diagnostics, locks, traversal
        /// progress and the attack watchdog. Locks are released through their own helpers rather
        /// than by assigning fields directly, so each one records "RuntimeCleared" as its reason.
        /// </summary>
        private void ClearRuntimeFrameState()
        {
            POBInputManager.ClearAutoPilotFrame();
            // The interaction target is dropped together with the objective, which is reset to
            // None below.
            interactionTarget = null;
            primaryWeaponSupportsCharge = false;
            primaryWeaponUsesDefensiveSpacing = false;
            primaryWeaponChargeHoldDuration = 0f;
            ResetChargeState();
            CurrentObjective = PlayerAutoPilotObjective.None;
            currentTarget = null;
            lastAppliedFrame = PlayerAutoPilotInputFrame.Empty;
            lastPhase = AutoPilotPhase.None;
            platformNavigationSession = PlatformNavigationSession.Empty;
            // "none" is the same text FormatDiagnosticValue produces for an empty command list, so
            // a cleared controller and an empty path read the same in diagnostics.
            lastPathCommandList = "none";
            lastNavigationTarget = UnityEngine.Vector2.zero;
            lastRoomObjectiveType = PlayerAutoPilotRoomObjectiveType.None;
            lastRoomObjectiveTargetId = 0;
            lastRoomObjectiveRouteCost = 0f;
            lastRoomObjectiveReason = "None";
            lastReachableTargetCount = 0;
            lastUnreachableTargetCount = 0;
            ReleaseNavigationTargetLock();
            ReleaseExitDoorTargetLock("RuntimeCleared");
            ReleaseArrivedCombatPlaneLock("RuntimeCleared");
            // The planner keeps its own exit lock, separate from the controller's exit-door lock
            // released above, so both have to be cleared.
            roomPlanner.ClearExitLock();
            // Cached route scores are dropped so they cannot apply to the next room or run.
            routeScoreCache.Clear();
            ResetDownwardTraversalProgress();
            ResetJumpTraversalProgress();
            ResetJumpWallRecoveryState(false);
            ResetWalkCommandProgress();
            ResetBlockedWalkJumpState();
            ClearNavigationFailureCooldown();
            fallWalkOffLatchedDirection = 0;
            dropDownSolidApproachLatchedDirection = 0;
            // -1 is below every Unity frame count, which starts at zero.
            transientPathFailureBackoffUntilFrame = -1;
            offGraphConsecutiveStartNodeFailures = 0;
            lastTransientFailureWasStartNodeNotFound = false;
            offGraphRecoveryLatchedDirection = 0;
            unreachableStalemateFrames = 0;
            // default gives a zeroed watchdog struct.
            attackWatchdog = default(PlayerAutoPilotAttackWatchdogState);
            ResetPlatformControlDiagnostics();
        }

        /// <summary>
        /// Navigation outranks the objective: while a path is being followed the phase is
        /// Navigating even during combat. The Interact and None objectives both map to the None
        /// phase.
        /// </summary>
        private AutoPilotPhase ResolvePhase(bool isNavigating)
        {
            if (isNavigating)
            {
                return AutoPilotPhase.Navigating;
            }

            switch (CurrentObjective)
            {
                case PlayerAutoPilotObjective.Combat:
                    return AutoPilotPhase.Combat;
                case PlayerAutoPilotObjective.ExitRoom:
                    return AutoPilotPhase.Exit;
                default:
                    return AutoPilotPhase.None;
            }
        }

        #region 診斷幀記錄
        /// <summary>
        /// Writes one snapshot into the ring buffer slot at the cursor. It reads the last* fields
        /// as they stand, so it shows whatever the caller has already stored for this frame.
        /// </summary>
        private void RecordDiagnosticFrame(PlayerAutoPilotInputFrame frame, PlayerAutoPilotContext context)
        {
            DALROVO.CoreSystem.Movement movement = player.Core.GetCoreComponent<DALROVO.CoreSystem.Movement>();
            DALROVO.CoreSystem.CollisionSenses collision = player.Core.GetCoreComponent<DALROVO.CoreSystem.CollisionSenses>();
            // Prefers the facing of the active path command. Otherwise it uses the Movement
            // component's facing, or 0 when there is no Movement component.
            int facingDirection = lastPathCommandFacingDirection != 0
                ? lastPathCommandFacingDirection
                : movement?.FacingDirection ?? 0;
            // With no CollisionSenses or no facing, no probe is made and WallAhead is recorded as
            // false.
            bool wallAhead = collision != null &&
                             facingDirection != 0 &&
                             collision.HorizontalCheck(facingDirection, collision.WallCheckDistance, collision.WhatIsAllPlatform);
            // Overwrites the oldest slot once the buffer is full. The player state falls back to
            // "none" when there is no state machine or current state. The command list comes from
            // the pathfinder's live snapshot when a pathfinder is assigned, else from
            // lastPathCommandList, and FormatDiagnosticValue shortens it.
            diagnosticFrames[diagnosticFrameCursor] = new PlayerAutoPilotDiagnosticFrame
            {
                GameState = GameManager.CurrentGameState,
                Phase = lastPhase,
                PlayerPosition = player.Core.Position,
                Target = FormatTarget(currentTarget),
                ResolvedTarget = lastPlatformPathResult.ResolvedTarget,
                CommandType = lastPathCommandType,
                CommandTarget = lastPathCommandTarget,
                FacingDirection = lastPathCommandFacingDirection,
                Move = frame.Move,
                Dash = frame.Dash,
                Jump = frame.Jump,
                JumpHold = frame.JumpHold,
                PlayerState = player.StateMachine?.CurrentState?.GetType().Name ?? "none",
                VerticalVelocity = movement?.CurrentVelocity.y ?? 0f,
                Grounded = collision != null && collision.Ground,
                GroundOneWay = collision != null && collision.GroundOneWay,
                Ceiling = collision != null && collision.Ceiling,
                WallAhead = wallAhead,
                JumpWallTakeoffPending = jumpWallTakeoffPending,
                JumpWallTakeoffAnchorActive = jumpWallTakeoffAnchorActive,
                JumpWallTakeoffSourceEdgeX = jumpWallTakeoffSourceEdgeX,
                JumpWallTakeoffSafeX = jumpWallTakeoffSafeX,
                JumpWallClimbActive = jumpWallClimbActive,
                JumpWallContactBoostPending = jumpWallContactBoostPending,
                JumpWallContactBoostDeliveryStarted = jumpWallContactBoostDeliveryStarted,
                JumpWallContactBoostPendingFrames = jumpWallContactBoostPendingFrames,
                JumpWallContactBoostIssued = jumpWallContactBoostIssued,
                JumpWallContactBoostClosed = jumpWallContactBoostClosed,
                JumpWallContactTraversalActive = jumpWallContactTraversalActive,
                JumpWallLandingCommitActive = jumpWallLandingCommitActive,
                JumpWallCeilingRetreatActive = jumpWallCeilingRetreatActive,
                JumpWallRecoveryActive = jumpWallRecoveryActive,
                JumpWallGroundedRetrySettleActive = jumpWallGroundedRetrySettleActive,
                JumpWallGroundedRetryTakeoffIssued = jumpWallGroundedRetryTakeoffIssued,
                JumpTraversalStallFrames = jumpTraversalStallFrames,
                ControlMode = lastControlDecision.Mode,
                AllowOffense = lastControlDecision.AllowOffense,
                AllowAttackFacing = lastControlDecision.AllowAttackFacing,
                PrimaryAttack = frame.PrimaryAttack,
                SecondaryAttack = frame.SecondaryAttack,
                Skill = frame.Skill,
                Ultimate = frame.Ultimate,
                OffenseSuppressed = lastOffenseSuppressed,
                TargetLocked = lastTargetLocked,
                PathFailed = lastPathFailed,
                PathKind = platformNavigationSession.PathKind,
                RequestReason = lastPathRequestReason,
                RefreshReason = lastPathRefreshReason,
                FinalInputSource = lastFinalInputSource,
                CommandList = FormatDiagnosticValue(
                    platformPathfinder
                        ? platformPathfinder.GetSnapshot().CommandDebug
                        : lastPathCommandList,
                    DiagnosticFrameCommandListMaxLength),
                NavigationTarget = lastNavigationTarget,
                ExitDoorTarget = lastExitDoorTarget,
                RoomObjective = lastRoomObjectiveType,
                RoomObjectiveTargetId = lastRoomObjectiveTargetId,
                RoomObjectiveRouteCost = lastRoomObjectiveRouteCost,
                ReachableTargetCount = lastReachableTargetCount,
                UnreachableTargetCount = lastUnreachableTargetCount,
                PathDeviation = lastPathDeviation,
                AuthorityReason = lastAuthorityReason,
                CanLocalAttack = lastCanLocalAttack,
                DistanceToTarget = lastDistanceToTarget,
                HeightDeltaToTarget = lastHeightDeltaToTarget,
                HealthPercent = context.HealthPercent,
                NearbyThreatCount = context.NearbyThreatCount,
                DefensiveRetreatDirection = context.DefensiveRetreatDirection,
                DefensiveRetreatBlocked = context.DefensiveRetreatBlocked
            };
            // The cursor wraps to the start; for a capacity of 4, cursor 3 becomes 0.
            diagnosticFrameCursor = (diagnosticFrameCursor + 1) % DiagnosticFrameCapacity;
            // The count saturates at capacity, so it always equals the number of filled slots.
            diagnosticFrameCount = UnityEngine.Mathf.Min(diagnosticFrameCount + 1, DiagnosticFrameCapacity);
        }

        /// <summary>
        /// Prints up to count recent frames, oldest first, after a "RecentFrames:" header.
        /// </summary>
        private void AppendRecentDiagnosticFrames(System.Text.StringBuilder builder, int count)
        {
            builder.AppendLine();
            builder.AppendLine("RecentFrames:");
            // Never asks for more frames than have been recorded; a count of zero or less prints
            // only the header.
            int availableCount = UnityEngine.Mathf.Min(count, diagnosticFrameCount);
            // Age 0 is the newest frame, stored just behind the cursor; iterating from the largest
            // age down gives chronological order.
            for (int age = availableCount - 1; age >= 0; age--)
            {
                // Worked example with capacity 4 and cursor 1: age 0 gives index 0, age 1 gives -1
                // + 4 = 3, age 2 gives -2 + 4 = 2. A single wrap is enough because age is always
                // below the capacity.
                int index = diagnosticFrameCursor - 1 - age;
                if (index < 0)
                {
                    index += DiagnosticFrameCapacity;
                }

                // The ordinal passed to ToSummary is 1 for the oldest printed frame and
                // availableCount for the newest.
                builder.AppendLine(diagnosticFrames[index].ToSummary(availableCount - age));
            }
        }

        /// <summary>
        /// Uses Unity's object truth test, so destroyed cores also print "none". Otherwise the
        /// format is name#instanceId@position, with the position at two decimals.
        /// </summary>
        private static string FormatTarget(DALROVO.CoreSystem.Core target)
        {
            if (!target)
            {
                return "none";
            }

            return $"{target.name}#{target.GetInstanceID()}@{target.Position.ToString("F2")}";
        }

        /// <summary>
        /// Empty or null becomes "none". A maxLength of zero or less disables truncation. Example:
        /// maxLength 10 and a 25-char value give the first 10 chars plus "... &lt;truncated 15
        /// chars&gt;".
        /// </summary>
        private static string FormatDiagnosticValue(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "none";
            }

            return maxLength > 0 && value.Length > maxLength
                ? $"{value.Substring(0, maxLength)}... <truncated {value.Length - maxLength} chars>"
                : value;
        }
        #endregion

        /// <summary>
        /// Records that a platform command is being followed and clears the arrived-combat-plane
        /// flag, since following a path means the player is not yet on the combat plane.
        /// </summary>
        private void CapturePlatformCommandDiagnostics(PlayerAutoPilotPlatformCommand command)
        {
            lastPathActive = true;
            lastArrivedCombatPlane = false;
            lastPathCommandType = command.CommandType;
            lastPathCommandTarget = command.Target;
            lastPathCommandFacingDirection = command.FacingDirection;
        }

        #region 障礙物檢測
        /// <summary>
        /// Counts consecutive Walk frames in which the player moved less than 0.05 horizontally
        /// since the previous frame. Example: x = 3.00, 3.02, 3.04 gives counts 0, 1, 2, and a
        /// following 3.10 resets to 0. Because each frame is compared with the one before, a slow
        /// creep under 0.05 per frame still counts as stalled.
        /// </summary>
        private void UpdateBlockedWalkJumpStall(
            PlayerAutoPilotPlatformCommandType commandType,
            float playerX)
        {
            // Any non-Walk command ends the stall measurement entirely.
            if (commandType != PlayerAutoPilotPlatformCommandType.Walk)
            {
                blockedWalkJumpStallFrames = 0;
                // NaN marks "no baseline yet", so the first Walk frame after a reset only records
                // its X.
                blockedWalkJumpStallLastX = float.NaN;
                return;
            }

            if (!float.IsNaN(blockedWalkJumpStallLastX) &&
                UnityEngine.Mathf.Abs(playerX - blockedWalkJumpStallLastX) < 0.05f)
            {
                blockedWalkJumpStallFrames++;
            }
            else
            {
                blockedWalkJumpStallFrames = 0;
            }

            blockedWalkJumpStallLastX = playerX;
        }

        /// <summary>
        /// Decides whether a grounded Walk that keeps stalling against a wall toward an elevated or
        /// navigation-only target should get an injected jump. Direction is filled in before the
        /// wall and distance checks, so a false result can still carry a nonzero direction; callers
        /// should use direction only when true is returned.
        /// </summary>
        private bool TryResolveBlockedElevatedWalkJump(
            PlayerAutoPilotContext context,
            PlayerAutoPilotPlatformCommand platformCommand,
            TelnoLio.Pathfinding2D.Platform2DPathfinder pathfinder,
            DALROVO.CoreSystem.CollisionSenses collisionSenses,
            out int direction)
        {
            direction = 0;
            // Only grounded Walk commands qualify; airborne frames or other command types never
            // inject this jump.
            if (platformCommand.CommandType != PlayerAutoPilotPlatformCommandType.Walk ||
                collisionSenses == null ||
                !collisionSenses.Ground)
            {
                return false;
            }

            // Navigation-only means heading for an exit or interaction point with no combat
            // target.
            bool isNavigationOnlyTarget = !context.HasTarget && context.HasNavigationTarget;
            // The stall counter kept by UpdateBlockedWalkJumpStall is compared with
            // BlockedWalkJumpStallFrameThreshold here.
            bool isBlockedStall = PlayerAutoPilotPlatformNavigation.ShouldArmBlockedWalkJump(
                IsElevatedTarget(context),
                isNavigationOnlyTarget,
                blockedWalkJumpStallFrames,
                BlockedWalkJumpStallFrameThreshold);
            if (!isBlockedStall)
            {
                return false;
            }

            // The direction reference is the combat target when there is one, else the navigation
            // target. The current facing and the settings' dead zone are passed along so a target
            // almost straight above the player can still resolve to a side.
            direction = PlayerAutoPilotPlatformNavigation.ResolveBlockedElevatedWalkJumpDirection(
                context.PlayerPosition,
                platformCommand.Target,
                context.HasTarget ? context.TargetPosition : context.NavigationTargetPosition,
                player.Core.GetCoreComponent<DALROVO.CoreSystem.Movement>()?.FacingDirection ?? 0,
                settings.ElevatedTargetFacingDeadZone);
            if (direction == 0)
            {
                return false;
            }

            // The wall is probed in the chosen jump direction, not in the current facing.
            bool wallAhead = collisionSenses.HorizontalCheck(
                direction,
                collisionSenses.WallCheckDistance,
                collisionSenses.WhatIsAllPlatform);
            if (!wallAhead)
            {
                return false;
            }

            // The last gate also considers whether the path already plans a jump or drop ahead,
            // and how far the player is from the Walk command's target.
            return PlayerAutoPilotPlatformNavigation.ShouldInjectBlockedElevatedWalkJump(
                context.PlayerPosition,
                platformCommand,
                HasUpcomingTraversalCommand(pathfinder),
                BlockedElevatedWalkJumpTargetDistance);
        }

        /// <summary>
        /// Looks only at commands after the current one. Jump, DropDown and DropDownThrough count
        /// as traversal; any other type is skipped.
        /// </summary>
        private static bool HasUpcomingTraversalCommand(TelnoLio.Pathfinding2D.Platform2DPathfinder pathfinder)
        {
            var path = pathfinder.CurrentPath;
            if (path?.Commands == null)
            {
                return false;
            }

            // With CurrentIndex at -1 the scan starts from the first command.
            for (int i = path.CurrentIndex + 1; i < path.Commands.Count; i++)
            {
                TelnoLio.Pathfinding2D.MoveCommandType upcomingType = path.Commands[i].CommandType;
                if (upcomingType == TelnoLio.Pathfinding2D.MoveCommandType.Jump ||
                    upcomingType == TelnoLio.Pathfinding2D.MoveCommandType.DropDown ||
                    upcomingType == TelnoLio.Pathfinding2D.MoveCommandType.DropDownThrough)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the target of the command right after the current one. It returns false with a
        /// zero vector when there is no path or the current command is the last.
        /// </summary>
        private static bool TryGetNextPathCommandTarget(TelnoLio.Pathfinding2D.Platform2DPathfinder pathfinder, out UnityEngine.Vector2 target)
        {
            target = UnityEngine.Vector2.zero;
            var path = pathfinder.CurrentPath;
            if (path?.Commands == null)
            {
                return false;
            }

            int nextIndex = path.CurrentIndex + 1;
            // Guards both ends, so a CurrentIndex below -1 also fails instead of throwing.
            if (nextIndex < 0 || nextIndex >= path.Commands.Count)
            {
                return false;
            }

            target = path.Commands[nextIndex].Target;
            return true;
        }

        /// <summary>
        /// Same bounds as TryGetNextPathCommandTarget, but also converts the pathfinder's command
        /// type into the autopilot's own enum through the navigation type mapper. On failure the
        /// outputs are Walk and a zero vector.
        /// </summary>
        private static bool TryPeekNextPathCommand(
            TelnoLio.Pathfinding2D.Platform2DPathfinder pathfinder,
            out PlayerAutoPilotPlatformCommandType commandType,
            out UnityEngine.Vector2 target)
        {
            commandType = PlayerAutoPilotPlatformCommandType.Walk;
            target = UnityEngine.Vector2.zero;
            var path = pathfinder.CurrentPath;
            if (path?.Commands == null)
            {
                return false;
            }

            int nextIndex = path.CurrentIndex + 1;
            if (nextIndex < 0 || nextIndex >= path.Commands.Count)
            {
                return false;
            }

            TelnoLio.Pathfinding2D.MoveCommand command = path.Commands[nextIndex];
            commandType = PlayerAutoPilotPlatformNavigation.ToPlatformCommandType(
                DALROVO.PlatformNavigation.PlatformNavigationTypeMapper.FromMoveCommandType(command.CommandType));
            target = command.Target;
            return true;
        }
        #endregion

        #region 攻擊朝向
        /// <summary>
        /// Turns the player toward the target only on frames that attack or sit in the primary
        /// charge window. Otherwise the frame is left untouched.
        /// </summary>
        private void ApplyAttackFacingOverride(
            DALROVO.CoreSystem.Core target,
            ref PlayerAutoPilotInputFrame frame,
            bool suppressAttackFacing)
        {
            if (!target || (!frame.HasOffensiveAction && !IsInPrimaryChargeWindow))
            {
                return;
            }

            // Suppression clears any override already set on the frame and records that it
            // happened for diagnostics.
            if (suppressAttackFacing)
            {
                frame.HasAttackFacingOverride = false;
                frame.AttackFacingDirection = 0;
                lastAttackFacingSuppressed = true;
                return;
            }

            float deltaX = target.Position.x - player.Core.Position.x;
            // Inside 0.05 horizontally the sign of the offset is unreliable, so the frame keeps
            // whatever facing override it already had.
            if (UnityEngine.Mathf.Abs(deltaX) < 0.05f)
            {
                return;
            }

            frame.HasAttackFacingOverride = true;
            frame.AttackFacingDirection = deltaX > 0f ? 1 : -1;
        }

        /// <summary>
        /// Flips the player only when there is no move input, so movement keeps control of facing.
        /// It also needs ApplyAttackFacingOverride to have set an override on the frame.
        /// </summary>
        private void FaceTargetIfNeeded(DALROVO.CoreSystem.Core target, PlayerAutoPilotInputFrame frame)
        {
            if (!target || frame.HasMove)
            {
                return;
            }

            if (!frame.HasAttackFacingOverride)
            {
                return;
            }

            DALROVO.CoreSystem.Movement movement = player.Core.GetCoreComponent<DALROVO.CoreSystem.Movement>();
            movement?.CheckIfShouldFlip(frame.AttackFacingDirection);
        }
        #endregion

        #region 情境建構
        /// <summary>
        /// Collects everything the decision logic reads for one frame into a
        /// PlayerAutoPilotContext. Navigation, combat-distance and defensive-spacing values are
        /// resolved here.
        /// </summary>
        private PlayerAutoPilotContext BuildContext(DALROVO.CoreSystem.Core target)
        {
            // Defaults to full health when stats are missing or max health is not positive, so
            // there is no division by zero. Example: 30 of 120 gives 0.25.
            float healthPercent = 1f;
            if (player.Stats != null && ((DALROVO.CoreSystem.StatsSystem.Stat)player.Stats.Health).MaxValue > 0f)
            {
                healthPercent = player.Stats.Health.CurrentValue / ((DALROVO.CoreSystem.StatsSystem.Stat)player.Stats.Health).MaxValue;
            }

            // A navigation target exists only without a combat target, and only when the objective
            // is Interact or exit navigation is allowed.
            bool hasNavigationTarget = target == null &&
                                       (CurrentObjective == PlayerAutoPilotObjective.Interact ||
                                        CanNavigateToExit());
            // Without a navigation target both positions fall back to the player's own position,
            // so they are never left unset.
            UnityEngine.Vector2 navigationTargetPosition = hasNavigationTarget ? ResolveExitNavigationTargetPosition() : (UnityEngine.Vector2)player.Core.Position;
            // The move target can differ from the interact point: the pathfinder may give a
            // reachable point near the door, while the interact position stays the door itself.
            UnityEngine.Vector2 navigationMoveTargetPosition = hasNavigationTarget
                ? ResolveExitNavigationMoveTargetPosition(navigationTargetPosition)
                : (UnityEngine.Vector2)player.Core.Position;

            float combatAttackDistance = ResolveCombatAttackDistance();
            float combatStopDistance = ResolveCombatStopDistance();
            // Defensive spacing uses its own threat dash distance; other weapons use the fixed
            // setting.
            float combatThreatDashDistance = primaryWeaponUsesDefensiveSpacing
                ? ResolveCombatThreatDashDistance()
                : settings.ThreatDashDistance;
            int nearbyThreatCount = 0;
            int defensiveRetreatDirection = 0;
            bool defensiveRetreatBlocked = false;

            // Threat counting and retreat probing run only for defensive-spacing weapons with a
            // live target. Otherwise they stay 0, 0 and false.
            if (primaryWeaponUsesDefensiveSpacing && target)
            {
                ResolveRangedDefensiveContext(
                    target,
                    combatStopDistance,
                    out nearbyThreatCount,
                    out defensiveRetreatDirection,
                    out defensiveRetreatBlocked);
            }

            // Dodge dashes are suppressed when stats are missing, the player is in break, stamina
            // is missing or below the dash cost, or a defensive retreat has no open side.
            // Defensive spacing also switches to the ranged dash interval.
            return new PlayerAutoPilotContext
            {
                HasTarget = target != null,
                HasNavigationTarget = hasNavigationTarget,
                PlayerPosition = player.Core.Position,
                TargetPosition = target ? target.Position : player.Core.Position,
                NavigationTargetPosition = navigationTargetPosition,
                HasNavigationMoveTarget = hasNavigationTarget,
                NavigationMoveTargetPosition = navigationMoveTargetPosition,
                HasNavigationInteractTarget = hasNavigationTarget,
                NavigationInteractTargetPosition = navigationTargetPosition,
                HealthPercent = healthPercent,
                Time = playerNow,
                LastDashTime = lastDashTime,
                LastDashRequestTime = lastDashRequestTime,
                LastSkillTime = lastSkillTime,
                LastUltimateTime = lastUltimateTime,
                LastInteractTime = lastInteractTime,
                SuppressDodgeDash = player.Stats == null ||
                                    player.Stats.IsBreak ||
                                    player.Stats.Stamina == null ||
                                    player.Stats.Stamina.CurrentValue < player.GetDashCost() ||
                                    (primaryWeaponUsesDefensiveSpacing && defensiveRetreatBlocked),
                IsPrimaryCharging = isPrimaryCharging,
                IsPrimaryChargeReady = IsPrimaryWeaponChargeReady(),
                PrimaryChargeStartTime = primaryChargeStartTime,
                PrimaryChargeReleaseUntil = primaryChargeReleaseUntil,
                AttackDistance = combatAttackDistance,
                StopDistance = combatStopDistance,
                ThreatDashDistance = combatThreatDashDistance,
                DashInterval = primaryWeaponUsesDefensiveSpacing
                    ? settings.RangedDashInterval
                    : settings.DashInterval,
                PrimaryChargeHoldDuration = primaryWeaponChargeHoldDuration,
                UseDefensiveCombatSpacing = primaryWeaponUsesDefensiveSpacing,
                DefensiveRetreatBlocked = defensiveRetreatBlocked,
                NearbyThreatCount = nearbyThreatCount,
                DefensiveRetreatDirection = defensiveRetreatDirection,
                Settings = settings
            };
        }

        /// <summary>
        /// Counts valid hostiles inside the threat radius and picks a horizontal retreat side
        /// weighted toward the closer threats. It then swaps to the opposite side if only the
        /// chosen one is blocked.
        /// </summary>
        private void ResolveRangedDefensiveContext(
            DALROVO.CoreSystem.Core target,
            float stopDistance,
            out int nearbyThreatCount,
            out int retreatDirection,
            out bool retreatBlocked)
        {
            nearbyThreatCount = 0;
            // Default is away from the primary target; a target at the same x sends the player
            // right.
            retreatDirection = target.Position.x >= player.Core.Position.x ? -1 : 1;
            retreatBlocked = false;

            // The candidate list is refreshed at most once per Unity frame.
            RefreshCombatTargetCandidates();
            UnityEngine.Vector2 playerPosition = player.Core.Position;
            // The radius is the larger of stop distance and threat dash distance. Squared
            // distances avoid a square root for candidates that are out of range.
            float threatDistance = UnityEngine.Mathf.Max(stopDistance, ResolveCombatThreatDashDistance());
            float threatDistanceSqr = threatDistance * threatDistance;
            float weightedThreatX = 0f;
            for (int i = 0; i < combatTargetCandidates.Count; i++)
            {
                DALROVO.CoreSystem.Core candidate = combatTargetCandidates[i];
                if (!PlayerAutoPilotTargeting.IsValidTarget(candidate))
                {
                    continue;
                }

                UnityEngine.Vector2 offset = (UnityEngine.Vector2)candidate.Position - playerPosition;
                float distanceSqr = offset.sqrMagnitude;
                if (distanceSqr > threatDistanceSqr)
                {
                    continue;
                }

                nearbyThreatCount++;
                // Threats almost directly above or below still count toward nearbyThreatCount but
                // do not pull the direction either way.
                if (UnityEngine.Mathf.Abs(offset.x) > 0.05f)
                {
                    // Each threat adds its side divided by its distance, floored at 0.5. Example:
                    // a threat at +2 adds +0.5 and one at -4 adds -0.25, a sum of +0.25, so the
                    // retreat goes left. A threat 0.3 away counts as 1 / 0.5 = 2.
                    weightedThreatX += UnityEngine.Mathf.Sign(offset.x) /
                                       UnityEngine.Mathf.Max(0.5f, UnityEngine.Mathf.Sqrt(distanceSqr));
                }
            }

            // A near-zero sum means threats balance out, so the away-from-target default is kept.
            if (UnityEngine.Mathf.Abs(weightedThreatX) > 0.01f)
            {
                retreatDirection = weightedThreatX > 0f ? -1 : 1;
            }

            // When both sides are blocked, the first direction is kept and retreatBlocked stays
            // true.
            retreatBlocked = IsDefensiveRetreatDirectionBlocked(retreatDirection);
            if (retreatBlocked)
            {
                int oppositeDirection = -retreatDirection;
                if (!IsDefensiveRetreatDirectionBlocked(oppositeDirection))
                {
                    retreatDirection = oppositeDirection;
                    retreatBlocked = false;
                }
            }
        }

        /// <summary>
        /// Treats a direction as blocked if a wall lies within the dash travel distance or, when
        /// grounded, if there is no floor beyond that distance. A zero direction or missing
        /// CollisionSenses counts as open.
        /// </summary>
        private bool IsDefensiveRetreatDirectionBlocked(int retreatDirection)
        {
            if (retreatDirection == 0)
            {
                return false;
            }

            DALROVO.CoreSystem.CollisionSenses collisionSenses =
                player.Core.GetCoreComponent<DALROVO.CoreSystem.CollisionSenses>();
            if (collisionSenses == null)
            {
                return false;
            }

            float retreatDistance = ResolveDefensiveDashTravelDistance(
                player.GetDashVelocity(false),
                player.GetDashTime(false),
                player.Stats?.MovementVector ?? 1f);
            // At least 1.5 units are checked even when the dash would travel less.
            float wallCheckDistance = UnityEngine.Mathf.Max(1.5f, retreatDistance);

            if (collisionSenses.HorizontalCheck(
                    retreatDirection,
                    UnityEngine.Mathf.Max(collisionSenses.WallCheckDistance, wallCheckDistance),
                    collisionSenses.WhatIsAllPlatform))
            {
                return true;
            }

            // In the air there is no ledge to fall from, so only the wall probe applies.
            if (!collisionSenses.Ground)
            {
                return false;
            }

            // The ray starts half the collider width plus the check distance to the side and is
            // cast downward. No hit means a drop, which counts as blocked. Example: width 1 and
            // check distance 2 give an offset of 2.5.
            float edgeOffsetX = collisionSenses.CollSize.x * 0.5f + wallCheckDistance;
            float edgeCheckDistance = collisionSenses.CollSize.y * 0.5f +
                                      collisionSenses.GroundCheckDistance + 2f;
            return !UnityEngine.Physics2D.Raycast(
                (UnityEngine.Vector2)collisionSenses.Position + (UnityEngine.Vector2.right * (retreatDirection * edgeOffsetX)),
                UnityEngine.Vector2.down,
                edgeCheckDistance,
                collisionSenses.WhatIsAllPlatform);
        }

        /// <summary>
        /// Speed times duration times movement multiplier. Example: 15 × 0.2 × 1 = 3 units. The
        /// speed sign is dropped, and a negative duration or multiplier becomes 0.
        /// </summary>
        private static float ResolveDefensiveDashTravelDistance(
            float speed,
            float duration,
            float movementVector)
        {
            return UnityEngine.Mathf.Abs(speed) *
                   UnityEngine.Mathf.Max(0f, duration) *
                   UnityEngine.Mathf.Max(0f, movementVector);
        }

        /// <summary>
        /// Adds a dash to a walking frame while ranged health is critical, so the player crosses
        /// open ground faster. It only ever sets Dash and never clears one already set.
        /// </summary>
        private void ApplyRangedEmergencyTraversalDash(
            PlayerAutoPilotContext context,
            PlayerAutoPilotControlDecision decision,
            ref PlayerAutoPilotInputFrame frame)
        {
            int navDirection = frame.Move.x > JumpTraversalProgressEpsilon
                ? 1
                : frame.Move.x < -0.1f ? -1 : 0;
            DALROVO.CoreSystem.CollisionSenses collisionSenses =
                player.Core.GetCoreComponent<DALROVO.CoreSystem.CollisionSenses>();
            bool grounded = collisionSenses != null && collisionSenses.Ground;
            // The blocking probe runs only when the frame has a horizontal direction.
            bool blocked = navDirection != 0 && IsDefensiveRetreatDirectionBlocked(navDirection);
            if (ShouldApplyRangedEmergencyTraversalDash(
                    context,
                    decision.Mode,
                    frame,
                    lastPathCommandType,
                    grounded,
                    blocked))
            {
                frame.Dash = true;
            }
        }

        /// <summary>
        /// Every listed condition must hold. Health must be above 0 and at or below the emergency
        /// percent, and both the dash interval and the request retry interval must have elapsed.
        /// Example: LastDashTime 10 and DashInterval 1.5 allow a dash from time 11.5. Jumping,
        /// dropping or vertical input blocks it.
        /// </summary>
        private static bool ShouldApplyRangedEmergencyTraversalDash(
            PlayerAutoPilotContext context,
            PlayerAutoPilotControlMode controlMode,
            PlayerAutoPilotInputFrame frame,
            PlayerAutoPilotPlatformCommandType commandType,
            bool grounded,
            bool directionBlocked)
        {
            // Falls back to default settings when the context carries none.
            PlayerAutoPilotSettings settings = context.Settings ?? PlayerAutoPilotSettings.Default;
            bool dashReady = context.Time >= context.LastDashTime + context.DashInterval &&
                             context.Time >= context.LastDashRequestTime + settings.DashRetryInterval;
            return context.UseDefensiveCombatSpacing &&
                   !context.SuppressDodgeDash &&
                   context.HasTarget &&
                   context.HealthPercent > 0f &&
                   context.HealthPercent <= settings.RangedEmergencyRetreatPercent &&
                   controlMode == PlayerAutoPilotControlMode.PlatformNavigate &&
                   commandType == PlayerAutoPilotPlatformCommandType.Walk &&
                   grounded &&
                   !directionBlocked &&
                   dashReady &&
                   frame.HasMove &&
                   UnityEngine.Mathf.Abs(frame.Move.x) > JumpTraversalProgressEpsilon &&
                   UnityEngine.Mathf.Abs(frame.Move.y) < JumpTraversalProgressEpsilon &&
                   !frame.Jump &&
                   !frame.ForceDropDown;
        }

        /// <summary>
        /// Several calls in one frame share the same list; PlayerAutoPilotTargeting refills it on
        /// the first call of each new frame.
        /// </summary>
        private void RefreshCombatTargetCandidates()
        {
            if (combatTargetCandidatesFrame == UnityEngine.Time.frameCount)
            {
                return;
            }

            PlayerAutoPilotTargeting.CollectValidCombatTargets(combatTargetCandidates);
            combatTargetCandidatesFrame = UnityEngine.Time.frameCount;
        }

        /// <summary>
        /// Without a pathfinder the player walks straight at the interact point.
        /// </summary>
        private UnityEngine.Vector2 ResolveExitNavigationMoveTargetPosition(UnityEngine.Vector2 interactTarget)
        {
            if (!TryResolvePlatformPathfinder(out TelnoLio.Pathfinding2D.Platform2DPathfinder pathfinder))
            {
                return interactTarget;
            }

            return ResolveExitPathTarget(pathfinder, interactTarget);
        }

        /// <summary>
        /// Order is the interaction target (only under the Interact objective), then the locked
        /// door, then a newly selected door, then the room's Exit. Each branch stores the chosen
        /// point in lastNavigationTarget.
        /// </summary>
        private UnityEngine.Vector2 ResolveExitNavigationTargetPosition()
        {
            if (CurrentObjective == PlayerAutoPilotObjective.Interact &&
                TryResolveInteractionTarget(out UnityEngine.Vector2 interactionPosition))
            {
                lastNavigationTarget = interactionPosition;
                return interactionPosition;
            }

            if (TryResolveLockedExitDoorTarget(out UnityEngine.Vector2 lockedDoorPosition))
            {
                return lockedDoorPosition;
            }

            if (TrySelectExitDoorTarget(out UnityEngine.Vector2 doorPosition))
            {
                return doorPosition;
            }

            // With no current room the player's own position is used, so navigation has nothing to
            // move toward.
            UnityEngine.Vector2 fallbackExit = POBSceneManager.CurrentRoom
                ? POBSceneManager.CurrentRoom.Exit
                : (UnityEngine.Vector2)player.Core.Position;
            lastNavigationTarget = fallbackExit;
            lastExitDoorTarget = "ExitFallback";
            return fallbackExit;
        }

        /// <summary>
        /// Keeps heading for the same door across frames. If that door is no longer valid, the lock
        /// is released with "DoorInvalid" and the caller moves on to selecting a new door.
        /// </summary>
        private bool TryResolveLockedExitDoorTarget(out UnityEngine.Vector2 target)
        {
            target = UnityEngine.Vector2.zero;
            if (!hasLockedExitDoorTarget)
            {
                return false;
            }

            if (!IsValidExitDoorTarget(lockedExitDoorTarget))
            {
                ReleaseExitDoorTargetLock("DoorInvalid");
                return false;
            }

            target = lockedExitDoorTarget.transform.position;
            lastNavigationTarget = target;
            lastExitDoorTarget = FormatExitDoorTarget(lockedExitDoorTarget);
            return true;
        }

        /// <summary>
        /// Picks uniformly among valid doors in two passes. The first counts them; the second
        /// counts down to the chosen one. Example: doors A, B, C with B invalid give validCount 2,
        /// and Range returns 0 or 1. With 1, A uses up the count and C is selected. The chosen door
        /// becomes the lock.
        /// </summary>
        private bool TrySelectExitDoorTarget(out UnityEngine.Vector2 target)
        {
            target = UnityEngine.Vector2.zero;
            CopyActiveExitDoorsTo(exitDoorCandidates);
            int validCount = 0;
            for (int i = 0; i < exitDoorCandidates.Count; i++)
            {
                if (IsValidExitDoorTarget(exitDoorCandidates[i]))
                {
                    validCount++;
                }
            }

            if (validCount <= 0)
            {
                return false;
            }

            // The integer Range overload excludes its upper bound, so the result is always a valid
            // position among the valid doors.
            int selectedIndex = UnityEngine.Random.Range(0, validCount);
            for (int i = 0; i < exitDoorCandidates.Count; i++)
            {
                DALROVO.Item.POBPickup candidate = exitDoorCandidates[i];
                if (!IsValidExitDoorTarget(candidate))
                {
                    continue;
                }

                if (selectedIndex-- != 0)
                {
                    continue;
                }

                lockedExitDoorTarget = candidate;
                hasLockedExitDoorTarget = true;
                target = candidate.transform.position;
                lastNavigationTarget = target;
                lastExitDoorTarget = FormatExitDoorTarget(candidate);
                return true;
            }

            return false;
        }

        private static void CopyActiveExitDoorsTo(System.Collections.Generic.List<DALROVO.Item.POBPickup> doors)
        {
            DALROVO.Item.POBPickup.CopyActiveRoomTransitionDoorsTo(doors);
        }

        /// <summary>
        /// A door is valid when it still exists as a Unity object, is active in the hierarchy and
        /// reports itself as an available room transition door.
        /// </summary>
        private static bool IsValidExitDoorTarget(DALROVO.Item.POBPickup door)
        {
            return door &&
                   door.gameObject.activeInHierarchy &&
                   door.IsAvailableRoomTransitionDoor;
        }

        /// <summary>
        /// Same name#instanceId@position format as FormatTarget, so doors and combat targets read
        /// alike in diagnostics.
        /// </summary>
        private static string FormatExitDoorTarget(DALROVO.Item.POBPickup door)
        {
            if (!door)
            {
                return "none";
            }

            return $"{door.name}#{door.GetInstanceID()}@{((UnityEngine.Vector2)door.transform.position).ToString("F2")}";
        }

        /// <summary>
        /// The reason is stored in lastExitDoorTarget, so after a release diagnostics show why the
        /// lock ended instead of a door.
        /// </summary>
        private void ReleaseExitDoorTargetLock(string reason = "Released")
        {
            lockedExitDoorTarget = null;
            hasLockedExitDoorTarget = false;
            lastExitDoorTarget = reason;
        }

        #region 狀態維護
        /// <summary>
        /// Keeps the lock only while the watchdog allows the target, the target is valid and still
        /// current, and both player and target stay on the resolved plane. The first check that
        /// fails releases the lock with its own reason.
        /// </summary>
        private bool ShouldUseArrivedCombatPlaneLock()
        {
            if (!hasArrivedCombatPlaneLock)
            {
                return false;
            }

            if (IsAttackWatchdogSuppressed(arrivedCombatPlaneTarget))
            {
                ReleaseArrivedCombatPlaneLock("WatchdogSuppressed");
                return false;
            }

            if (!PlayerAutoPilotTargeting.IsValidTarget(arrivedCombatPlaneTarget))
            {
                ReleaseArrivedCombatPlaneLock("TargetInvalid");
                return false;
            }

            if (arrivedCombatPlaneTarget != currentTarget)
            {
                ReleaseArrivedCombatPlaneLock("TargetChanged");
                return false;
            }

            // The player is tested at its path position, within the attack height tolerance of the
            // resolved plane.
            UnityEngine.Vector2 currentPlayerPosition = ResolveCurrentPathPosition(player.Core.Position);
            if (!PlayerAutoPilotPlatformNavigation.IsPlayerOnArrivedCombatPlane(
                    currentPlayerPosition,
                    arrivedCombatPlaneResolvedTarget,
                    settings.AttackHeightTolerance))
            {
                ReleaseArrivedCombatPlaneLock("PlayerLeftPlane");
                return false;
            }

            // The target is tested through its combat support point, not its raw position.
            UnityEngine.Vector2 currentTargetPosition = ResolveCombatSupportPoint(
                currentTarget,
                currentTarget.Position);
            bool targetOnPlane = PlayerAutoPilotPlatformNavigation.ShouldKeepArrivedCombatPlaneLock(
                currentTargetPosition,
                arrivedCombatPlaneResolvedTarget,
                8f,
                settings.AttackHeightTolerance);
            if (!targetOnPlane)
            {
                ReleaseArrivedCombatPlaneLock("TargetLeftPlane");
                return false;
            }

            lastArrivedLockReason = "Locked";
            return true;
        }

        /// <summary>
        /// Locks onto the current target's plane once the path has arrived. Without a valid target
        /// it releases instead, so a stale lock is never kept.
        /// </summary>
        private void CaptureArrivedCombatPlaneLock(UnityEngine.Vector2 resolvedTarget)
        {
            if (!PlayerAutoPilotTargeting.IsValidTarget(currentTarget))
            {
                ReleaseArrivedCombatPlaneLock("CaptureNoTarget");
                return;
            }

            arrivedCombatPlaneTarget = currentTarget;
            arrivedCombatPlaneResolvedTarget = resolvedTarget;
            hasArrivedCombatPlaneLock = true;
            lastArrivedLockReason = "Captured";
            // The navigation session is marked ArrivedCombatPlane so it agrees with the
            // controller's lock flag.
            platformNavigationSession.Phase = PlatformNavigationSessionPhase.ArrivedCombatPlane;
            platformNavigationSession.ResolvedTarget = resolvedTarget;
        }

        /// <summary>
        /// Only an ArrivedCombatPlane session phase is reset; any other phase is left as it is.
        /// </summary>
        private void ReleaseArrivedCombatPlaneLock(string reason = "Released")
        {
            arrivedCombatPlaneTarget = null;
            arrivedCombatPlaneResolvedTarget = UnityEngine.Vector2.zero;
            hasArrivedCombatPlaneLock = false;
            lastArrivedLockReason = reason;
            if (platformNavigationSession.Phase == PlatformNavigationSessionPhase.ArrivedCombatPlane)
            {
                platformNavigationSession.Phase = PlatformNavigationSessionPhase.None;
            }
        }
        #endregion

        /// <summary>
        /// A paused exit navigation blocks this check even in rooms that are otherwise clear.
        /// </summary>
        private bool CanNavigateToExit()
        {
            return !exitNavigationPaused && CanPursueNonCombatNavigation();
        }

        /// <summary>
        /// Needs exit navigation enabled and a current room. The debug force flag then skips the
        /// hostile and spawn checks.
        /// </summary>
        private bool CanPursueNonCombatNavigation()
        {
            if (!settings.EnableExitNavigation || !POBSceneManager.CurrentRoom)
            {
                return false;
            }

            if (PlayerAutoPilotControllerResolver.ForceExitNavigationForDebug)
            {
                return true;
            }

            // Regular and boss enemies are added together as active hostiles.
            return CanTraverseRoom(
                POBSceneManager.CurrentRoom.RoomConfig.RoomType,
                BattleManager.ToSpawnEntitiesCount,
                DALROVO.CoreSystem.CoreManager.CheckActiveEntities(EntityType.Enemy) +
                DALROVO.CoreSystem.CoreManager.CheckActiveEntities(EntityType.BossEnemy));
        }

        /// <summary>
        /// Any active hostile blocks traversal. Pending spawns block it too, except in SafeRoom and
        /// Shop rooms. Example: a Shop with 3 pending and 0 active gives true; another room type
        /// with 2 pending gives false.
        /// </summary>
        private static bool CanTraverseRoom(RoomType type, int pendingSpawns, int activeHostiles)
        {
            if (activeHostiles > 0)
            {
                return false;
            }

            return pendingSpawns <= 0 || type == RoomType.SafeRoom || type == RoomType.Shop;
        }
        #endregion
    }
}
