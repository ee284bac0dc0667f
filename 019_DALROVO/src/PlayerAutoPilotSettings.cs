/*
 * A serializable tuning block for the autopilot, editable in the Unity inspector. It covers melee
 * and ranged spacing, dash, skill and charge timing, navigation and interaction distances, and
 * route-cache limits. The ranged and charge-release defaults are also public constants, so code
 * can read them without an instance.
 */
using System;
using UnityEngine;

namespace DALROVO
{
    [Serializable]
    public class PlayerAutoPilotSettings
    {
        public const float DefaultRangedAttackDistance = 8f;
        public const float DefaultRangedWalkAttackDistance = 12f;
        public const float DefaultRangedStopDistance = 6f;
        public const float DefaultRangedThreatDashDistance = 4.5f;
        public const float DefaultRangedThreatTargetSwitchAdvantage = 0.25f;
        public const float DefaultRangedDashInterval = 0.75f;
        public const float DefaultRangedEmergencyRetreatPercent = 0.8f;
        public const int DefaultRangedEmergencyThreatCount = 2;
        public const int DefaultRangedCrowdRetreatThreatCount = 3;
        public const float DefaultRangedPostShotRetreatDuration = 0.35f;
        public const float DefaultPrimaryChargeReleaseDuration = 0.05f;

        /// <summary>
        /// Min and Range are Unity inspector attributes that clamp values edited in the inspector,
        /// not values assigned from code, so values set in code can fall outside these bounds.
        /// </summary>
        [Min(0.1f)] public float AttackDistance = 3f;
        [Min(0.1f)] public float StopDistance = 2.2f;
        [Min(0.1f)] public float RangedAttackDistance = DefaultRangedAttackDistance;
        [Min(0.1f)] public float RangedWalkAttackDistance = DefaultRangedWalkAttackDistance;
        [Min(0.1f)] public float RangedStopDistance = DefaultRangedStopDistance;
        [Min(0.1f)] public float RangedThreatDashDistance = DefaultRangedThreatDashDistance;
        [Min(0f)] public float RangedThreatTargetSwitchAdvantage = DefaultRangedThreatTargetSwitchAdvantage;
        [Min(0.1f)] public float RangedDashInterval = DefaultRangedDashInterval;
        /// <summary>
        /// The bounds from 0.05 to 0.95 treat the percent fields as fractions, so 0.8 means 80
        /// percent.
        /// </summary>
        [Range(0.05f, 0.95f)] public float RangedEmergencyRetreatPercent = DefaultRangedEmergencyRetreatPercent;
        [Min(1)] public int RangedEmergencyThreatCount = DefaultRangedEmergencyThreatCount;
        [Min(2)] public int RangedCrowdRetreatThreatCount = DefaultRangedCrowdRetreatThreatCount;
        [Min(0.05f)] public float RangedPostShotRetreatDuration = DefaultRangedPostShotRetreatDuration;
        [Min(0.05f)] public float AttackHeightTolerance = 0.9f;
        [Range(0.05f, 0.95f)] public float LowHealthDashPercent = 0.35f;
        [Min(0.1f)] public float ThreatDashDistance = 1.4f;
        [Min(0.1f)] public float DodgeThroughThreatDistance = 0.9f;
        [Min(0.1f)] public float DashInterval = 1.25f;
        [Min(0.02f)] public float DashRetryInterval = 0.15f;
        [Min(0.1f)] public float SkillInterval = 3f;
        [Min(0.1f)] public float UltimateInterval = 8f;
        public bool UseChargedPrimaryAttack = true;
        [Min(0.1f)] public float PrimaryChargeHoldDuration = 0.85f;
        [Min(0.02f)] public float PrimaryChargeReleaseDuration = DefaultPrimaryChargeReleaseDuration;
        public bool EnableExitNavigation = true;
        public bool UsePlatformPathfinding = true;
        [Min(0.1f)] public float NavigationStopDistance = 0.7f;
        [Min(0.1f)] public float ExitInteractDistance = 1.2f;
        [Min(0.1f)] public float InteractPulseInterval = 0.5f;
        [Min(0.05f)] public float PlatformPathRequestInterval = 0.25f;
        [Min(0.05f)] public float PlatformPathTargetRefreshDistance = 0.5f;
        [Min(1)] public int MaxRouteQueriesPerFrame = 6;
        [Min(1)] public int RouteScoreCacheMaxEntries = 128;
        [Min(1)] public int RouteScoreCacheMaxAgeFrames = 20;
        /// <summary>
        /// Min(0.1) matches the 0.1 floor that the route cache's key creation applies to its grid
        /// size.
        /// </summary>
        [Min(0.1f)] public float RouteScoreCacheGridSize = 1f;
        [Min(0.1f)] public float ElevatedTargetMinHeight = 1.2f;
        [Min(0.01f)] public float ElevatedTargetFacingDeadZone = 0.25f;

        /// <summary>
        /// Builds a fresh instance on every access, so changing one Default result never affects a
        /// later one.
        /// </summary>
        public static PlayerAutoPilotSettings Default => new PlayerAutoPilotSettings();
    }
}
