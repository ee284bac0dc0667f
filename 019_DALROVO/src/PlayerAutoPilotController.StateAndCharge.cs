/*
 * Keeps the autopilot's per-tick bookkeeping: action timestamps, the primary-weapon charge hold
 * and release cycle, the attack-progress watchdog input, and a snapshot struct for diagnostics,
 * plus read-only probes over that state. TrackActionTimes stamps dash, skill, ultimate and
 * interact times from the input frame and first hands the frame to TrackPrimaryCharge, which turns
 * the PrimaryAttack flag into a hold that ends in a timed release window. Charge tracking depends
 * on primaryWeaponSupportsCharge, which ResolvePrimaryWeaponCapabilities sets from the equipped
 * primary weapon; while it is false, every tick clears the charge state.
 * UpdateAttackProgressWatchdog feeds the current target's health into
 * PlayerAutoPilotAttackWatchdog each tick, and IsAttackWatchdogSuppressed and
 * IsAnySuppressionActive read its suppression back out.
 */
using System.Collections.Generic;
using System.Text;
using DALROVO.CoreSystem;
using DALROVO.Item;
using DALROVO.Weapons;
using UnityEngine;
using TelnoLio.Pathfinding2D;

namespace DALROVO
{
    public partial class PlayerAutoPilotController : MonoBehaviour, IPlayerAutoPilotController, IPlayerAutoPilotInteractionController
    {
        /// <summary>
        /// Serialized so the inspector can replace the default; ResolvePrimaryChargeReleaseDuration
        /// still falls back to PlayerAutoPilotSettings.Default if it receives null.
        /// </summary>
        [SerializeField] private PlayerAutoPilotSettings settings = PlayerAutoPilotSettings.Default;

        /// <summary>
        /// Timestamps start at -999 so an elapsed-time check made near startup sees a long gap
        /// rather than a recent action; ResetChargeState restores the same sentinel for the charge
        /// times.
        /// </summary>
        private float lastDashTime = -999f;
        /// <summary>
        /// Set on frames whose input asked for a dash, while lastDashTime is set only when the
        /// player's state machine is actually in DashState, so the two can differ when a request
        /// does not turn into a dash.
        /// </summary>
        private float lastDashRequestTime = -999f;
        private float lastSkillTime = -999f;
        private float lastUltimateTime = -999f;
        private float lastInteractTime = -999f;
        /// <summary>
        /// Set once when a primary hold begins, and kept unchanged while the hold continues.
        /// </summary>
        private float primaryChargeStartTime = -999f;
        /// <summary>
        /// End time of the window after a hold is released; IsInPrimaryChargeWindow stays true
        /// while playerNow is below it.
        /// </summary>
        private float primaryChargeReleaseUntil = -999f;
        /// <summary>
        /// Built with the LocalCombat factory so IsInLocalCombatMode and the watchdog's
        /// AllowOffense check have a decision to read before the first real one is stored.
        /// </summary>
        private PlayerAutoPilotControlDecision lastControlDecision = PlayerAutoPilotControlDecision.LocalCombat("None");
        /// <summary>
        /// Fixed 60-entry buffer, allocated once with the controller.
        /// </summary>
        private readonly PlayerAutoPilotDiagnosticFrame[] diagnosticFrames = new PlayerAutoPilotDiagnosticFrame[60];
        /// <summary>
        /// Reason strings feed the RequestReason, RefreshReason and similar fields of the
        /// diagnostic snapshots; note that some start as "None" and others as "none".
        /// </summary>
        private string lastPathRequestReason = "None";
        private string lastPathRefreshReason = "None";
        private string lastArrivedLockReason = "None";
        private string lastFinalInputSource = "None";
        private string lastPathCommandList = "none";
        private string lastExitDoorTarget = "none";
        private string lastRoomObjectiveReason = "None";
        private readonly PlayerAutoPilotRoomPlanner roomPlanner = new PlayerAutoPilotRoomPlanner();
        private readonly PlayerAutoPilotRouteScoreCache routeScoreCache = new PlayerAutoPilotRouteScoreCache();
        private string lastAuthorityReason = "None";
        /// <summary>
        /// NaN marks that no X sample has been recorded yet; every numeric comparison against NaN
        /// evaluates false.
        /// </summary>
        private float blockedWalkJumpStallLastX = float.NaN;
        /// <summary>
        /// Frame-number deadlines; -1 lies below any Time.frameCount, so no backoff or cooldown is
        /// in force at start.
        /// </summary>
        private int transientPathFailureBackoffUntilFrame = -1;
        private int navigationFailureCooldownUntilFrame = -1;
        private float jumpWallGroundedRetryPreviousX = float.NaN;
        /// <summary>
        /// Candidate lists are readonly and reused rather than reallocated.
        /// </summary>
        private readonly System.Collections.Generic.List<PlayerAutoPilotRoomObjective> combatObjectiveCandidates = new System.Collections.Generic.List<PlayerAutoPilotRoomObjective>();
        private readonly System.Collections.Generic.List<PlayerAutoPilotRoomObjective> exitObjectiveCandidates = new System.Collections.Generic.List<PlayerAutoPilotRoomObjective>();
        private readonly System.Collections.Generic.List<Core> combatTargetCandidates = new System.Collections.Generic.List<Core>();
        private readonly System.Collections.Generic.List<POBPickup> exitDoorCandidates = new System.Collections.Generic.List<POBPickup>();
        /// <summary>
        /// Frame stamps for cached queries; -1 means nothing has been computed yet.
        /// </summary>
        private int combatTargetCandidatesFrame = -1;
        private int routeQueryFrame = -1;

