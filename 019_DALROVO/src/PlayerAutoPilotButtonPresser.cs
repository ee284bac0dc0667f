/*
 * Declares the autopilot's shared vocabulary: two enums for control modes and objectives, and two
 * plain data records. The records bundle positions, path status, input frames, distances, timers,
 * flags and a settings reference. No methods live here, so these types only carry values between
 * the code that fills them and the code that reads them.
 */
namespace DALROVO
{
    public enum PlayerAutoPilotControlMode
    {
        /// <summary>
        /// None is the first member and so the zero value, so a default-initialized field of this
        /// type reads as None.
        /// </summary>
        None,
        PlatformNavigate,
        PlatformIdle,
        LocalCombat,
        ArrivedCombatPlane,
        Exit,
        NoPathRecover,
    }

    public enum PlayerAutoPilotObjective
    {
        /// <summary>
        /// As with the control mode, None is the zero value, so a default or unset objective reads
        /// as None.
        /// </summary>
        None,
        Combat,
        ExitRoom,
        Interact,
    }

    /// <summary>
    /// Being a struct, any field left unset reads as zero, false or the default frame, so a zero
    /// position alone cannot be told apart from an absent one; the paired Has* flags carry that
    /// distinction.
    /// </summary>
    public struct PlayerAutoPilotAuthorityRequest
    {
        public PlayerAutoPilotObjective Objective;
        public bool HasTarget;
        public bool HasNavigationTarget;
        public UnityEngine.Vector2 PlayerPosition;
        public UnityEngine.Vector2 TargetPosition;
        public UnityEngine.Vector2 ResolvedTarget;
        public bool HasPathCommand;
        public PlayerAutoPilotPlatformCommandType PathCommandType;
        public bool HasPlatformFrame;
        public PlayerAutoPilotInputFrame PlatformFrame;
        public bool PathComplete;
        public bool PlayerOnResolvedPlane;
        public bool PathFailed;
        public bool HasFallbackFrame;
        public PlayerAutoPilotInputFrame FallbackFrame;
        public float AttackDistance;
        public float RangedWalkAttackDistance;
        public float AttackHeightTolerance;
        public bool UseDefensiveCombatSpacing;
        public bool IsGrounded;
        public bool SuppressLocalAttackOverride;
    }

    public struct PlayerAutoPilotContext
    {
        public bool HasTarget;
        public bool HasNavigationTarget;
        public UnityEngine.Vector2 PlayerPosition;
        public UnityEngine.Vector2 TargetPosition;
        public UnityEngine.Vector2 NavigationTargetPosition;
        public bool HasNavigationMoveTarget;
        public UnityEngine.Vector2 NavigationMoveTargetPosition;
        public bool HasNavigationInteractTarget;
        public UnityEngine.Vector2 NavigationInteractTargetPosition;
        public float HealthPercent;
        public float Time;
        public float LastDashTime;
        public float LastDashRequestTime;
        public float LastSkillTime;
        public float LastUltimateTime;
        public float LastInteractTime;
        public bool IsPrimaryCharging;
        public bool IsPrimaryChargeReady;
        public float PrimaryChargeStartTime;
        public float PrimaryChargeReleaseUntil;
        public bool SuppressDodgeDash;
        public bool SuppressCloseRangeRetreat;
        public float AttackDistance;
        public float StopDistance;
        public float ThreatDashDistance;
        public float DashInterval;
        public float PrimaryChargeHoldDuration;
        public bool UseDefensiveCombatSpacing;
        public bool DefensiveRetreatBlocked;
        public int NearbyThreatCount;
        public int DefensiveRetreatDirection;
        /// <summary>
        /// Settings is a class reference, so copies of this struct share one settings object rather
        /// than holding separate copies of it.
        /// </summary>
        public PlayerAutoPilotSettings Settings;
    }
}
