using System;

namespace DALROVO.Extraction
{
    /// <summary>
    /// The live state of one extraction point in a raid: when it opens after rule changes, and
    /// when it did open (-1 while closed).
    /// </summary>
    [Serializable]
    public sealed class ExtractionPointRuntimeState
    {
        public string PointId;
        public int EffectiveOpenAtElapsedSeconds;
        public int OpenedAtElapsedSeconds = -1;

        public ExtractionPointRuntimeState()
        {
        }

        public ExtractionPointRuntimeState(string pointId, int effectiveOpenAtElapsedSeconds, int openedAtElapsedSeconds)
        {
            PointId = pointId;
            EffectiveOpenAtElapsedSeconds = effectiveOpenAtElapsedSeconds;
            OpenedAtElapsedSeconds = openedAtElapsedSeconds;
        }
    }
}