        private enum AutoPilotPhase
        {
            None,
            Navigating,
            Combat,
            Exit
        }

        private enum PlatformNavigationSessionPhase
        {
            None,
            Navigating,
            ArrivedCombatPlane,
            Failed
        }

        /// <summary>
        /// Value type, so copies do not share state; Empty gives an inactive session with TargetId
        /// 0 and phase None.
        /// </summary>
        private struct PlatformNavigationSession
        {
            public bool Active;
            public int TargetId;
            public Core Target;
            public Vector2 RequestedTarget;
            public Vector2 ResolvedTarget;
            public PlatformPathCompletionKind PathKind;
            public PlatformNavigationSessionPhase Phase;

            public static PlatformNavigationSession Empty
            {
                get
                {
                    return new PlatformNavigationSession
                    {
                        Active = false,
                        TargetId = 0,
                        Target = null,
                        RequestedTarget = Vector2.zero,
                        ResolvedTarget = Vector2.zero,
                        PathKind = default(PlatformPathCompletionKind),
                        Phase = PlatformNavigationSessionPhase.None
                    };
                }
            }

            /// <summary>
            /// A null or destroyed target (false under Unity's object bool conversion) matches only
            /// a session whose TargetId is 0, such as Empty; otherwise the target's instance ID
            /// must equal TargetId.
            /// </summary>
            public bool MatchesTarget(Core target)
            {
                if (!target)
                {
                    return TargetId == 0;
                }

                return TargetId == target.GetInstanceID();
            }
        }

