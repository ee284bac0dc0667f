using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// A container spawned in the raid: its type and loot, whether it is active and opened, and
    /// its search.
    /// </summary>
    [Serializable]
    public sealed class ExtractionRaidContainerManifest
    {
        public string SpawnId;
        public string ContainerTypeId;
        public string RegionId;
        public string BonusGroupId;
        public bool Active;
        public bool Opened;
        public float SearchTimeMultiplier = 1f;
        public List<ExtractionContainerLootEntry> Entries = new List<ExtractionContainerLootEntry>();
        public ExtractionContainerSearchState SearchState = new ExtractionContainerSearchState();
    }
}
