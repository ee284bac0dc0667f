namespace TelnoLio.Activity
{
    /// <summary>
    /// How much an agent is simulated, from full (Active) to none (Frozen). Deeper levels have
    /// larger values, so the shallower of two levels is the smaller one.
    /// </summary>
    public enum ActivityLevel
    {
        Active = 0,
        /// <summary>Reduced: decisions are throttled while the body keeps simulating.</summary>
        Rigidbody2DAwake = 1,
        /// <summary>Reduced with a sleeping body, so presentation can be culled too.</summary>
        Rigidbody2DSleeping = 2,
        /// <summary>Dormant: no decisions and no physics.</summary>
        Frozen = 3
    }
}
