/*
 * An immutable value the presentation side receives for one timing session. It holds the session
 * id, the owner and target Cores, the judging input token, the target time and the two grading
 * windows, and the audio and visual settings; only the constructor sets these fields.
 */
using DALROVO.AbilitySystem.TriggerComponents;
using DALROVO.CoreSystem;

namespace DALROVO.Rhythm
{
    /// <summary>
    /// Everything a presentation needs to show one timing session.
    /// </summary>
    public readonly struct RhythmPresentationRequest
    {
        public readonly long SessionId;
        public readonly Core Owner;
        public readonly Core Target;
        public readonly InputTriggerToken JudgeAction;
        public readonly float TargetTimeSeconds;
        public readonly float PerfectWindowSeconds;
        public readonly float GoodWindowSeconds;
        public readonly RhythmAudioConfig Audio;
        /// <summary>
        /// Visual may be null; the presentation host then reads the priority as 0 and creates no
        /// views for the session.
        /// </summary>
        public readonly RhythmVisualConfig Visual;

        public RhythmPresentationRequest(long sessionId, Core owner, Core target, InputTriggerToken judgeAction,
            float targetTimeSeconds, float perfectWindowSeconds, float goodWindowSeconds,
            RhythmAudioConfig audio, RhythmVisualConfig visual)
        {
            SessionId = sessionId;
            Owner = owner;
            Target = target;
            JudgeAction = judgeAction;
            TargetTimeSeconds = targetTimeSeconds;
            PerfectWindowSeconds = perfectWindowSeconds;
            GoodWindowSeconds = goodWindowSeconds;
            Audio = audio;
            Visual = visual;
        }
    }
}
