namespace DALROVO.Projectiles
{
    /// <summary>
    /// Unknown is zero, so any disable without a set reason reads as Unknown.
    /// </summary>
    public enum ProjectileDisableReason
    {
        /// <summary>
        /// Disabled for an reason outside the projectile's own distance/lifetime lifecycle,
        /// such as parry, shield interception, core disable, or environment contact.
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// Hit the environment.
        /// </summary>
        EnvironmentContact = 1,

        /// <summary>
        /// Disabled by CoreMoving guardrail after reaching lifetime independent of explicit endpoint.
        /// </summary>
        TimeoutOrDistance = 2,

        /// <summary>
        /// Reached the explicit endpoint.
        /// </summary>
        ReachedEndpoint = 3,

        /// <summary>
        /// Disabled before reaching the explicit distance endpoint.
        /// </summary>
        Timeout = 4,

        /// <summary>
        /// Disabled after reaching the explicit distance endpoint.
        /// </summary>
        DistanceLimit = 5,
        HitSettlement = 6,
        ImpactLimit = 7,
        PierceLimit = 8
    }
}