        /// <summary>
        /// One tick's snapshot of world state, navigation, jump-wall flags and final input, held in
        /// the 60-entry diagnosticFrames buffer.
        /// </summary>
        private struct PlayerAutoPilotDiagnosticFrame
        {
            public GameState GameState;
            public AutoPilotPhase Phase;
            public Vector2 PlayerPosition;
            public string Target;
            public Vector2 ResolvedTarget;
            public PlayerAutoPilotPlatformCommandType CommandType;
            public Vector2 CommandTarget;
            public int FacingDirection;
            public Vector2 Move;
            public bool Dash;
            public bool Jump;
            public bool JumpHold;
            public string PlayerState;
            public float VerticalVelocity;
            public bool Grounded;
            public bool GroundOneWay;
            public bool Ceiling;
            public bool WallAhead;
            public bool JumpWallTakeoffPending;
            public bool JumpWallTakeoffAnchorActive;
            public float JumpWallTakeoffSourceEdgeX;
            public float JumpWallTakeoffSafeX;
            public bool JumpWallClimbActive;
            public bool JumpWallContactBoostPending;
            public bool JumpWallContactBoostDeliveryStarted;
            public int JumpWallContactBoostPendingFrames;
            public bool JumpWallContactBoostIssued;
            public bool JumpWallContactBoostClosed;
            public bool JumpWallContactTraversalActive;
            public bool JumpWallLandingCommitActive;
            public bool JumpWallCeilingRetreatActive;
            public bool JumpWallRecoveryActive;
            public bool JumpWallGroundedRetrySettleActive;
            public bool JumpWallGroundedRetryTakeoffIssued;
            public int JumpTraversalStallFrames;
            public PlayerAutoPilotControlMode ControlMode;
            public bool AllowOffense;
            public bool AllowAttackFacing;
            public bool PrimaryAttack;
            public bool SecondaryAttack;
            public bool Skill;
            public bool Ultimate;
            public bool OffenseSuppressed;
            public bool TargetLocked;
            public bool PathFailed;
            public PlatformPathCompletionKind PathKind;
            public string RequestReason;
            public string RefreshReason;
            public string FinalInputSource;
            public string CommandList;
            public Vector2 NavigationTarget;
            public string ExitDoorTarget;
            public PlayerAutoPilotRoomObjectiveType RoomObjective;
            public int RoomObjectiveTargetId;
            public float RoomObjectiveRouteCost;
            public int ReachableTargetCount;
            public int UnreachableTargetCount;
            public float PathDeviation;
            public string AuthorityReason;
            public bool CanLocalAttack;
            public float DistanceToTarget;
            public float HeightDeltaToTarget;
            public float HealthPercent;
            public int NearbyThreatCount;
            public int DefensiveRetreatDirection;
            public bool DefensiveRetreatBlocked;

