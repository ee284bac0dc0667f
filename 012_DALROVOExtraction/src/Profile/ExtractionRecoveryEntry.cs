using System;

namespace DALROVO.Extraction
{
    /// <summary>
    /// One item lost in a run, the snapshot of that run, and its recovery state.
    /// </summary>
    [Serializable]
    public sealed class ExtractionRecoveryEntry
    {
        public string SnapshotId;
        public string ItemInstanceId;
        public ExtractionRecoveryItemState State;
    }
}
