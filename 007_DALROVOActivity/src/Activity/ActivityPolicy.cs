using System;

namespace TelnoLio.Activity
{
    /// <summary>
    /// Distance rules of an agent. Within FullDistance of an observer it is Active; it leaves
    /// Active only beyond FullDistance + Hysteresis, goes Frozen beyond DormantDistance and comes
    /// back from Frozen within DormantDistance - Hysteresis. Going deeper waits DowngradeDelay
    /// seconds; going shallower is immediate. Reduced agents decide once per ReducedInterval.
    /// </summary>
    public readonly struct ActivityPolicy
    {
        public ActivityPolicy(float fullDistance, float dormantDistance, float hysteresis, float downgradeDelay, float reducedInterval)
        {
            if (!IsValid(fullDistance) || !IsValid(dormantDistance) || !IsValid(hysteresis) || !IsValid(downgradeDelay))
                throw new ArgumentException("Activity distances and delays must be finite and not negative.");
            if (dormantDistance < fullDistance + hysteresis)
                throw new ArgumentException("Dormant distance must be at least full distance plus hysteresis.", nameof(dormantDistance));
            if (!IsValid(reducedInterval) || reducedInterval <= 0f)
                throw new ArgumentException("Reduced interval must be positive.", nameof(reducedInterval));
            FullDistance = fullDistance;
            DormantDistance = dormantDistance;
            Hysteresis = hysteresis;
            DowngradeDelay = downgradeDelay;
            ReducedInterval = reducedInterval;
        }

        public float FullDistance { get; }
        public float DormantDistance { get; }
        public float Hysteresis { get; }
        public float DowngradeDelay { get; }
        public float ReducedInterval { get; }

        /// <summary>The level wanted at this distance, given the current one.</summary>
        public ActivityLevel Evaluate(double distance, ActivityLevel current)
        {
            if (distance <= FullDistance)
                return ActivityLevel.Active;
            if (current == ActivityLevel.Frozen)
                return distance <= DormantDistance - Hysteresis ? ActivityLevel.Rigidbody2DSleeping : ActivityLevel.Frozen;
            if (distance > DormantDistance)
                return ActivityLevel.Frozen;
            if (current == ActivityLevel.Active && distance <= FullDistance + Hysteresis)
                return ActivityLevel.Active;
            return ActivityLevel.Rigidbody2DSleeping;
        }

        private static bool IsValid(float value) => !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f;
    }
}
