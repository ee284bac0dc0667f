/*
 * Names each tunable summon setting, with explicit numbers from 0 to 25. Any setting stored as a
 * number keeps its meaning even if the members are reordered.
 */
namespace DALROVO.Summon;

public enum SummonSettingStatType
{
    LifeTime = 0,
    /// <summary>
    /// Under SummonCapacityScope.GroupTotal, this count is not used to reject a summon.
    /// </summary>
    MaxSummonCount = 1,
    FloatingChaseSpeed = 2,
    FloatingMaxFollowDistance = 3,
    FloatingLosLostTimeout = 4,
    FloatingTiltAngle = 5,
    FloatingRotationSmoothSpeed = 6,
    FloatingAimMaxTilt = 7,
    FloatingAimDeadZone = 8,
    FloatingOrbitRadius = 9,
    FloatingOrbitSpeed = 10,
    FloatingPositionSmoothSpeed = 11,
    FollowDistance = 12,
    MaxLeashDistance = 13,
    AggroRange = 14,
    ThreatMultiplier = 15,
    MoveSpeed = 16,
    JumpVelocity = 17,
    JumpCooldown = 18,
    MaxJumpHeight = 19,
    AirControlMultiplier = 20,
    GroundAheadCheckDistance = 21,
    JumpHeightThreshold = 22,
    StuckTimeout = 23,
    DroneTargetCount = 24,
    DroneReplenishDelay = 25
}
