/*
 * Declares what the rhythm trigger relies on: a clock with audio DSP and input-event times, a
 * service that prepares a presentation per request, the handle driving that presentation, and HUD
 * anchor positions.
 */
namespace DALROVO.Rhythm
{
    public interface IRhythmInputClock
    {
        double DspTime { get; }
        double InputTime { get; }
    }

    public interface IRhythmPresentationService
    {
        IRhythmPresentationHandle Prepare(RhythmPresentationRequest request);
    }

    public interface IRhythmPresentationHandle
    {
        /// <summary>
        /// RunSession polls IsPrepared and HasFailed each frame before scheduling, and reads
        /// FailureReason for the log once HasFailed is true.
        /// </summary>
        bool IsPrepared { get; }
        bool HasFailed { get; }
        string FailureReason { get; }

        void Schedule(double dspStartTime);
        void Pause(double dspTime);
        void Resume(double dspTime);

        void UpdateSnapshot(RhythmSessionSnapshot snapshot);

        void Complete(RhythmResult result);
        void Cancel(RhythmCancelReason reason);
    }

    public enum RhythmHudAnchor
    {
        TopLeft,
        Top,
        TopRight,
        Left,
        Center,
        Right,
        BottomLeft,
        Bottom,
        BottomRight
    }
}
