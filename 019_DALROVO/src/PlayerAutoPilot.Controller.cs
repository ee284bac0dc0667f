/*
 * Runs the player automatically, one input frame per Update, while enabled and while the game is
 * in the gameplay state. Each frame it first picks a room objective, in this order: a debug-forced
 * exit, a pending interaction target, an enemy within immediate combat range, a held navigation
 * target lock, a planner-chosen combat target, and finally an exit. Platform control and a combat
 * frame are then evaluated and composed into one frame, which is recorded and handed to
 * POBInputManager. Candidate routes are scored through a score cache and a per-frame query budget
 * before the pathfinder is asked. State such as currentTarget, the navigation lock and the
 * lastPath flags carries between frames and steers the next frame's choice.
 */
using System.Collections.Generic;
using DALROVO.CoreSystem;
using UnityEngine;
using TelnoLio.Pathfinding2D;

namespace DALROVO
{
    public partial class PlayerAutoPilotController : MonoBehaviour, IPlayerAutoPilotController, IPlayerAutoPilotInteractionController
    {
        private const float BlockedElevatedWalkJumpTargetDistance = 0.75f;
        private const int BlockedWalkJumpStallFrameThreshold = 15;
        private const float BlockedWalkJumpStallEpsilon = 0.05f;

        private int blockedWalkJumpStallFrames;

        private const int BlockedWalkJumpHoldDuration = 24;
        // Wall climb jump's air follow-up can sometimes start before the climb
        // input enters the recovery window. Give that first request a few
        // frames to materialize, but do not suppress the climb forever.
        private const int EarlyWallTraversalAirJumpPendingFrames = 4;
        private const int EarlyWallTraversalAirJumpWaitForInAirFrames = 12;
        private const int EarlyWallTraversalAirJumpWaitForApexFrames = 30;
        private int blockedWalkJumpHoldFrames;
        private int fallWalkOffLatchedDirection;
        private Vector2 fallWalkOffCommandTarget;
        private int dropDownSolidApproachLatchedDirection;

        private const float AirJumpApexHoldVelocity = 2.0f;
        private const float FallHorizontalCommitThreshold = 2f;
        private const float ArrivedCombatPlaneLockMaxTargetDistance = 8.0f;
        private const float RangedRetreatGroundProbeDistance = 1.5f;
        private const float RangedRetreatGroundProbeDepth = 2f;
        private const float NavigationSessionTargetRefreshDistance = 2f;
        private const float FallbackPathDeviationThreshold = 3f;
        private const float ExitTargetProjectionDistance = 4f;
        private const float CombatTargetProjectionDistance = 2f;
        private const float DownwardTraversalProgressEpsilon = 0.05f;
        private const int DownwardTraversalStallFrameThreshold = 10;
        private const float JumpTraversalProgressEpsilon = 0.1f;
        private const int JumpTraversalStallFrameThreshold = 30;
        private const int MaxCompletedPathCommandsPerFrame = 4;
        private const int JumpWallRecoveryStallFrameThreshold = 10;
        private const float WalkCommandProgressEpsilon = 0.05f;
        private const int WalkCommandStallFrameThreshold = 30;
        // A route can disappear for a few frames while the required platform
        // units initialize or migrate between scenes. Give that transient
        // startup condition a chance to clear before treating the target as
        // unreachable.
        private const int NavigationFailureCooldownFrames = 120;
        private const float NavigationFailureCooldownTargetMoveDistance = 1.5f;
        private const int TransientPathFailureBackoffFrames = 12;
        // After this many consecutive StartNodeNotFound failures, force one
        // fresh player A* query per distinct navigation target.
        private const int OffGraphRecoveryFailureThreshold = 5;
        private int offGraphConsecutiveStartNodeFailures;
        private bool lastTransientFailureWasStartNodeNotFound;
        private int offGraphRecoveryLatchedDirection;
        /// <summary>
        /// Counts consecutive objective selections in which AreAllCombatCandidatesUnreachable held.
        /// Any other planner selection, an immediate combat override, a kept navigation lock or the
        /// debug exit path resets it to zero. The interaction branch leaves it untouched.
        /// </summary>
        private int unreachableStalemateFrames;
        private const int DiagnosticLongValueMaxLength = 640;
        private const int DiagnosticFrameCommandListMaxLength = 240;
        private const int DiagnosticFrameCapacity = 60;
        private const int DiagnosticFramePrintCount = 10;

        /// <summary>
        /// Enemy chosen for the combat objective. It is set to null while an interaction target is
        /// being pursued. It persists across frames, so the immediate-combat override can keep the
        /// same enemy instead of re-picking.
        /// </summary>
        private Core currentTarget;

        private int routeQueriesThisFrame;
        private Player player;
        private bool primaryWeaponSupportsCharge;
        private bool primaryWeaponUsesDefensiveSpacing;
        private bool primaryWeaponIsEquipped;
        private float primaryWeaponChargeHoldDuration;
        private bool isPrimaryCharging;
        private PlayerAutoPilotAttackWatchdogState attackWatchdog;