            /// <summary>
            /// Renders every field as a single comma-separated line prefixed with "#" and the given
            /// index; vectors use two decimals, and HealthPercent uses P0, so a fraction of 0.456
            /// prints as a whole percent of about 46.
            /// </summary>
            public string ToSummary(int index)
            {
                var summary = new StringBuilder();
                summary.AppendFormat("#{0} GameState={1}, Phase={2}, Player={3}, Target={4}, ", index, GameState, Phase, PlayerPosition.ToString("F2"), Target);
                summary.AppendFormat("PathKind={0}, RequestReason={1}, RefreshReason={2}, ", PathKind, RequestReason, RefreshReason);
                summary.AppendFormat("AuthorityReason={0}, CanLocalAttack={1}, ", AuthorityReason, CanLocalAttack);
                summary.AppendFormat("DistanceToTarget={0:F2}, HeightDeltaToTarget={1:F2}, ", DistanceToTarget, HeightDeltaToTarget);
                summary.AppendFormat("HealthPercent={0:P0}, NearbyThreatCount={1}, ", HealthPercent, NearbyThreatCount);
                summary.AppendFormat("DefensiveRetreatDirection={0}, DefensiveRetreatBlocked={1}, ", DefensiveRetreatDirection, DefensiveRetreatBlocked);
                summary.AppendFormat("ResolvedTarget={0}, CommandType={1}, ", ResolvedTarget.ToString("F2"), CommandType);
                summary.AppendFormat("CommandTarget={0}, FacingDirection={1}, ", CommandTarget.ToString("F2"), FacingDirection);
                summary.AppendFormat("Move={0}, Dash={1}, Jump={2}, JumpHold={3}, PlayerState={4}, Vy={5:F2}, ", Move.ToString("F2"), Dash, Jump, JumpHold, PlayerState, VerticalVelocity);
                summary.AppendFormat("Ground={0}, GroundOneWay={1}, Ceiling={2}, WallAhead={3}, ", Grounded, GroundOneWay, Ceiling, WallAhead);
                summary.AppendFormat("JumpWallTakeoffPending={0}, JumpWallTakeoffAnchorActive={1}, ", JumpWallTakeoffPending, JumpWallTakeoffAnchorActive);
                summary.AppendFormat("JumpWallTakeoffSourceEdgeX={0:F2}, JumpWallTakeoffSafeX={1:F2}, ControlMode={2}, ", JumpWallTakeoffSourceEdgeX, JumpWallTakeoffSafeX, ControlMode);
                summary.AppendFormat("JumpWallClimbActive={0}, JumpWallContactBoostPending={1}, ", JumpWallClimbActive, JumpWallContactBoostPending);
                summary.AppendFormat("JumpWallContactBoostDeliveryStarted={0}, JumpWallContactBoostPendingFrames={1}, ", JumpWallContactBoostDeliveryStarted, JumpWallContactBoostPendingFrames);
                summary.AppendFormat("JumpWallContactBoostIssued={0}, JumpWallContactBoostClosed={1}, ", JumpWallContactBoostIssued, JumpWallContactBoostClosed);
                summary.AppendFormat("JumpWallContactTraversalActive={0}, JumpWallLandingCommitActive={1}, ", JumpWallContactTraversalActive, JumpWallLandingCommitActive);
                summary.AppendFormat("JumpWallCeilingRetreatActive={0}, JumpWallRecoveryActive={1}, ", JumpWallCeilingRetreatActive, JumpWallRecoveryActive);
                summary.AppendFormat("JumpWallGroundedRetrySettleActive={0}, JumpWallGroundedRetryTakeoffIssued={1}, ", JumpWallGroundedRetrySettleActive, JumpWallGroundedRetryTakeoffIssued);
                summary.AppendFormat("JumpTraversalStallFrames={0}, ", JumpTraversalStallFrames);
                summary.AppendFormat("AllowOffense={0}, AllowAttackFacing={1}, ", AllowOffense, AllowAttackFacing);
                summary.AppendFormat("PrimaryAttack={0}, SecondaryAttack={1}, Skill={2}, Ultimate={3}, ", PrimaryAttack, SecondaryAttack, Skill, Ultimate);
                summary.AppendFormat("OffenseSuppressed={0}, ", OffenseSuppressed);
                summary.AppendFormat("TargetLocked={0}, PathFailed={1}, FinalInputSource={2}, ", TargetLocked, PathFailed, FinalInputSource);
                summary.Append("NavigationTarget=").Append(NavigationTarget.ToString("F2")).Append(", ExitDoorTarget=").Append(ExitDoorTarget).Append(", ");
                summary.AppendFormat("RoomObjective={0}, RoomObjectiveTargetId={1}, ", RoomObjective, RoomObjectiveTargetId);
                summary.AppendFormat("RoomObjectiveRouteCost={0:F2}, ", RoomObjectiveRouteCost);
                summary.AppendFormat("ReachableTargetCount={0}, UnreachableTargetCount={1}, ", ReachableTargetCount, UnreachableTargetCount);
                // CommandList is passed through FormatDiagnosticValue with
                // DiagnosticFrameCommandListMaxLength, unlike the other string fields, which are
                // printed as they are.
                summary.AppendFormat("PathDeviation={0:F2}, CommandList={1}", PathDeviation, FormatDiagnosticValue(CommandList, DiagnosticFrameCommandListMaxLength));
                return summary.ToString();
            }
        }

        /// <summary>
        /// Charge tracking runs first, then each action flag in the frame stamps its time with
        /// playerNow; only lastDashTime comes from the player's state rather than from the frame.
        /// </summary>
        private void TrackActionTimes(PlayerAutoPilotInputFrame frame, PlayerAutoPilotContext context)
        {
            TrackPrimaryCharge(frame, context);
            if (frame.Dash)
            {
                lastDashRequestTime = playerNow;
            }

            // Reads the live state machine, so lastDashTime keeps advancing on every tick spent
            // dashing, not only on the tick the dash was requested.
            if (player.StateMachine?.CurrentState == player.DashState)
            {
                lastDashTime = playerNow;
            }

            if (frame.Skill)
            {
                lastSkillTime = playerNow;
            }
            if (frame.Ultimate)
            {
                lastUltimateTime = playerNow;
            }
            if (frame.Interact)
            {
                lastInteractTime = playerNow;
            }
        }

