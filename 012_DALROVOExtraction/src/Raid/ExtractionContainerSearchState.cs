using System;

namespace DALROVO.Extraction
{
    /// <summary>
    /// How far the search of a container got: the entry being revealed and the time spent on it.
    /// </summary>
    [Serializable]
    public sealed class ExtractionContainerSearchState
    {
        public int CurrentRevealOrder;
        public float CurrentEntryElapsedSeconds;
        public bool Paused;
        public bool Completed;
    }
}