        private Platform2DPathfinder platformPathfinder;
        private PlatformPathResult lastPlatformPathResult;
        private PlayerAutoPilotInputFrame lastAppliedFrame;
        /// <summary>
        /// Path flags from platform control. The navigation target lock is only taken or kept while
        /// the path is active, has not arrived at the combat plane and has not failed.
        /// </summary>
        private bool lastPathActive;
        private bool lastArrivedCombatPlane;
        private bool lastAttackFacingSuppressed;
        private bool lastPathFailed;
        private PlayerAutoPilotPlatformCommandType lastPathCommandType;
        private Vector2 lastPathCommandTarget;
        private int lastPathCommandFacingDirection;
        private bool lastOffenseSuppressed;
        private bool lastTargetLocked;
        private AutoPilotPhase lastPhase;
        private PlatformNavigationSession platformNavigationSession;
        private Vector2 lastNavigationTarget;
        private PlayerAutoPilotRoomObjectiveType lastRoomObjectiveType;
        private int lastRoomObjectiveTargetId;
        private float lastRoomObjectiveRouteCost;
        private int lastReachableTargetCount;
        private int lastUnreachableTargetCount;
        private float lastPathDeviation;
        private bool lastCanLocalAttack;
        private float lastDistanceToTarget;
        private float lastHeightDeltaToTarget;
        /// <summary>
        /// Set and cleared together with hasNavigationTargetLock. ReleaseNavigationTargetLock
        /// resets both, along with lastTargetLocked.
        /// </summary>
        private Core lockedNavigationTarget;
        private bool hasNavigationTargetLock;
        private Item.POBPickup lockedExitDoorTarget;
        private bool hasLockedExitDoorTarget;
        /// <summary>
        /// An interaction target counts only within the room transition version recorded when it
        /// was set. TryResolveInteractionTarget drops it once the room changes.
        /// </summary>
        private Item.POBPickup interactionTarget;
        private int interactionTargetRoomVersion;
        /// <summary>
        /// Set through PauseExitNavigation. DisableAutoPilot resets it to false so a pause does not
        /// survive turning the autopilot off.
        /// </summary>
        private bool exitNavigationPaused;
        private Core arrivedCombatPlaneTarget;
        private bool hasArrivedCombatPlaneLock;
        private Vector2 arrivedCombatPlaneResolvedTarget;

        private bool hasDownwardTraversalProgress;
        private PlayerAutoPilotPlatformCommandType downwardTraversalCommandType;
        private Vector2 downwardTraversalTarget;
        private float downwardTraversalLastY;
        private int downwardTraversalStallFrames;

        private bool hasJumpTraversalProgress;
        private PlayerAutoPilotPlatformCommand jumpTraversalCommand;
        private float jumpTraversalLastDistance;
        private int jumpTraversalStallFrames;
        private bool jumpCommandObservedAscent;
        private bool jumpWallContactBoostPending;
        private bool jumpWallContactBoostDeliveryStarted;
        private bool jumpWallContactBoostApexWaitStarted;
        private int jumpWallContactBoostPendingFrames;
        private bool jumpWallContactBoostIssued;
        private bool jumpWallContactBoostClosed;
        private bool jumpWallTraversalWallJumpIssued;

        private bool hasJumpWallRecoveryCommand;
        private PlayerAutoPilotPlatformCommand jumpWallRecoveryCommand;
        private int jumpWallBlockedFrames;
        private bool jumpWallClimbActive;
        private bool jumpWallCeilingRetreatActive;
        private int jumpWallCeilingRetreatFrames;
        private bool jumpWallRecoveryActive;
        private bool jumpWallRecoveryUsed;
        private bool jumpWallTakeoffPending;
        private bool jumpWallTakeoffAnchorActive;
        private bool jumpWallContactTraversalActive;
        private bool jumpWallLandingCommitActive;
        private PlayerAutoPilotPlatformCommand jumpWallTakeoffCommand;
        private float jumpWallTakeoffSourceEdgeX;
        private float jumpWallTakeoffSafeX;
        private bool jumpWallGroundedRetrySettleActive;
        private bool jumpWallGroundedRetryTakeoffIssued;
        private bool jumpWallGroundedRetryHasPreviousX;

        private bool hasWalkCommandProgress;
        private Vector2 walkCommandTarget;
        private float walkCommandLastDistance;
        private int walkCommandStallFrames;
        private int navigationFailureCooldownTargetId;
        private Vector2 navigationFailureCooldownTargetPosition;
        private int diagnosticFrameCursor;
        private int diagnosticFrameCount;

        public bool IsEnabled { get; private set; }
        public PlayerAutoPilotObjective CurrentObjective { get; private set; }
        /// <summary>
        /// Unity's object truth test treats a destroyed Player as missing, so the clock is looked
        /// up with null in that case.
        /// </summary>
        private IGameplayClock playerClock => GameplayClock.For(player ? player.Core : null);
        private float playerNow => playerClock.Now;
        /// <summary>
        /// Each Awake overwrites this, so with several controllers the most recently awakened one
        /// is exposed.
        /// </summary>
        public static PlayerAutoPilotController Instance { get; private set; }

        private void Awake()
        {
            // The Player must be on the same GameObject. If it is absent, player stays null and
            // Update clears frame state instead of driving input.
            player = GetComponent<Player>();
            Instance = this;
        }

        private void OnDisable()
        {
            // Disabling the component also turns the autopilot off. Re-enabling the component does
            // not turn it back on; EnableAutoPilot must be called again.
            DisableAutoPilot();
        }

