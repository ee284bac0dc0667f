using UnityEngine;

namespace DALROVO.Rhythm
{
    /// <summary>
    /// The audio DSP clock, and the realtime clock that Input System event timestamps use.
    /// </summary>
    internal sealed class RhythmInputClockAdapter : IRhythmInputClock
    {
        public double DspTime => AudioSettings.dspTime;
        public double InputTime => Time.realtimeSinceStartupAsDouble;
    }
}