        /// <summary>
        /// A small hold/release state machine: the first PrimaryAttack tick starts a hold, later
        /// held ticks change nothing, and the first tick without PrimaryAttack ends the hold and
        /// opens a release window. Example: release at playerNow 10 with a 0.2 duration keeps the
        /// window open until 10.2.
        /// </summary>
        private void TrackPrimaryCharge(PlayerAutoPilotInputFrame frame, PlayerAutoPilotContext context)
        {
            // Clearing every tick while charging is disabled or unsupported keeps a hold begun
            // under an earlier weapon or setting from carrying over.
            if (!settings.UseChargedPrimaryAttack || !primaryWeaponSupportsCharge)
            {
                ResetChargeState();
                return;
            }

            if (frame.PrimaryAttack)
            {
                // Returning here keeps the original primaryChargeStartTime for the whole hold.
                if (isPrimaryCharging)
                {
                    return;
                }

                isPrimaryCharging = true;
                primaryChargeStartTime = playerNow;
                return;
            }

            if (!isPrimaryCharging)
            {
                return;
            }

            // Reached only on the first tick after PrimaryAttack drops, since isPrimaryCharging is
            // cleared here.
            isPrimaryCharging = false;
            primaryChargeReleaseUntil = playerNow + ResolvePrimaryChargeReleaseDuration(context, settings);
        }

        /// <summary>
        /// Uses the configured release duration, or its default when not positive; if a ranged
        /// post-shot retreat applies, the window is stretched to the longer retreat duration.
        /// Example: release 0.15 and retreat 0.4 give 0.4.
        /// </summary>
        private static float ResolvePrimaryChargeReleaseDuration(PlayerAutoPilotContext context, PlayerAutoPilotSettings settings)
        {
            if (settings == null)
            {
                settings = PlayerAutoPilotSettings.Default;
            }

            var releaseDuration = settings.PrimaryChargeReleaseDuration > 0f
                ? settings.PrimaryChargeReleaseDuration
                : PlayerAutoPilotSettings.DefaultPrimaryChargeReleaseDuration;
            if (!ShouldUseRangedPostShotRetreat(context, settings))
            {
                return releaseDuration;
            }

            var retreatDuration = settings.RangedPostShotRetreatDuration > 0f
                ? settings.RangedPostShotRetreatDuration
                : PlayerAutoPilotSettings.DefaultRangedPostShotRetreatDuration;
            return Mathf.Max(releaseDuration, retreatDuration);
        }

        /// <summary>
        /// True only with a target, defensive spacing on, the retreat not blocked and positive
        /// health, then only when threats reach the emergency count and either health is at or
        /// below the emergency percent or threats reach the crowd count, and finally only inside
        /// stop distance.
        /// </summary>
        private static bool ShouldUseRangedPostShotRetreat(PlayerAutoPilotContext context, PlayerAutoPilotSettings settings)
        {
            if (!context.HasTarget || !context.UseDefensiveCombatSpacing || context.DefensiveRetreatBlocked || context.HealthPercent <= 0f)
            {
                return false;
            }

            var emergencyThreatCount = settings.RangedEmergencyThreatCount > 0
                ? settings.RangedEmergencyThreatCount
                : PlayerAutoPilotSettings.DefaultRangedEmergencyThreatCount;
            var crowdThreatCount = settings.RangedCrowdRetreatThreatCount > 0
                ? settings.RangedCrowdRetreatThreatCount
                : PlayerAutoPilotSettings.DefaultRangedCrowdRetreatThreatCount;
            var emergencyPercent = settings.RangedEmergencyRetreatPercent > 0f
                ? settings.RangedEmergencyRetreatPercent
                : PlayerAutoPilotSettings.DefaultRangedEmergencyRetreatPercent;
            // Example with emergency count 2, crowd count 4 and percent 0.3: three threats at 0.5
            // health fail this test, three threats at 0.25 health pass, and four threats pass at
            // any health.
            if (!(context.NearbyThreatCount >= emergencyThreatCount
                && (context.HealthPercent <= emergencyPercent || context.NearbyThreatCount >= crowdThreatCount)))
            {
                return false;
            }

            // A positive stop distance from the context wins over the settings value; the test is
            // strict, so a target exactly at stop distance does not trigger the retreat.
            var stopDistance = context.StopDistance > 0f ? context.StopDistance : settings.StopDistance;
            return Vector2.Distance(context.PlayerPosition, context.TargetPosition) < stopDistance;
        }