        private void OnDestroy()
        {
            // Only the registered instance clears the static, so destroying an older controller
            // does not null out a newer one that awoke later.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void Update()
        {
            // When disabled, no frame is sent and no state is touched. Clearing already happened
            // in DisableAutoPilot.
            if (!IsEnabled)
            {
                return;
            }

            // With no player, or outside gameplay, runtime frame state is cleared every frame and
            // no autopilot frame is sent.
            if (!player || GameManager.CurrentGameState != GameState.Gameplay)
            {
                ClearRuntimeFrameState();
                return;
            }

            // Weapon capabilities are resolved before the objective is chosen, because objective
            // selection reads primaryWeaponIsEquipped and primaryWeaponUsesDefensiveSpacing.
            ResolvePrimaryWeaponCapabilities();
            SelectAndApplyRoomObjective();
            // Weapons without charge support have their charge state reset every frame, so no
            // charge hold lingers after a weapon swap.
            if (!primaryWeaponSupportsCharge)
            {
                ResetChargeState();
            }

            // The context is built from the target that SelectAndApplyRoomObjective just chose
            // this frame.
            PlayerAutoPilotContext context = BuildContext(currentTarget);
            ResetPlatformControlDiagnostics();
            PlayerAutoPilotControlEvaluation controlEvaluation = TryEvaluatePlatformControl(context);
            PlayerAutoPilotContext combatContext = context;
            // Only the combat copy of the context is changed; the platform evaluation above
            // already used the original. Weapons with defensive spacing keep their dodge dash and
            // retreat even when a combat-plane target exists.
            if (controlEvaluation.HasCombatPlaneTarget && !combatContext.UseDefensiveCombatSpacing)
            {
                combatContext.SuppressDodgeDash = true;
                combatContext.SuppressCloseRangeRetreat = true;
            }
            else if (lastPathFailed &&
                     controlEvaluation.Decision.Mode == PlayerAutoPilotControlMode.LocalCombat &&
                     !combatContext.UseDefensiveCombatSpacing)
            {
                // After a failed path, local combat with a non-defensive weapon suppresses only
                // the close-range retreat, not the dodge dash.
                combatContext.SuppressCloseRangeRetreat = true;
            }

            if (controlEvaluation.Decision.Mode == PlayerAutoPilotControlMode.PlatformNavigate &&
                controlEvaluation.Decision.AllowOffense)
            {
                // The result is max(ResolveCombatAttackDistance, ranged walk distance), so this
                // widening applies to melee weapons as well. For example, AttackDistance 2 with
                // RangedWalkAttackDistance 6 gives 6 while walking a path.
                combatContext.AttackDistance = ResolveRangedWalkAttackDistance();
            }

            PlayerAutoPilotInputFrame combatFrame = PlayerAutoPilotBrain.BuildCombatFrame(combatContext);
            // An unhandled evaluation falls back to a plain LocalCombat decision, so the combat
            // frame drives input alone.
            PlayerAutoPilotControlDecision controlDecision = controlEvaluation.Handled
                ? controlEvaluation.Decision
                : PlayerAutoPilotControlDecision.LocalCombat("LocalCombat");
            if (controlDecision.AllowAttackFacing)
            {
                // Facing is adjusted on the combat frame before composition, so the composer sees
                // the corrected facing.
                ApplyAttackFacingOverride(currentTarget, ref combatFrame, false);
                FaceTargetIfNeeded(currentTarget, combatFrame);
            }
            PlayerAutoPilotComposedFrame composedFrame = PlayerAutoPilotFrameComposer.Compose(
                controlDecision,
                controlEvaluation.PlatformFrame,
                combatFrame);
            PlayerAutoPilotInputFrame frame = composedFrame.Frame;
            // The emergency dash runs on the already composed frame and can change the final input
            // after the composer's choice.
            ApplyRangedEmergencyTraversalDash(context, controlDecision, ref frame);
            // For exit and interact objectives, an Interact press from the combat frame is forced
            // into the final frame whatever the composer kept.
            if ((CurrentObjective == PlayerAutoPilotObjective.ExitRoom ||
                 CurrentObjective == PlayerAutoPilotObjective.Interact) &&
                combatFrame.Interact)
            {
                frame.Interact = true;
            }
            lastControlDecision = controlDecision;
            lastOffenseSuppressed = composedFrame.OffenseSuppressed;
            lastAttackFacingSuppressed = composedFrame.AttackFacingSuppressed;
            lastFinalInputSource = composedFrame.FinalInputSource;
            bool platformControlled = controlDecision.Mode == PlayerAutoPilotControlMode.PlatformNavigate ||
                                      controlDecision.Mode == PlayerAutoPilotControlMode.PlatformIdle ||
                                      controlDecision.Mode == PlayerAutoPilotControlMode.NoPathRecover;
            // The lock is refreshed after the decision, using the lastPath flags as they stand at
            // this point. The next frame's objective selection then reads the result.
            UpdateNavigationTargetLock(currentTarget);
            lastPhase = ResolvePhase(platformControlled);
            TrackActionTimes(frame, combatContext);
            UpdateAttackProgressWatchdog(frame);
            // Stored and recorded before sending, so diagnostics match exactly the frame given to
            // the input manager.
            lastAppliedFrame = frame;
            RecordDiagnosticFrame(frame, context);
            POBInputManager.SetAutoPilotFrame(frame);
        }

        public void EnableAutoPilot()
        {
            IsEnabled = true;
        }

        public void DisableAutoPilot()
        {
            IsEnabled = false;
            exitNavigationPaused = false;
            ClearRuntimeFrameState();
        }

        /// <summary>
        /// Target priority: an immediate enemy near the player, then the still-valid current
        /// target, then the nearest enemy overall. The result may be null when no enemy exists.
        /// </summary>
        private Core ResolveCombatTarget()
        {
            Vector3 playerPosition = player.Core.Position;
            Core immediateTarget = PlayerAutoPilotTargeting.FindImmediateEnemy(playerPosition, settings);
            if (immediateTarget)
            {
                return immediateTarget;
            }

            if (PlayerAutoPilotTargeting.IsValidTarget(currentTarget))
            {
                return currentTarget;
            }

            return PlayerAutoPilotTargeting.FindNearestEnemy(playerPosition);
        }

        /// <summary>
        /// While the lock holds, the locked target is returned unchanged. Otherwise the lock is
        /// released first, so a stale lock cannot survive a fallback target choice.
        /// </summary>
        private Core ResolveTargetWithNavigationLock()
        {
            if (ShouldKeepNavigationTargetLock())
            {
                lastTargetLocked = true;
                return lockedNavigationTarget;
            }

            ReleaseNavigationTargetLock();
            return ResolveCombatTarget();
        }

        /// <summary>
        /// All five conditions must hold. A failed path, arrival at the combat plane, an inactive
        /// path or a locked target that is no longer valid each ends the lock.
        /// </summary>
        private bool ShouldKeepNavigationTargetLock()
        {
            return hasNavigationTargetLock &&
                   lastPathActive &&
                   !lastArrivedCombatPlane &&
                   !lastPathFailed &&
                   PlayerAutoPilotTargeting.IsValidTarget(lockedNavigationTarget);
        }

        /// <summary>
        /// Acquiring the lock also drops any arrived-combat-plane lock. If the path conditions hold
        /// but the new target is invalid while the old locked target is still valid, neither branch
        /// runs and the old lock is kept.
        /// </summary>
        private void UpdateNavigationTargetLock(Core target)
        {
            if (lastPathActive &&
                !lastArrivedCombatPlane &&
                !lastPathFailed &&
                PlayerAutoPilotTargeting.IsValidTarget(target))
            {
                lockedNavigationTarget = target;
                hasNavigationTargetLock = true;
                lastTargetLocked = true;
                ReleaseArrivedCombatPlaneLock("NavigationStarted");
                return;
            }

            if (!lastPathActive || lastArrivedCombatPlane || lastPathFailed ||
                !PlayerAutoPilotTargeting.IsValidTarget(lockedNavigationTarget))
            {
                // Release happens only when a path condition fails or the locked target itself is
                // invalid. An invalid incoming target alone does not clear a valid lock.
                ReleaseNavigationTargetLock();
            }
        }

        private void ReleaseNavigationTargetLock()
        {
            lockedNavigationTarget = null;
            hasNavigationTargetLock = false;
            lastTargetLocked = false;
        }

        public void SetAutoPilot(bool enabled)
        {
            if (enabled)
            {
                EnableAutoPilot();
            }
            else
            {
                DisableAutoPilot();
            }
        }

        public void SetInteractionTarget(Item.POBPickup target)
        {
            // Repeating the same target in the same room is a no-op. This keeps repeated calls
            // from clearing the exit lock on every call.
            if (interactionTarget == target && interactionTargetRoomVersion == POBSceneManager.CurrentRoomTransitionVersion)
            {
                return;
            }

            interactionTarget = target;
            interactionTargetRoomVersion = POBSceneManager.CurrentRoomTransitionVersion;
            // Any change, including setting null, clears the planner's exit lock and the exit door
            // lock. The exit label is only updated for a non-null target.
            roomPlanner.ClearExitLock();
            ReleaseExitDoorTargetLock("InteractionTargetChanged");
            if (target)
            {
                lastExitDoorTarget = "Interaction:" + target.name;
            }
        }

        public void PauseExitNavigation(bool paused)
        {
            exitNavigationPaused = paused;
        }

        public bool CanTraverseCurrentRoom => CanPursueNonCombatNavigation();

        /// <summary>
        /// The stored target is forgotten when it is destroyed, inactive or from an earlier room.
        /// Later calls then return false until a new target is set.
        /// </summary>
        private bool TryResolveInteractionTarget(out Vector2 position)
        {
            position = Vector2.zero;
            if (!interactionTarget || !interactionTarget.isActiveAndEnabled ||
                interactionTargetRoomVersion != POBSceneManager.CurrentRoomTransitionVersion)
            {
                interactionTarget = null;
                return false;
            }

            position = interactionTarget.transform.position;
            return true;
        }

        private void SelectAndApplyRoomObjective()
        {
            Vector2 playerPosition = player.Core.Position;

            // The debug path skips combat entirely and plans an exit even when the pathfinder
            // lookup fails. In that case route scoring reports PathfinderUnavailable for each
            // candidate.
            if (PlayerAutoPilotControllerResolver.ForceExitNavigationForDebug)
            {
                unreachableStalemateFrames = 0;
                ReleaseNavigationTargetLock();
                TryResolvePlatformPathfinder(out Platform2DPathfinder debugPathfinder);
                List<PlayerAutoPilotRoomObjective> debugExitCandidates =
                    BuildExitObjectiveCandidates(playerPosition, debugPathfinder);
                PlayerAutoPilotRoomObjective? debugObjective = roomPlanner.SelectExitObjective(debugExitCandidates);
                CaptureRoomPlannerDiagnostics(debugObjective, debugExitCandidates);
                ApplyRoomObjective(debugObjective);
                return;
            }

            // Interaction targets win only when no primary weapon is equipped or non-combat
            // navigation is allowed. Otherwise combat selection below runs first.
            if (!primaryWeaponIsEquipped ||
                CanPursueNonCombatNavigation())
            {
                if (TryResolveInteractionTarget(out Vector2 interactionPosition))
                {
                    // Interaction clears the combat target and both target locks, so returning to
                    // combat later starts a fresh target choice.
                    currentTarget = null;
                    CurrentObjective = PlayerAutoPilotObjective.Interact;
                    lastNavigationTarget = interactionPosition;
                    ReleaseNavigationTargetLock();
                    ReleaseArrivedCombatPlaneLock("InteractionTarget");
                    return;
                }
            }

            if (TrySelectImmediateCombatOverride(playerPosition))
            {
                return;
            }

            // A held lock skips route queries entirely. The objective is recorded as reachable
            // with zero route cost through the single-objective overload, so diagnostics show one
            // reachable and no unreachable targets.
            if (ShouldKeepNavigationTargetLock())
            {
                currentTarget = lockedNavigationTarget;
                CurrentObjective = PlayerAutoPilotObjective.Combat;
                lastTargetLocked = true;
                CaptureRoomPlannerDiagnostics(
                    PlayerAutoPilotRoomObjective.CombatTarget(
                        lockedNavigationTarget.GetInstanceID(),
                        lockedNavigationTarget.Position,
                        isLocalCombat:false,
                        isReachable:true,
                        new PlatformRouteCost(0f, 0f, 0f, 0, 0, 0, 0),
                        Vector2.Distance(playerPosition, lockedNavigationTarget.Position),
                        lockedNavigationTarget.Position.y - playerPosition.y,
                        "NavigationLock"));
                roomPlanner.ClearExitLock();
                ReleaseExitDoorTargetLock("NotExit");
                unreachableStalemateFrames = 0;
                return;
            }

            // Reaching this point means the lock no longer qualifies, so it is released before the
            // planner picks again.
            ReleaseNavigationTargetLock();

            TryResolvePlatformPathfinder(out Platform2DPathfinder pathfinder);
            List<PlayerAutoPilotRoomObjective> combatCandidates = BuildCombatObjectiveCandidates(playerPosition, pathfinder);
            unreachableStalemateFrames = PlayerAutoPilotRoomPlanner.AreAllCombatCandidatesUnreachable(combatCandidates)
                ? unreachableStalemateFrames + 1
                : 0;

            // Any combat candidate, even an unreachable one, routes the choice to combat
            // selection. Exits are only considered when the candidate list is empty.
            if (combatCandidates.Count > 0)
            {
                roomPlanner.ClearExitLock();
                ReleaseExitDoorTargetLock("NotExit");
                PlayerAutoPilotRoomObjective? combatObjective = roomPlanner.SelectCombatObjective(combatCandidates);
                CaptureRoomPlannerDiagnostics(combatObjective, combatCandidates);
                ApplyRoomObjective(combatObjective);
                return;
            }

            List<PlayerAutoPilotRoomObjective> exitCandidates = BuildExitObjectiveCandidates(playerPosition, pathfinder);
            PlayerAutoPilotRoomObjective? exitObjective = roomPlanner.SelectExitObjective(exitCandidates);
            CaptureRoomPlannerDiagnostics(exitObjective, exitCandidates);
            ApplyRoomObjective(exitObjective);
        }

        /// <summary>
        /// Finds an enemy to fight right now. Defensive-spacing weapons search within the threat
        /// dash distance; others search within the attack distance. A current target still in
        /// immediate range is kept unless it is watchdog-suppressed, or a defensive weapon sees a
        /// threat that is closer by more than the switch advantage.
        /// </summary>
        private bool TrySelectImmediateCombatOverride(Vector2 playerPosition)
        {
            float immediateDistance = primaryWeaponUsesDefensiveSpacing
                ? ResolveCombatThreatDashDistance()
                : ResolveCombatAttackDistance();
            Core nearestThreat = PlayerAutoPilotTargeting.FindImmediateEnemy(
                playerPosition,
                settings,
                immediateDistance);
            // Keeping the current target uses IsImmediateCombatTarget, which checks the attack
            // distance and the height tolerance, not the search radius used for nearestThreat.
            bool keepCurrent = PlayerAutoPilotTargeting.IsValidTarget(currentTarget) &&
                               !IsAttackWatchdogSuppressed(currentTarget) &&
                               IsImmediateCombatTarget(playerPosition, currentTarget.Position);
            bool switchToThreat = primaryWeaponUsesDefensiveSpacing &&
                                  keepCurrent &&
                                  nearestThreat &&
                                  nearestThreat != currentTarget &&
                                  ShouldSwitchImmediateThreat(
                                      Vector2.Distance(playerPosition, currentTarget.Position),
                                      Vector2.Distance(playerPosition, nearestThreat.Position),
                                      settings.RangedThreatTargetSwitchAdvantage);
            Core immediateTarget = keepCurrent && !switchToThreat ? currentTarget : nearestThreat;
            // The nearest threat can itself be watchdog-suppressed. In that case no override
            // happens and the planner path below runs.
            if (!immediateTarget || IsAttackWatchdogSuppressed(immediateTarget))
            {
                return false;
            }

            currentTarget = immediateTarget;
            CurrentObjective = PlayerAutoPilotObjective.Combat;
            lastNavigationTarget = immediateTarget.Position;
            CaptureRoomPlannerDiagnostics(PlayerAutoPilotRoomObjective.CombatTarget(
                immediateTarget.GetInstanceID(),
                immediateTarget.Position,
                isLocalCombat:true,
                isReachable:true,
                new PlatformRouteCost(0f, 0f, 0f, 0, 0, 0, 0),
                Vector2.Distance(playerPosition, immediateTarget.Position),
                immediateTarget.Position.y - playerPosition.y,
                "ImmediateCombat"));
            ReleaseNavigationTargetLock();
            ReleaseArrivedCombatPlaneLock("ImmediateCombat");
            roomPlanner.ClearExitLock();
            ReleaseExitDoorTargetLock("NotExit");
            unreachableStalemateFrames = 0;
            return true;
        }
        /// <summary>
        /// Both limits must hold. With AttackDistance 3 and AttackHeightTolerance 1, an offset of
        /// (2, 1.5) has magnitude 2.5, which is within range, but its height 1.5 exceeds 1, so it
        /// is not immediate.
        /// </summary>
        private bool IsImmediateCombatTarget(Vector2 origin, Vector2 targetPosition)
        {
            Vector2 offset = targetPosition - origin;
            return offset.magnitude <= ResolveCombatAttackDistance() &&
                   Mathf.Abs(offset.y) <= settings.AttackHeightTolerance;
        }

        /// <summary>
        /// A ranged setting of zero or less falls back to the default. Non-defensive weapons ignore
        /// the ranged value and use AttackDistance alone.
        /// </summary>
        private float ResolveCombatAttackDistance()
        {
            float rangedDistance = settings.RangedAttackDistance > 0f
                ? settings.RangedAttackDistance
                : PlayerAutoPilotSettings.DefaultRangedAttackDistance;
            if (!primaryWeaponUsesDefensiveSpacing)
            {
                return settings.AttackDistance;
            }

            return Mathf.Max(settings.AttackDistance, rangedDistance);
        }

        private float ResolveCombatStopDistance()
        {
            if (!primaryWeaponUsesDefensiveSpacing)
            {
                return settings.StopDistance;
            }

            float rangedStopDistance = settings.RangedStopDistance > 0f
                ? settings.RangedStopDistance
                : PlayerAutoPilotSettings.DefaultRangedStopDistance;
            // The ranged stop distance is capped by the attack distance. For example, attack 8,
            // StopDistance 1 and RangedStopDistance 10 give min(8, max(1, 10)) = 8.
            return Mathf.Min(
                ResolveCombatAttackDistance(),
                Mathf.Max(settings.StopDistance, rangedStopDistance));
        }

        private float ResolveRangedWalkAttackDistance()
        {
            float rangedWalkDistance = settings.RangedWalkAttackDistance > 0f
                ? settings.RangedWalkAttackDistance
                : PlayerAutoPilotSettings.DefaultRangedWalkAttackDistance;
            return Mathf.Max(ResolveCombatAttackDistance(), rangedWalkDistance);
        }

        private float ResolveCombatThreatDashDistance()
        {
            float rangedThreatDistance = settings.RangedThreatDashDistance > 0f
                ? settings.RangedThreatDashDistance
                : PlayerAutoPilotSettings.DefaultRangedThreatDashDistance;
            // Capped by the attack distance like the stop distance. Attack 8, ThreatDashDistance 2
            // and RangedThreatDashDistance 3 give min(8, 3) = 3.
            return Mathf.Min(
                ResolveCombatAttackDistance(),
                Mathf.Max(settings.ThreatDashDistance, rangedThreatDistance));
        }

        private static bool ShouldSwitchImmediateThreat(
            float currentDistance,
            float nearestThreatDistance,
            float requiredAdvantage)
        {
            // A negative advantage is treated as zero, so the threat must be strictly closer. With
            // current distance 5, threat distance 2 and advantage 1.5, 3.5 < 5 means switch. With
            // advantage 3.5, 5.5 is not below 5, so the current target is kept.
            return nearestThreatDistance + Mathf.Max(0.0f, requiredAdvantage) < currentDistance;
        }

        /// <summary>
        /// Used when a single objective was chosen without a candidate list. The counts are then
        /// 1/0 or 0/1 according to its reachability.
        /// </summary>
        private void CaptureRoomPlannerDiagnostics(PlayerAutoPilotRoomObjective objective)
        {
            lastRoomObjectiveType = objective.Type;
            lastRoomObjectiveTargetId = objective.TargetInstanceId;
            lastRoomObjectiveRouteCost = objective.RouteCost.Total;
            lastRoomObjectiveReason = objective.Reason ?? "None";
            lastReachableTargetCount = objective.IsReachable ? 1 : 0;
            lastUnreachableTargetCount = objective.IsReachable ? 0 : 1;
        }

        private void CaptureRoomPlannerDiagnostics(
            PlayerAutoPilotRoomObjective? objective,
            IReadOnlyList<PlayerAutoPilotRoomObjective> candidates)
        {
            // A null objective records type None, id 0, cost 0 and reason "None". A null candidate
            // list leaves both counts at zero.
            lastRoomObjectiveType = objective?.Type ?? PlayerAutoPilotRoomObjectiveType.None;
            lastRoomObjectiveTargetId = objective?.TargetInstanceId ?? 0;
            lastRoomObjectiveRouteCost = objective?.RouteCost.Total ?? 0f;
            lastRoomObjectiveReason = objective?.Reason ?? "None";
            lastReachableTargetCount = 0;
            lastUnreachableTargetCount = 0;
            if (candidates == null)
            {
                return;
            }

            for (int i = 0; i < candidates.Count; i++)
            {
                if (candidates[i].IsReachable)
                {
                    lastReachableTargetCount++;
                }
                else
                {
                    lastUnreachableTargetCount++;
                }
            }
        }

        /// <summary>
        /// Fills and returns the shared combatObjectiveCandidates list. The next call clears it, so
        /// callers must finish with the result first. Routes start from the current path position,
        /// while the reported distance and height come from the player's actual position.
        /// </summary>
        private List<PlayerAutoPilotRoomObjective> BuildCombatObjectiveCandidates(
            Vector2 playerPosition,
            Platform2DPathfinder pathfinder)
        {
            combatObjectiveCandidates.Clear();
            Vector2 currentPathPosition = ResolveCurrentPathPosition(playerPosition);
            RefreshCombatTargetCandidates();
            for (int i = 0; i < combatTargetCandidates.Count; i++)
            {
                Core target = combatTargetCandidates[i];
                Vector2 targetPosition = target.Position;
                Vector2 toTarget = targetPosition - playerPosition;
                bool immediate = IsImmediateCombatTarget(playerPosition, targetPosition);
                string immediateBlockReason = null;
                // A watchdog-suppressed enemy in range loses its free local-combat entry and goes
                // through cooldown or route scoring like a distant target. The reason stays
                // "WatchdogSuppressed" only if no route result replaces it.
                if (immediate && IsAttackWatchdogSuppressed(target))
                {
                    immediate = false;
                    immediateBlockReason = "WatchdogSuppressed";
                }

                bool reachable = immediate;
                PlatformRouteCost cost = immediate
                    ? new PlatformRouteCost(0f, 0f, 0f, 0, 0, 0, 0)
                    : PlatformRouteCost.Unreachable;
                string reason = immediateBlockReason ?? (immediate ? "LocalCombat" : "Unreachable");

                // Targets on navigation-failure cooldown skip the route query and stay unreachable
                // with the Unreachable cost.
                if (!immediate && IsCombatTargetOnNavigationFailureCooldown(target))
                {
                    reason = "NavFailureCooldown";
                }
                else if (!immediate)
                {
                    Vector2 pathTargetPosition = ResolveCombatPathTarget(pathfinder, target, targetPosition);
                    // If scoring returns false (no pathfinder, budget spent, or a failed
                    // evaluation), the candidate stays unreachable with its earlier reason. A
                    // throttled query therefore counts as unreachable for this frame.
                    if (TryResolveRouteScore(
                            pathfinder,
                            target.GetInstanceID(),
                            currentPathPosition,
                            targetPosition,
                            projectTargetToGround: false,
                            pathTargetPosition,
                            combatObjectiveCandidates.Count,
                            out PlatformRouteQueryResult result))
                    {
                        // A successful query still counts as unreachable when its completion kind
                        // is NoRoute or its cost reports unreachable.
                        reachable = result.Success &&
                                    result.CompletionKind != PlatformPathCompletionKind.NoRoute &&
                                    result.Cost.IsReachable;
                        cost = result.Cost;
                        reason = result.CompletionKind.ToString();
                    }
                }

                combatObjectiveCandidates.Add(PlayerAutoPilotRoomObjective.CombatTarget(
                    target.GetInstanceID(),
                    targetPosition,
                    immediate,
                    reachable,
                    cost,
                    toTarget.magnitude,
                    toTarget.y,
                    reason));
            }

            return combatObjectiveCandidates;
        }

        /// <summary>
        /// Fills the shared exitObjectiveCandidates list. It comes back empty when exit navigation
        /// is not allowed. Otherwise it holds every valid active exit door, plus the room's own
        /// exit point when a current room exists.
        /// </summary>
        private List<PlayerAutoPilotRoomObjective> BuildExitObjectiveCandidates(
            Vector2 playerPosition,
            Platform2DPathfinder pathfinder)
        {
            exitObjectiveCandidates.Clear();
            Vector2 currentPathPosition = ResolveCurrentPathPosition(playerPosition);
            if (!CanNavigateToExit())
            {
                return exitObjectiveCandidates;
            }

            CopyActiveExitDoorsTo(exitDoorCandidates);
            for (int i = 0; i < exitDoorCandidates.Count; i++)
            {
                Item.POBPickup exitDoor = exitDoorCandidates[i];
                if (!IsValidExitDoorTarget(exitDoor))
                {
                    continue;
                }

                Vector2 targetPosition = exitDoor.transform.position;
                Vector2 pathTargetPosition = ResolveExitPathTarget(pathfinder, targetPosition);
                bool evaluated = TryResolveRouteScore(
                    pathfinder,
                    exitDoor.GetInstanceID(),
                    currentPathPosition,
                    targetPosition,
                    projectTargetToGround: false,
                    pathTargetPosition,
                    exitObjectiveCandidates.Count,
                    out PlatformRouteQueryResult result);

                // The reason text is the completion kind after a successful evaluation, and the
                // failure reason otherwise.
                exitObjectiveCandidates.Add(PlayerAutoPilotRoomObjective.ExitDoor(
                    exitDoor.GetInstanceID(),
                    targetPosition,
                    evaluated,
                    result.Cost,
                    Vector2.Distance(playerPosition, targetPosition),
                    evaluated ? result.CompletionKind.ToString() : result.FailureReason.ToString()));
            }

            // The room exit is added alongside any doors rather than only when none exist. It uses
            // instance id 0 as its cache key.
            if (POBSceneManager.CurrentRoom)
            {
                Vector2 exitPosition = POBSceneManager.CurrentRoom.Exit;
                Vector2 pathTargetPosition = ResolveExitPathTarget(pathfinder, exitPosition);
                bool fallbackEvaluated = TryResolveRouteScore(
                    pathfinder,
                    0,
                    currentPathPosition,
                    exitPosition,
                    projectTargetToGround: false,
                    pathTargetPosition,
                    exitObjectiveCandidates.Count,
                    out PlatformRouteQueryResult fallbackResult);

                exitObjectiveCandidates.Add(PlayerAutoPilotRoomObjective.ExitFallback(
                    exitPosition,
                    fallbackEvaluated,
                    fallbackResult.Cost,
                    Vector2.Distance(playerPosition, exitPosition),
                    fallbackEvaluated
                    ? fallbackResult.CompletionKind.ToString()
                    : fallbackResult.FailureReason.ToString()));
            }

            return exitObjectiveCandidates;
        }

        /// <summary>
        /// Route scores are found in order: a missing pathfinder fails at once, then the score
        /// cache is checked, then the per-frame budget, then the pathfinder itself. The return
        /// value is the cached result's Success on a hit, or the pathfinder's result otherwise.
        /// </summary>
        private bool TryResolveRouteScore(
            Platform2DPathfinder pathfinder,
            int targetInstanceId,
            Vector2 playerPosition,
            Vector2 targetPosition,
            bool projectTargetToGround,
            Vector2? pathTargetPosition,
            int candidateIndex,
            out PlatformRouteQueryResult result)
        {
            PlatformNavigation.PlatformNavigationDiagnostics.RecordRouteAttemptStarted();

            // This failure is neither cached nor charged to the query budget.
            if (!pathfinder)
            {
                result = PlatformRouteQueryResult.Failed(
                    PlatformPathFailureReason.PathfinderUnavailable,
                    targetPosition,
                    "MissingPathfinder");
                PlatformNavigation.PlatformNavigationDiagnostics.RecordRouteAttemptResult(result);
                return false;
            }

            // The cache is keyed by target id and positions, snapped to RouteScoreCacheGridSize
            // and limited to RouteScoreCacheMaxAgeFrames. A hit costs no query budget.
            if (routeScoreCache.TryGet(
                    targetInstanceId,
                    playerPosition,
                    targetPosition,
                    settings.RouteScoreCacheGridSize,
                    settings.RouteScoreCacheMaxAgeFrames,
                    out result))
            {
                PlatformNavigation.PlatformNavigationDiagnostics.Increment(
                    PlatformNavigation.PlatformNavigationCounterKind.AutoPilotRouteCacheHit);
                PlatformNavigation.PlatformNavigationDiagnostics.RecordRouteAttemptResult(result);
                return result.Success;
            }

            PlatformNavigation.PlatformNavigationDiagnostics.Increment(
                PlatformNavigation.PlatformNavigationCounterKind.AutoPilotRouteCacheMiss);

            // A throttled attempt is not written to the cache, so a later call can still run the
            // real query once budget is available.
            if (!TryConsumeRouteQueryBudget())
            {
                PlatformNavigation.PlatformNavigationDiagnostics.Increment(
                    PlatformNavigation.PlatformNavigationCounterKind.AutoPilotRouteThrottled);
                result = PlatformRouteQueryResult.Failed(
                    PlatformPathFailureReason.BudgetExceeded,
                    targetPosition,
                    "RouteBudgetExceeded");
                PlatformNavigation.PlatformNavigationDiagnostics.RecordRouteAttemptResult(result);
                return false;
            }

            // The pathfinder is given the path target when one is supplied, but the cache key
            // below uses the raw target position.
            Vector2 routeTargetPosition = pathTargetPosition ?? targetPosition;
            PlatformNavigation.PlatformNavigationDiagnostics.RecordBackendRouteEvaluationStarted();
            bool success;
            using (PlatformNavigation.PlatformNavigationDiagnostics.Measure(
                       PlatformNavigation.PlatformNavigationMetricKind.AutoPilotRouteEvaluation))
            {
                success = pathfinder.TryEvaluateRoute(
                    new PlatformRouteQuery(
                        playerPosition,
                        routeTargetPosition,
                        projectTargetToGround,
                        isReversePass: false),
                    ref result);
            }

            PlatformNavigation.PlatformNavigationDiagnostics
                .RecordBackendRouteEvaluationResult(result);
            PlatformNavigation.PlatformNavigationDiagnostics.RecordRouteAttemptResult(result);
            // Pathfinder failures are cached as well as successes, so a failed route is not
            // re-queried until its entry expires or its grid cell changes.
            routeScoreCache.Set(
                targetInstanceId,
                playerPosition,
                targetPosition,
                settings.RouteScoreCacheGridSize,
                result,
                settings.RouteScoreCacheMaxEntries);
            return success;
        }
    }
}
