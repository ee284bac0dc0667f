/*
 * Drives the autopilot attack watchdog as a pure function. Each Tick takes the previous state, a
 * frame number, whether the autopilot is engaging, the target and the target's health, and returns
 * a new state. IsSuppressed then says whether that target is being skipped at a given frame.
 */
using DALROVO;
using Xunit;

namespace Tests
{
    public class WorldAutopilotTests
    {
        [Fact]
        public void TheAutopilotGivesUpOnATargetItCannotHurtForAWhile()
        {
            var state = new PlayerAutoPilotAttackWatchdogState();
            var frame = 0;
            // Each call moves one frame forward and replaces the state with the one Tick returns,
            // because the watchdog keeps no state of its own.
            void Hit(bool engaging, int target, float health) => state = PlayerAutoPilotAttackWatchdog.Tick(state, ++frame, engaging, target, health);

            Hit(true, 7, 100f);
            for (var i = 0; i < 239; i++) Hit(true, 7, 100f);
            // 1 + 239 = 240 frames with no change in health is not yet enough to give up.
            Assert.False(PlayerAutoPilotAttackWatchdog.IsSuppressed(state, 7, frame));
            // Damage starts the count again, and so does a long pause; a short pause keeps it.
            Hit(true, 7, 90f);
            for (var i = 0; i < 200; i++) Hit(true, 7, 90f);
            // A 31-frame pause is long enough to reset the count, so the 240 frames after it start
            // from zero and still fall short.
            for (var i = 0; i < 31; i++) Hit(false, 0, 0f);
            for (var i = 0; i < 240; i++) Hit(true, 7, 90f);
            Assert.False(PlayerAutoPilotAttackWatchdog.IsSuppressed(state, 7, frame));
            for (var i = 0; i < 30; i++) Hit(false, 0, 0f);
            Hit(true, 7, 90f);
            // A 30-frame pause keeps the count, so this one more frame tips it past the limit.
            Assert.True(PlayerAutoPilotAttackWatchdog.IsSuppressed(state, 7, frame));
            Assert.False(PlayerAutoPilotAttackWatchdog.IsSuppressed(state, 8, frame));
            // Suppression covers only target 7, and only for the 300 frames after it started; at
            // frame + 301 it is over.
            Assert.True(PlayerAutoPilotAttackWatchdog.IsSuppressed(state, 7, frame + 300));
            Assert.False(PlayerAutoPilotAttackWatchdog.IsSuppressed(state, 7, frame + 301));
        }
    }
}
