using DALROVO.AbilitySystem.TriggerComponents;
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO.Rhythm
{
    /// <summary>
    /// One graded press against one beat at TargetTimeSeconds after Start. Time runs on two
    /// timelines that share a zero point: the DSP clock (ticks, snapshots) and the input clock
    /// (press timestamps). A press within PerfectWindowSeconds of the beat is Perfect, within
    /// GoodWindowSeconds Good, otherwise Miss; no press by the end of the good window is a Miss.
    /// The result is reported by the next Tick.
    /// </summary>
    public sealed class RhythmTimingSession
    {
        private readonly double targetSeconds;
        private readonly double perfectWindow;
        private readonly double goodWindow;
        private readonly Core target;
        private readonly object source;

        private double dspStart;
        private double inputStart;
        private double pausedElapsed;
        private RhythmResult pendingResult;

        public long SessionId { get; }
        private RhythmSessionState state = RhythmSessionState.Preparing;

        public RhythmTimingSession(long sessionId, float targetTimeSeconds, float perfectWindowSeconds,
            float goodWindowSeconds, Core target, object source, InputTriggerToken judgeAction)
        {
            SessionId = sessionId;
            targetSeconds = targetTimeSeconds;
            perfectWindow = perfectWindowSeconds;
            goodWindow = goodWindowSeconds;
            this.target = target;
            this.source = source;
        }

        public void Start(double dspStartTime, double inputStartTime)
        {
            if (state != RhythmSessionState.Preparing)
                return;
            dspStart = dspStartTime;
            inputStart = inputStartTime;
            state = RhythmSessionState.Running;
        }

        /// <summary>Freezes the session's elapsed time; presses while paused are ignored.</summary>
        public void Pause(double dspTime)
        {
            if (state != RhythmSessionState.Running)
                return;
            pausedElapsed = dspTime - dspStart;
            state = RhythmSessionState.Paused;
        }

        /// <summary>Rebases both timelines so the elapsed time goes on from where it paused.</summary>
        public void Resume(double dspTime, double inputTime)
        {
            if (state != RhythmSessionState.Paused)
                return;
            dspStart = dspTime - pausedElapsed;
            inputStart = inputTime - pausedElapsed;
            state = RhythmSessionState.Running;
        }

        /// <summary>Grades the first press of a running session; presses before the lead-in ends or after judging are ignored.</summary>
        public void Press(double inputTime)
        {
            if (state != RhythmSessionState.Running)
                return;
            double elapsed = inputTime - inputStart;
            if (elapsed < 0d)
                return;
            Judge(elapsed - targetSeconds);
        }

        /// <summary>Returns the result once the session is judged (by a press or by the window running out), else null.</summary>
        public RhythmResult Tick(double dspTime)
        {
            if (state == RhythmSessionState.Running && dspTime - dspStart > targetSeconds + goodWindow)
                Judge(dspTime - dspStart - targetSeconds);
            return state == RhythmSessionState.Judged ? pendingResult : null;
        }

        public RhythmSessionSnapshot GetSnapshot(double dspTime)
        {
            double elapsed = state switch
            {
                RhythmSessionState.Running => dspTime - dspStart,
                RhythmSessionState.Paused => pausedElapsed,
                RhythmSessionState.Preparing => 0d,
                _ => targetSeconds
            };
            float progress = targetSeconds > 0d ? Mathf.Clamp01((float)(elapsed / targetSeconds)) : 1f;
            return new RhythmSessionSnapshot(progress);
        }

        public void MarkCompleted()
        {
            state = RhythmSessionState.Completed;
        }

        public void Cancel()
        {
            if (state != RhythmSessionState.Completed)
                state = RhythmSessionState.Canceled;
        }

        private void Judge(double signedOffset)
        {
            double distance = System.Math.Abs(signedOffset);
            RhythmGrade grade = distance <= perfectWindow ? RhythmGrade.Perfect
                : distance <= goodWindow ? RhythmGrade.Good
                : RhythmGrade.Miss;
            pendingResult = new RhythmResult(grade, signedOffset, target, source);
            state = RhythmSessionState.Judged;
        }
    }
}
