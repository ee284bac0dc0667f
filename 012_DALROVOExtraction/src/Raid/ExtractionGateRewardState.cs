using System;

namespace DALROVO.Extraction
{
    /// <summary>
    /// The reward container a gate unlocked in this raid.
    /// </summary>
    [Serializable]
    public sealed class ExtractionGateRewardState
    {
        public string GateId;
        public string ContainerSpawnId;
    }
}
