using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// The resolved per-frame decision: which channel the controller trusts this
    /// frame, the platform frame to execute (if any), the local combat plane target
    /// (if any), and why.
    ///
    /// PlatformFrame is populated for platform navigation, platform ranged combat,
    /// exit and no-path-recover decisions.
    /// CombatPlaneTarget is populated only when Decision.Mode == ArrivedCombatPlane.
    /// CanLocalAttack reports distance-to-target readiness.
    /// DistanceToTarget / HeightDeltaToTarget are carried through for diagnostics.
    /// </summary>
    public readonly struct PlayerAutoPilotAuthorityResult
    {
        public readonly PlayerAutoPilotControlDecision Decision;
        public readonly PlayerAutoPilotInputFrame PlatformFrame;
        public readonly Vector2 CombatPlaneTarget;
        public readonly bool HasCombatPlaneTarget;
        public readonly bool CanLocalAttack;
        public readonly float DistanceToTarget;
        public readonly float HeightDeltaToTarget;
        // Human-readable reason, used by diagnostics.
        public readonly string AuthorityReason;

        public PlayerAutoPilotAuthorityResult(
            PlayerAutoPilotControlDecision decision,
            PlayerAutoPilotInputFrame platformFrame,
            Vector2 combatPlaneTarget,
            bool hasCombatPlaneTarget,
            bool canLocalAttack,
            float distanceToTarget,
            float heightDeltaToTarget,
            string authorityReason)
        {
            Decision = decision;
            PlatformFrame = platformFrame;
            CombatPlaneTarget = combatPlaneTarget;
            HasCombatPlaneTarget = hasCombatPlaneTarget;
            CanLocalAttack = canLocalAttack;
            DistanceToTarget = distanceToTarget;
            HeightDeltaToTarget = heightDeltaToTarget;
            AuthorityReason = authorityReason;
        }
    }

    /// <summary>
    /// The single choke point where "which channel does the controller trust this
    /// frame?" is decided.
    ///
    /// The order:
    ///   1. Exit / Interact objectives without a target: the path command drives
    ///      the approach if active, otherwise the Exit decision is emitted.
    ///   2. Arrival on the resolved combat plane after the path completed.
    ///   3. Local combat if the target is within attack distance and height
    ///      tolerance, not watchdog-suppressed, and we are grounded or have no
    ///      path command.
    ///   4. Platform ranged combat while a walk or traversal command is active
    ///      inside ranged reach (opt-in via UseDefensiveCombatSpacing).
    ///   5. Platform navigation when a path command is active.
    ///   6. PathFailed with a fallback frame → NoPathRecover.
    ///   7. Watchdog suppression → idle; otherwise local combat.
    /// </summary>
    public static class PlayerAutoPilotAuthorityResolver
    {
        // Resolve the per-frame control path. Pure: no Unity scene access.
        public static PlayerAutoPilotAuthorityResult Resolve(PlayerAutoPilotAuthorityRequest request)
        {
            // Shared combat-readiness inputs, computed over explicit values so the
            // resolver stays testable.
            Vector2 offset = request.TargetPosition - request.PlayerPosition;
            // Without a target, distance and height fall to 0. Callers must still check HasTarget,
            // because 0 looks like being in range.
            float dist = request.HasTarget ? offset.magnitude : 0f;
            float deltaY = request.HasTarget ? offset.y : 0f;
            bool canLocalAttack = request.HasTarget
                                  && dist <= request.AttackDistance
                                  && Mathf.Abs(deltaY) <= request.AttackHeightTolerance;

            // CanLocalAttack remains the raw "enemy is attack-readable" flag, while
            // SuppressLocalAttackOverride prevents it from taking authority.
            bool combatAuthorityReady = canLocalAttack && !request.SuppressLocalAttackOverride;

            // Dual-mode ranged combat: the platform path still owns horizontal
            // motion but the target is inside total ranged reach. We accept this
            // as platform-bridge authority so the bot moves along the path while
            // offense stays allowed.
            bool platformPathActiveForCombat = request.Objective == PlayerAutoPilotObjective.Combat
                                               && request.HasTarget
                                               && request.HasPathCommand
                                               && request.HasPlatformFrame
                                               && request.UseDefensiveCombatSpacing
                                               && !request.SuppressLocalAttackOverride
                                               && request.PlatformFrame.HasMove
                                               && dist <= Mathf.Max(request.AttackDistance, request.RangedWalkAttackDistance)
                                               && Mathf.Abs(deltaY) <= request.AttackHeightTolerance;

            // Walk ranged offense needs grounded, mostly horizontal movement (|x| > 0.1, |y| <
            // 0.1) with no jump, jump hold or drop. Any vertical intent hands control back to
            // plain navigation.
            bool platformWalkActiveCommand = platformPathActiveForCombat
                                             && request.PathCommandType == PlayerAutoPilotPlatformCommandType.Walk
                                             && request.IsGrounded
                                             && Mathf.Abs(request.PlatformFrame.Move.x) > 0.1f
                                             && Mathf.Abs(request.PlatformFrame.Move.y) < 0.1f
                                             && !request.PlatformFrame.Jump
                                             && !request.PlatformFrame.JumpHold
                                             && !request.PlatformFrame.ForceDropDown;

            // Traversal commands may keep offense while the platform frame moves
            // toward the target, but without attack facing.
            bool platformMovingTowardTargetX = Mathf.Abs(offset.x) > 0.1f
                                               && Mathf.Abs(request.PlatformFrame.Move.x) > 0.1f
                                               && Mathf.Sign(request.PlatformFrame.Move.x) == Mathf.Sign(offset.x);
            // Traversal ranged offense applies only when the frame's x sign matches the target's
            // side. Moving away from the target drops to plain navigation.
            bool platformPathActiveForTraversalCombat = platformPathActiveForCombat
                                                        && PlayerAutoPilotPlatformNavigation.IsTraversalCommand(request.PathCommandType)
                                                        && platformMovingTowardTargetX;

            // Exit / Interact without a target: an active path drives the approach,
            // otherwise emit the Exit decision.
            switch (request.Objective)
            {
                case PlayerAutoPilotObjective.ExitRoom:
                case PlayerAutoPilotObjective.Interact:
                    // With a target, Exit and Interact fall through to the combat checks below, so
                    // an enemy interrupts the objective.
                    if (!request.HasTarget)
                    {
                        if (request.HasPathCommand)
                        {
                            return PathCommandResult(request, canLocalAttack, dist, deltaY);
                        }
                        return request.HasPlatformFrame
                            ? BuildResult(
                                PlayerAutoPilotControlDecision.Exit("Exit"),
                                request.PlatformFrame,
                                Vector2.zero,
                                hasCombatPlaneTarget: false,
                                canLocalAttack,
                                dist,
                                deltaY,
                                "ExitObjective")
                            : BuildResult(
                                PlayerAutoPilotControlDecision.Exit("Exit"),
                                PlayerAutoPilotInputFrame.Empty,
                                Vector2.zero,
                                hasCombatPlaneTarget: false,
                                canLocalAttack,
                                dist,
                                deltaY,
                                "ExitObjective");
                    }
                    // The Combat objective and other objectives skip this switch entirely.
                    break;
            }

            // Step 1: arrival — path finished AND already on combat plane.
            // Combat is now active; local authority takes over.
            if (request.PathComplete && request.PlayerOnResolvedPlane && request.HasTarget && !request.SuppressLocalAttackOverride)
            {
                // Arrival wins over the local-attack check even when out of attack range. The
                // combat plane target comes from ResolvedTarget, not from TargetPosition.
                return BuildResult(
                    PlayerAutoPilotControlDecision.ArrivedCombatPlane("ArrivedCombatPlane"),
                    PlayerAutoPilotInputFrame.Empty,
                    request.ResolvedTarget,
                    hasCombatPlaneTarget: true,
                    canLocalAttack,
                    dist,
                    deltaY,
                    "ArrivedCombatPlane");
            }

            // Local combat takes the wheel when aligned and ready,
            // even if the platform has not declared PathComplete yet.
            if (combatAuthorityReady && (request.IsGrounded || !request.HasPathCommand))
            {
                // Airborne with an active path, local combat is refused so a jump or drop in
                // progress is not cut short.
                string combatAuthorityReason = request.PathFailed
                    ? "PathFailedButLocalAttack"
                    : request.HasPathCommand ? "LocalAttackOverridesPath"
                    : "LocalCombat";
                // canLocalAttack is forced true here, because combatAuthorityReady already implies
                // it.
                return BuildResult(
                    PlayerAutoPilotControlDecision.LocalCombat("LocalCombat"),
                    PlayerAutoPilotInputFrame.Empty,
                    Vector2.zero,
                    hasCombatPlaneTarget: false,
                    canLocalAttack: true,
                    dist,
                    deltaY,
                    combatAuthorityReason);
            }

            // Step 2: grounded horizontal walk inside ranged reach. The platform
            // frame keeps driving the walk while offense is allowed.
            if (platformWalkActiveCommand)
            {
                return BuildResult(
                    PlayerAutoPilotControlDecision.PlatformRangedCombat("PlatformRangedCombat"),
                    request.PlatformFrame,
                    Vector2.zero,
                    hasCombatPlaneTarget: false,
                    canLocalAttack,
                    dist,
                    deltaY,
                    "ActiveWalkCommandWithRangedOffense");
            }

            // Checked after the walk case, so a grounded horizontal walk gets attack facing before
            // traversal is considered.
            if (platformPathActiveForTraversalCombat)
            {
                return BuildResult(
                    PlayerAutoPilotControlDecision.PlatformRangedCombat("PlatformRangedTraversalCombat", allowAttackFacing: false),
                    request.PlatformFrame,
                    Vector2.zero,
                    hasCombatPlaneTarget: false,
                    canLocalAttack,
                    dist,
                    deltaY,
                    "ActiveTraversalCommandWithRangedOffense");
            }

            // Step 3: platform bridge. A path command is active and we are not in a
            // local combat-readiness override. Run the platform frame instead of the
            // combat plane logic below.
            if (request.HasPathCommand)
            {
                // An active path always wins from here, even after PathFailed, so NoPathRecover
                // only runs once the path command is cleared.
                return PathCommandResult(request, canLocalAttack, dist, deltaY);
            }

            // Step 4: path failed and local repositioning can still run.
            if (request.PathFailed && request.HasFallbackFrame)
            {
                return BuildResult(
                    PlayerAutoPilotControlDecision.NoPathRecover("NoPathRecover"),
                    request.FallbackFrame,
                    Vector2.zero,
                    hasCombatPlaneTarget: false,
                    canLocalAttack,
                    dist,
                    deltaY,
                    "NoPathRecover");
            }

            // Step 4: watchdog suppression with no path → pin idle.
            if (request.SuppressLocalAttackOverride && request.HasTarget)
            {
                // Suppression pins idle instead of the local-combat fallback, which would
                // otherwise keep attacking the stalled target.
                return BuildResult(
                    PlayerAutoPilotControlDecision.PlatformIdle("WatchdogSuppressed"),
                    PlayerAutoPilotInputFrame.Empty,
                    Vector2.zero,
                    hasCombatPlaneTarget: false,
                    canLocalAttack,
                    dist,
                    deltaY,
                    "WatchdogSuppressed");
            }

            // Step 4: idle local combat fallback.
            return BuildResult(
                PlayerAutoPilotControlDecision.LocalCombat("LocalCombat"),
                PlayerAutoPilotInputFrame.Empty,
                Vector2.zero,
                hasCombatPlaneTarget: false,
                canLocalAttack,
                dist,
                deltaY,
                "LocalCombat");
        }

        private static PlayerAutoPilotAuthorityResult PathCommandResult(
            PlayerAutoPilotAuthorityRequest request,
            bool canLocalAttack,
            float distanceToTarget,
            float heightDeltaToTarget)
        {
            // A path command without a frame yields idle, not local combat, so a stale path can
            // hold the bot still.
            if (request.HasPlatformFrame)
            {
                return BuildResult(
                    PlayerAutoPilotControlDecision.PlatformNavigate("PlatformPath"),
                    request.PlatformFrame,
                    Vector2.zero,
                    hasCombatPlaneTarget: false,
                    canLocalAttack,
                    distanceToTarget,
                    heightDeltaToTarget,
                    "ActivePathCommand");
            }

            return BuildResult(
                PlayerAutoPilotControlDecision.PlatformIdle("PlatformPathIdle"),
                PlayerAutoPilotInputFrame.Empty,
                Vector2.zero,
                hasCombatPlaneTarget: false,
                canLocalAttack,
                distanceToTarget,
                heightDeltaToTarget,
                "ActivePathIdle");
        }

        private static PlayerAutoPilotAuthorityResult BuildResult(
            PlayerAutoPilotControlDecision decision,
            PlayerAutoPilotInputFrame platformFrame,
            Vector2 combatPlaneTarget,
            bool hasCombatPlaneTarget,
            bool canLocalAttack,
            float distanceToTarget,
            float heightDeltaToTarget,
            string authorityReason)
        {
            return new PlayerAutoPilotAuthorityResult(
                decision,
                platformFrame,
                combatPlaneTarget,
                hasCombatPlaneTarget,
                canLocalAttack,
                distanceToTarget,
                heightDeltaToTarget,
                authorityReason);
        }
    }
}
