namespace TelnoLio.Haptics
{
    /// <summary>
    /// Decides which request plays: while a pulse is still running, a weaker request is refused
    /// and a stronger or equal one takes over; a pulse never ends earlier than the one it
    /// replaces, so a short strong hit does not cut a long rumble short. Requests come resolved by
    /// HapticResponseResolver (motors in 0..1, intensity applied).
    /// </summary>
    public sealed class HapticArbiter
    {
        private HapticResolvedPulse active;
        private double activeEnd = double.NegativeInfinity;

        public bool IsPlaying(double now) => now < activeEnd;

        public bool TryAccept(HapticRequest request, double now, out HapticResolvedPulse pulse)
        {
            pulse = default;
            var candidate = new HapticResolvedPulse(request.LowFrequency, request.HighFrequency, request.Duration);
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
    }
}
