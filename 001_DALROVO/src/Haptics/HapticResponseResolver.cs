using UnityEngine;

namespace TelnoLio.Haptics
{
    /// <summary>
    /// Turns a request into motor speeds: each motor is its value times the intensity, clamped to
    /// 0..1, and the duration is capped at MaxDuration. A request that would not be felt (no
    /// duration, or both motors at 0) is refused.
    /// </summary>
    public static class HapticResponseResolver
    {
        public const float MaxDuration = 2f;

        public static bool TryResolve(HapticRequest request, out HapticRequest resolved)
        {
            resolved = default;
            var intensity = Finite(request.Intensity);
            var low = Mathf.Clamp01(Finite(request.LowFrequency) * intensity);
            var high = Mathf.Clamp01(Finite(request.HighFrequency) * intensity);
            var duration = System.Math.Min(Finite(request.Duration), MaxDuration);
            if (duration <= 0f || (low <= 0f && high <= 0f))
                return false;
            resolved = new HapticRequest(low, high, duration, 1f);
            return true;
        }

        private static float Finite(float value) => float.IsNaN(value) || float.IsInfinity(value) || value < 0f ? 0f : value;
    }
}
