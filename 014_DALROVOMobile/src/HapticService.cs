/*
 * Turns combat hits, named patterns and raw durations into pulse requests, all passed through one
 * static rate limiter. The limiter has an 80 ms budget that refills at 60 ms per second, a 0.06 s
 * cooldown that only a higher priority can pass, and a 180 ms cap per pulse. Grants under 4 ms are
 * refused. Disabling the service or calling Stop resets the limiter.
 */
using System;
using UnityEngine;

namespace DALROVO.Mobile
{
    public static class HapticService
    {
        private static bool isEnabled = true;

        /// <summary>
        /// Negative infinity keeps the very first request out of the cooldown window.
        /// </summary>
        private static double lastOutputTimestamp = double.NegativeInfinity;
        private static double availableOutputMilliseconds = OutputBudgetCapacityMilliseconds;

        internal const long MaximumOutputDurationMilliseconds = 180L;
        internal const long OutputBudgetCapacityMilliseconds = 80L;
        internal const double OutputCooldownSeconds = 0.06;

        private const long MinimumOutputDurationMilliseconds = 4L;
        private const double OutputBudgetRefillMillisecondsPerSecond = 60d;
        private const float MaximumCombatStrength = 0.4f;
        private const float MaximumCombatDuration = 0.18f;
        /// <summary>
        /// False until the first admission, which seeds the refill clock without adding any budget.
        /// </summary>
        private static bool outputLimiterInitialized;
        private static double outputBudgetTimestamp;
        private static int lastOutputPriority;

        public static bool IsEnabled
        {
            get => isEnabled;
            set
            {
                isEnabled = value;
                if (!value) Stop();
            }
        }

        /// <summary>
        /// Already-resolved 0-1 combat hit feedback. Callers supply the
        /// resolved strength and source duration; this service turns them
        /// into a bounded pulse.
        /// </summary>
        public static void TriggerCombat(float strength, float sourceDuration)
        {
            // Kill switch first: a caller must not even pay the pattern math.
            if (!isEnabled)
                return;

            if (!TryResolveCombatPulse(strength, sourceDuration, out var type,
                out var durationMilliseconds))
                return;

            TriggerBounded(type, durationMilliseconds);
        }

        internal static bool TryResolveCombatPulse(float strength, float sourceDuration,
            out HapticType type, out long durationMilliseconds)
        {
            type = HapticType.Light;
            durationMilliseconds = 0;

            // Non-finite inputs and strengths below 0.03 produce no pulse.
            if (float.IsNaN(strength) || float.IsInfinity(strength)
                || float.IsNaN(sourceDuration) || float.IsInfinity(sourceDuration)
                || strength < 0.03f)
                return false;

            type = strength < 0.1f
                ? HapticType.Light
                : strength < 0.22f ? HapticType.Medium : HapticType.Heavy;

            long level = type switch
            {
                HapticType.Light => 12L,
                HapticType.Medium => 30L,
                _ => 50L,
            };

            // Example: strength 0.4 with duration 0.09 gives Heavy with level 50, duration scale
            // 0.5 and intensity 1, so 25 ms. Light at strength 0.03 with duration 0 gives about
            // 1.9 ms, which rounds to 2 and is raised to the 4 ms floor.
            var durationScale = Mathf.Clamp(sourceDuration / MaximumCombatDuration, 0.25f, 1f);
            var strengthScale = Mathf.Clamp01(strength / MaximumCombatStrength);
            var intensityScale = Mathf.Lerp(0.6f, 1f, strengthScale);
            durationMilliseconds = Math.Max(
                MinimumOutputDurationMilliseconds,
                Mathf.RoundToInt(level * durationScale * intensityScale));
            return true;
        }

        public static void Stop()
        {
            ResetOutputLimiter();
        }

        /// <summary>
        /// Triggers a high-level haptic pattern.
        /// </summary>
        public static void Trigger(HapticType type)
        {
            // Kill switch first: a caller must not even pay the pattern math.
            if (!isEnabled)
                return;

            TriggerBounded(type, GetDurationMilliseconds(type));
        }