        private void ResetChargeState()
        {
            isPrimaryCharging = false;
            primaryChargeStartTime = -999f;
            primaryChargeReleaseUntil = -999f;
        }

        /// <summary>
        /// All four capability fields are cleared first, so any early return leaves the weapon
        /// treated as unequipped with no charge and no defensive spacing.
        /// </summary>
        private void ResolvePrimaryWeaponCapabilities()
        {
            primaryWeaponSupportsCharge = false;
            primaryWeaponUsesDefensiveSpacing = false;
            primaryWeaponIsEquipped = false;
            primaryWeaponChargeHoldDuration = 0f;
            if (player == false || player.Core.TryGetWeaponRuntime(WeaponType.Primary, out var primaryRuntime) == false)
            {
                return;
            }

            var weaponData = primaryRuntime?.WeaponData;
            if (weaponData == null)
            {
                return;
            }

            primaryWeaponIsEquipped = true;
            // Defensive spacing is enabled whenever the weapon data carries AttackRangedData.
            primaryWeaponUsesDefensiveSpacing = weaponData.GetData<AttackRangedData>() != null;
            var chargeData = weaponData.GetData<WeaponChargeData>();
            // Charging counts as usable only with charge data, a charge state among EnableStates,
            // at least one charge and a positive time per charge.
            primaryWeaponSupportsCharge = IsUsablePrimaryChargeCapability(
                chargeData != null,
                weaponData.EnableStates != null && weaponData.EnableStates.Contains(WeaponStateType.charge),
                chargeData?.MaxCharges ?? 0,
                chargeData?.TimePerCharge ?? 0f);
            if (primaryWeaponSupportsCharge)
            {
                // The hold lasts the longer of the configured hold and one charge time plus the
                // time allowed after max charges. Example: setting 0.5, TimePerCharge 0.4 and
                // MaxTimeAfterMaxCharges 0.3 give 0.7.
                primaryWeaponChargeHoldDuration = Mathf.Max(
                    settings.PrimaryChargeHoldDuration,
                    chargeData.TimePerCharge + chargeData.MaxTimeAfterMaxCharges);
            }
        }

        /// <summary>
        /// Reads the weapon runtime's current state rather than input intent, returning true in any
        /// of the four charge or accurate states; it is false whenever the weapon is not marked as
        /// charge capable.
        /// </summary>
        private bool IsPrimaryWeaponChargeReady()
        {
            if (primaryWeaponSupportsCharge == false || player == false || player.Core.TryGetWeaponRuntime(WeaponType.Primary, out var primaryRuntime) == false)
            {
                return false;
            }

            var state = primaryRuntime.CurrentState;
            return state == WeaponStateType.charge
                || state == WeaponStateType.accurate
                || state == WeaponStateType.accurateExtra
                || state == WeaponStateType.chargeExtra;
        }

        private static bool IsUsablePrimaryChargeCapability(bool hasChargeData, bool hasChargeState, int maxCharges, float timePerCharge)
        {
            return hasChargeData && hasChargeState && maxCharges > 0 && timePerCharge > 0f;
        }

        /// <summary>
        /// True while the hold is active or during the release window after it, and only while
        /// charged attacks are enabled and the weapon supports them.
        /// </summary>
        private bool IsInPrimaryChargeWindow => settings.UseChargedPrimaryAttack
            && primaryWeaponSupportsCharge
            && (isPrimaryCharging || playerNow < primaryChargeReleaseUntil);

