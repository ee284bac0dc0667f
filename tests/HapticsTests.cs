/*
 * Checks the haptic request resolver and the arbiter that decides whether a resolved pulse may
 * play, passing times in seconds explicitly rather than reading a clock. Play chains the two, so a
 * refusal by either gives false.
 */
using TelnoLio.Haptics;
using Xunit;

namespace Tests
{
    // EffectManager's rumble path: HapticResponseResolver.TryResolve, then HapticArbiter.TryAccept.
    public class HapticsTests
    {
        /// <summary>
        /// When the resolver refuses, the arbiter is never asked and the pulse stays default.
        /// </summary>
        private static bool Play(HapticArbiter arbiter, HapticRequest request, double now, out HapticResolvedPulse pulse)
        {
            pulse = default;
            return HapticResponseResolver.TryResolve(request, out var resolved) && arbiter.TryAccept(resolved, now, out pulse);
        }

        [Fact]
        public void AWeakerPulseIsRefusedWhileAStrongerOnePlaysAndAStrongerOneNeverCutsItShort()
        {
            var arbiter = new HapticArbiter();
            Assert.True(Play(arbiter, new HapticRequest(0.8f, 0.2f, 1f, 1f), 0d, out var rumble));
            Assert.Equal(0.8f, rumble.Strength, 4);

            // At 0.5 s the 0.8 rumble still plays until 1.0 s, so this weaker pulse is refused.
            Assert.False(Play(arbiter, new HapticRequest(0.3f, 0.3f, 0.1f, 1f), 0.5d, out _));

            // A short strong hit takes over but lasts to the end of the long rumble.
            Assert.True(Play(arbiter, new HapticRequest(1f, 1f, 0.1f, 1f), 0.5d, out var hit));
            // The hit starts at 0.5 s and the rumble ends at 1.0 s, so the 0.1 s hit is stretched
            // to 1.0 - 0.5 = 0.5 s.
            Assert.Equal(0.5d, hit.Duration, 6);
            Assert.True(arbiter.IsPlaying(0.9d));
            Assert.False(arbiter.IsPlaying(1.0d));

            // At 1.0 s nothing plays any more, so a weak pulse is accepted again.
            Assert.True(Play(arbiter, new HapticRequest(0.3f, 0.3f, 0.1f, 1f), 1.0d, out _));
            arbiter.Reset();
            Assert.False(arbiter.IsPlaying(1.05d));
        }

        [Fact]
        public void TheResolverScalesAndClampsTheMotorsAndRefusesWhatWouldNotBeFelt()
        {
            // Scaled by 2, the motors become 1.0 and 1.8 and both are clamped to 1; the 5 s
            // duration is cut to MaxDuration.
            Assert.True(HapticResponseResolver.TryResolve(new HapticRequest(0.5f, 0.9f, 5f, 2f), out var loud));
            Assert.Equal(1f, loud.LowFrequency);
            Assert.Equal(1f, loud.HighFrequency);
            Assert.Equal(HapticResponseResolver.MaxDuration, loud.Duration);

            // An all-zero request, a NaN scale and a negative duration are each refused.
            Assert.False(HapticResponseResolver.TryResolve(default, out _));
            Assert.False(HapticResponseResolver.TryResolve(new HapticRequest(1f, 1f, 0.2f, float.NaN), out _));
            Assert.False(HapticResponseResolver.TryResolve(new HapticRequest(1f, 1f, -1f, 1f), out _));
        }
    }
}
