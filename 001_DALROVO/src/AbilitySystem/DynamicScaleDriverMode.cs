namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// What advances a scale profile: elapsed time, distance moved from where the request
    /// arrived (Move and TraveledDistance), or a projectile's lifetime.
    /// </summary>
    public enum DynamicScaleDriverMode
    {
        Time,
        Move,
        TraveledDistance,
        ProjectileLifetime
    }
}
