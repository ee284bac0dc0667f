using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// The containers rolled for a raid, under the loot profile they were rolled with, and the
    /// container being searched now.
    /// </summary>
    [Serializable]
    public sealed class ExtractionRaidLootManifest
    {
        public string LootProfileId;
        public string ActiveSearchContainerId;
        public List<ExtractionRaidContainerManifest> Containers = new List<ExtractionRaidContainerManifest>();

        public bool TryGetContainer(string spawnId, out ExtractionRaidContainerManifest container)
        {
            container = string.IsNullOrEmpty(spawnId) ? null : Containers.Find(c => c != null && c.SpawnId == spawnId);
            return container != null;
        }
    }
}