        // Pure PrimaryAttack-only detector: watches offense-allowed target health across control ticks.
        private void UpdateAttackProgressWatchdog(PlayerAutoPilotInputFrame frame)
        {
            // Offense counts as allowed only with a valid target, a decision that allows offense,
            // and either an offensive action this frame or an open charge window, so a hold or its
            // release window keeps the watchdog watching even without a press.
            var isOffenseAllowed = PlayerAutoPilotTargeting.IsValidTarget(currentTarget)
                && lastControlDecision.AllowOffense
                && (frame.HasOffensiveAction || IsInPrimaryChargeWindow);

            var targetId = 0;
            var currentHealth = 0f;
            // A target without a Stats component is reported as no offense, with id 0 and health
            // 0.
            if (isOffenseAllowed && currentTarget.TryGetCoreComponent<Stats>(out var stats))
            {
                targetId = currentTarget.GetInstanceID();
                currentHealth = stats.Health.CurrentValue;
            }
            else
            {
                isOffenseAllowed = false;
            }

            // The watchdog is a value passed in and returned, so the result must be assigned back
            // for the tick to take effect.
            attackWatchdog = PlayerAutoPilotAttackWatchdog.Tick(attackWatchdog, Time.frameCount, isOffenseAllowed, targetId, currentHealth);
        }

        /// <summary>
        /// A null or destroyed target is never reported as suppressed.
        /// </summary>
        private bool IsAttackWatchdogSuppressed(Core target)
        {
            return target && PlayerAutoPilotAttackWatchdog.IsSuppressed(in attackWatchdog, target.GetInstanceID(), Time.frameCount);
        }

        /// <summary>
        /// Inclusive of SuppressUntilFrame: with a deadline of frame 120, suppression still counts
        /// on frame 120 and ends on frame 121.
        /// </summary>
        public bool IsAnySuppressionActive
        {
            get
            {
                return attackWatchdog.SuppressedTargetId != 0 &&
                    Time.frameCount <= attackWatchdog.SuppressUntilFrame;
            }
        }

        /// <summary>
        /// 0 means no target, the same convention PlatformNavigationSession uses for TargetId.
        /// </summary>
        public int CurrentTargetInstanceId
        {
            get { return currentTarget ? currentTarget.GetInstanceID() : 0; }
        }

        /// <summary>
        /// Returns 0 when there is no target or it has no Stats component, so 0 cannot be told
        /// apart from a dead target.
        /// </summary>
        public float CurrentTargetHealth
        {
            get
            {
                return currentTarget && currentTarget.TryGetCoreComponent<Stats>(out var stats) ? stats.Health.CurrentValue : 0f;
            }
        }

        public float CurrentTargetMaxHealth
        {
            get
            {
                return currentTarget && currentTarget.TryGetCoreComponent<Stats>(out var stats) ? stats.Health.MaxValue : 0f;
            }
        }

        public int AttackWatchdogNoProgressFrames
        {
            get { return attackWatchdog.NoProgressFrames; }
        }

        /// <summary>
        /// Reads lastAppliedFrame, so it reports the most recently applied input rather than one
        /// still being composed.
        /// </summary>
        public bool HasOffensiveActionThisFrame
        {
            get { return lastAppliedFrame.HasOffensiveAction; }
        }

        public bool IsDashRequestedThisFrame
        {
            get { return lastAppliedFrame.Dash; }
        }

        /// <summary>
        /// Unlike IsDashRequestedThisFrame, this checks the player's real state, so a requested
        /// dash that has not started reads false.
        /// </summary>
        public bool IsActuallyDashing
        {
            get { return player && player.StateMachine?.CurrentState == player.DashState; }
        }

        /// <summary>
        /// Three charge probes answer different questions: this one the weapon's actual state,
        /// IsInputIntentCharging the hold plus release window, and IsInputIntentHoldingCharge the
        /// hold alone.
        /// </summary>
        public bool IsWeaponActuallyCharging
        {
            get { return IsPrimaryWeaponChargeReady(); }
        }

        public bool IsInputIntentCharging
        {
            get { return IsInPrimaryChargeWindow; }
        }

        public bool IsInputIntentHoldingCharge
        {
            get { return isPrimaryCharging; }
        }

        public bool IsInLocalCombatMode
        {
            // Terminal/Failed must not fall back into old local combat behavior. Only
            // explicit LocalCombat decisions are script-driven combat mode.
            get { return lastControlDecision.Mode == PlayerAutoPilotControlMode.LocalCombat; }
        }
    }
}