        public static void TriggerCustom(long milliseconds)
        {
            // Non-positive durations are ignored, and longer ones are capped at 180 ms before
            // admission.
            if (!isEnabled || milliseconds <= 0L)
                return;
            TriggerBounded(
                HapticType.Medium,
                Math.Min(milliseconds, MaximumOutputDurationMilliseconds));
        }

        internal static bool TryAdmitOutput(long requestedMilliseconds, int priority,
            double timestamp, out long acceptedMilliseconds)
        {
            acceptedMilliseconds = 0L;
            // Invalid requests are refused without touching any limiter state.
            if (requestedMilliseconds <= 0L
                || double.IsNaN(timestamp) || double.IsInfinity(timestamp))
                return false;

            // Reset rather than accepting a timestamp that went backwards.
            if (outputLimiterInitialized && timestamp < outputBudgetTimestamp)
                ResetOutputLimiter();

            RefillOutputBudget(timestamp);

            var bounded = Math.Min(
                requestedMilliseconds, MaximumOutputDurationMilliseconds);
            // Within the global cooldown a higher priority may proceed with
            // the remaining integer balance; normal priorities must wait.
            if (timestamp - lastOutputTimestamp < OutputCooldownSeconds
                && priority <= lastOutputPriority)
                return false;

            // Grants no more than the whole milliseconds left. Example: from a full 80, Heavy 50
            // leaves 30, and an Error 80 right after receives only about 30.
            acceptedMilliseconds = Math.Min(
                bounded, (long)Math.Floor(availableOutputMilliseconds));
            // A remainder below 4 ms refuses the request and spends nothing.
            if (acceptedMilliseconds < MinimumOutputDurationMilliseconds)
            {
                acceptedMilliseconds = 0L;
                return false;
            }

            availableOutputMilliseconds -= acceptedMilliseconds;
            lastOutputTimestamp = timestamp;
            lastOutputPriority = priority;
            return true;
        }

        internal static void ResetOutputLimiter()
        {
            outputLimiterInitialized = false;
            outputBudgetTimestamp = 0d;
            lastOutputTimestamp = double.NegativeInfinity;
            lastOutputPriority = 0;
            availableOutputMilliseconds = OutputBudgetCapacityMilliseconds;
        }

        private static void TriggerBounded(HapticType type, long requestedMilliseconds)
        {
            // Real time is used, so a paused or scaled Time.timeScale does not change refill or
            // cooldown.
            TryAdmitOutput(requestedMilliseconds, GetPriority(type),
                Time.realtimeSinceStartupAsDouble, out _);
        }

        private static void RefillOutputBudget(double timestamp)
        {
            if (!outputLimiterInitialized)
            {
                outputLimiterInitialized = true;
                outputBudgetTimestamp = timestamp;
                return;
            }

            // Adds 60 ms per elapsed second, capped at 80; refilling from empty takes about 1.33
            // s.
            var elapsedSeconds = timestamp - outputBudgetTimestamp;
            if (elapsedSeconds > 0d)
            {
                availableOutputMilliseconds = Math.Min(
                    OutputBudgetCapacityMilliseconds,
                    availableOutputMilliseconds
                        + elapsedSeconds * OutputBudgetRefillMillisecondsPerSecond);
            }
            outputBudgetTimestamp = timestamp;
        }

        private static long GetDurationMilliseconds(HapticType type)
        {
            // Types not listed here fall back to 20 ms.
            return type switch
            {
                HapticType.Light => 10L,
                HapticType.Medium => 30L,
                HapticType.Heavy => 50L,
                HapticType.Continuous => 80L,
                HapticType.Success => 40L,
                HapticType.Warning => 60L,
                HapticType.Error => 80L,
                _ => 20L,
            };
        }

        private static int GetPriority(HapticType type)
        {
            // Continuous and any unlisted type share priority 2.
            return type switch
            {
                HapticType.Light => 1,
                HapticType.Medium or HapticType.Success => 2,
                HapticType.Heavy or HapticType.Warning => 3,
                HapticType.Error => 4,
                _ => 2,
            };
        }

        /// <summary>
        /// Runs before the first scene loads and restores the defaults, so static state from an
        /// earlier editor play session does not carry over.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetOnSubsystemRegistration()
        {
            isEnabled = true;
            ResetOutputLimiter();
        }
    }
}
