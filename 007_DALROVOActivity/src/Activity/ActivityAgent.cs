/*
 * Keeps one object's activity level in step with observer distance. Configure wires in the driver,
 * policy, clock and callbacks. The driver's Update then feeds Evaluate, and TakeDecisionTick
 * throttles the owner's work at reduced levels. Every level change goes through SetLevel, which
 * invokes the apply callback only when the level actually differs.
 */
using System;
using UnityEngine;

namespace TelnoLio.Activity.Unity
{
    /// <summary>
    /// Moves one object between activity levels. Each frame the driver gives it the distance to
    /// the nearest observer; the policy turns that into a level, the owner's allowed level caps
    /// it, deeper levels wait the policy's downgrade delay and shallower ones apply at once.
    /// </summary>
    public sealed class ActivityAgent : MonoBehaviour
    {
        private ActivityWorldDriver driver;
        private ActivityPolicy policy;
        private Func<double> clock;
        private Func<ActivityLevel> allowedLevel;
        private Action<ActivityLevel> applyLevel;
        private ActivityLevel pendingLevel;
        /// <summary>
        /// NaN means no downgrade is pending; pendingLevel only counts while this holds a time.
        /// </summary>
        private double pendingSince = double.NaN;
        /// <summary>
        /// Negative infinity lets the first tick at a reduced level decide at once.
        /// </summary>
        private double lastDecision = double.NegativeInfinity;

        public ActivityLevel Level { get; private set; } = ActivityLevel.Active;

        public void Configure(
            ActivityWorldDriver worldDriver,
            ActivityPolicy activityPolicy,
            Func<double> gameplayClock,
            Func<ActivityLevel> allowed,
            Action<ActivityLevel> apply)
        {
            // All checks run before any field changes, so a rejected call leaves the agent
            // untouched. A default policy has ReducedInterval 0 and is refused here.
            if (!worldDriver)
                throw new ArgumentException("An activity agent needs a world driver.", nameof(worldDriver));
            if (activityPolicy.ReducedInterval <= 0f)
                throw new ArgumentException("The policy is not initialised.", nameof(activityPolicy));
            if (driver && driver != worldDriver)
                driver.Unregister(this);
            driver = worldDriver;
            policy = activityPolicy;
            clock = gameplayClock ?? throw new ArgumentException("A gameplay clock is required.", nameof(gameplayClock));
            allowedLevel = allowed;
            applyLevel = apply;
            // Wake runs after the callbacks are stored, so the new apply callback hears of the
            // reset to Active.
            Wake();
            if (isActiveAndEnabled)
                driver.Register(this);
        }

        /// <summary>
        /// Active always decides and Frozen never; reduced levels decide once per reduced
        /// interval of gameplay time (at once again if that time went backwards).
        /// </summary>
        public bool TakeDecisionTick(double gameplayTime)
        {
            switch (Level)
            {
                case ActivityLevel.Active:
                    lastDecision = gameplayTime;
                    return true;
                case ActivityLevel.Frozen:
                    return false;
                default:
                    // Example with ReducedInterval 0.5 and the last decision at 3.0: a time of 3.3
                    // returns false and 3.5 returns true. A time below 3.0 also returns true.
                    if (gameplayTime >= lastDecision && gameplayTime - lastDecision < policy.ReducedInterval)
                        return false;
                    lastDecision = gameplayTime;
                    return true;
            }
        }

        public void Wake()
        {
            pendingSince = double.NaN;
            SetLevel(ActivityLevel.Active);
        }

        internal void Evaluate(double distance)
        {
            var wanted = policy.Evaluate(distance, Level);
            // Without an allowed-level callback the cap is Frozen, which leaves the wanted level
            // uncapped.
            var allowed = allowedLevel != null ? allowedLevel() : ActivityLevel.Frozen;
            var target = (ActivityLevel)Math.Min((int)wanted, (int)allowed);
            // The code treats a smaller level value as shallower. Staying at the same level or
            // going shallower applies at once and drops any pending downgrade.
            if (target <= Level)
            {
                pendingSince = double.NaN;
                SetLevel(target);
                return;
            }

            var now = clock();
            // A first, changed or clock-rewound request restarts the wait.
            if (double.IsNaN(pendingSince) || pendingLevel != target || now < pendingSince)
            {
                pendingLevel = target;
                pendingSince = now;
            }
            // Example with DowngradeDelay 2: a deeper target first seen at time 10 is still
            // pending at 11.5 and applies at 12. With a delay of 0 it applies in the same call.
            if (now - pendingSince >= policy.DowngradeDelay)
            {
                pendingSince = double.NaN;
                SetLevel(target);
            }
        }

        private void SetLevel(ActivityLevel level)
        {
            if (Level == level)
                return;
            Level = level;
            applyLevel?.Invoke(level);
        }

        private void OnEnable()
        {
            if (driver)
                driver.Register(this);
        }

        private void OnDisable()
        {
            if (driver)
                driver.Unregister(this);
            // A disabled agent is returned to Active, and its apply callback is told.
            Wake();
        }
    }
}
