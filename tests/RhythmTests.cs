/*
 * Drives a RhythmTimingSession by hand. Presses and resumes carry input-clock times, while Tick,
 * Pause and snapshots take DSP times. Tick returns null until a grade is decided and then returns
 * the result. Each case checks the grade from the distance between a press and the beat, a miss
 * once the late window has passed, and how a pause holds back the beat.
 */
using DALROVO.AbilitySystem.TriggerComponents;
using DALROVO.Rhythm;
using Xunit;

namespace Tests
{
    // The session RhythmTimingTrigger runs: beat 2 s after a start at DSP 10 / input 100, windows 0.05 and 0.12 s.
    public class RhythmTests
    {
        private static RhythmTimingSession Session()
        {
            // The session gets id 1, a 2 s beat, windows of 0.05 and 0.12 s, the source "gate" and
            // the North button.
            var session = new RhythmTimingSession(1, 2f, 0.05f, 0.12f, null, "gate", InputTriggerToken.NorthButton);
            session.Start(10d, 100d);
            return session;
        }

        [Fact]
        public void APressIsGradedByItsDistanceFromTheBeatAndAPauseFreezesTheBeat()
        {
            var perfect = Session();
            // 99.9 comes before the start at input time 100, and the tick right after it gives no
            // result.
            perfect.Press(99.9);
            Assert.Null(perfect.Tick(10.5));
            // The beat falls at input time 102, so 102.03 is 0.03 off, inside the 0.05 perfect
            // window. The later press at 102.5 does not change the grade.
            perfect.Press(102.03);
            perfect.Press(102.5);
            Assert.Equal(RhythmGrade.Perfect, perfect.Tick(10.6).Grade);

            var early = Session();
            // 101.9 is 0.1 early: outside 0.05 but inside 0.12, so the grade is Good with offset
            // −0.1.
            early.Press(101.9);
            var result = early.Tick(10.6);
            Assert.Equal((RhythmGrade.Good, "gate"), (result.Grade, result.Source));
            Assert.Equal(-0.1, result.SignedOffsetSeconds, 6);

            var missed = Session();
            // With no press, DSP time 12.1 is only 0.1 past the beat at 12, still inside the
            // window, so no result yet. At 12.2 the window has passed and the grade is Miss.
            Assert.Null(missed.Tick(12.1));
            Assert.Equal(RhythmGrade.Miss, missed.Tick(12.2).Grade);

            var paused = Session();
            // Pausing at DSP time 11, halfway to the beat, freezes progress at 0.5. Resuming at
            // 30/130 puts the one remaining second at DSP 31 and input 131, so the press at 131 is
            // exact.
            paused.Pause(11d);
            paused.Press(102d);
            Assert.Null(paused.Tick(30d));
            Assert.Equal(0.5f, paused.GetSnapshot(30d).Progress01);
            paused.Resume(30d, 130d);
            Assert.Null(paused.Tick(30.9));
            paused.Press(131d);
            Assert.Equal(RhythmGrade.Perfect, paused.Tick(31d).Grade);
        }
    }
}
