namespace TelnoLio.Haptics
{
    /// <summary>
    /// Decides which request plays: while a pulse is still running, a weaker request is refused
    /// and a stronger or equal one takes over; a pulse never ends earlier than the one it
    /// replaces, so a short strong hit does not cut a long rumble short.
    /// </summary>
    public sealed class HapticArbiter
    {
        private HapticResolvedPulse active;
        private double activeEnd = double.NegativeInfinity;

        public bool IsPlaying(double now) => now < activeEnd;

        public bool TryAccept(HapticRequest request, double now, out HapticResolvedPulse pulse)
        {
            pulse = default;
            var candidate = new HapticResolvedPulse(
                Clamp01(request.LowFrequency * request.Intensity),
                Clamp01(request.HighFrequency * request.Intensity),
                request.Duration);
            if (candidate.Duration <= 0d || candidate.Strength <= 0f)
                return false;
            if (IsPlaying(now))
            {
                if (candidate.Strength < active.Strength)
                    return false;
                var end = System.Math.Max(now + candidate.Duration, activeEnd);
                candidate = new HapticResolvedPulse(candidate.LowFrequencyMotor, candidate.HighFrequencyMotor, end - now);
            }
            active = candidate;
            activeEnd = now + candidate.Duration;
            pulse = candidate;
            return true;
        }

        public void Reset()
        {
            active = default;
            activeEnd = double.NegativeInfinity;
        }

        private static float Clamp01(float value) => float.IsNaN(value) || value < 0f ? 0f : value > 1f ? 1f : value;
    }
}
