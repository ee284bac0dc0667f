using DALROVO.CoreSystem;

namespace DALROVO.Rhythm
{
    /// <summary>
    /// The grade of one timing session and how far the press was from the target time (negative
    /// means early). It is the payload the gate ability is triggered with, so it carries the
    /// session's target and original source.
    /// </summary>
    public sealed class RhythmResult
    {
        public RhythmGrade Grade { get; }
        public double SignedOffsetSeconds { get; }
        public double AbsoluteOffsetSeconds => System.Math.Abs(SignedOffsetSeconds);
        public Core Target { get; }
        public object Source { get; }

        public RhythmResult(RhythmGrade grade, double signedOffsetSeconds, Core target, object source)
        {
            Grade = grade;
            SignedOffsetSeconds = signedOffsetSeconds;
            Target = target;
            Source = source;
        }
    }
}
