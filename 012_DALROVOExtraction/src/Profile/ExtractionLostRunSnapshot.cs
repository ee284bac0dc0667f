using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// A failed run as the corpse keeps it: which map, where the player died, and which items
    /// were lost.
    /// </summary>
    [Serializable]
    public sealed class ExtractionLostRunSnapshot
    {
        public string SnapshotId;
        public string MapId;
        public string DeathRegion;
        public List<string> LostItemInstanceIds = new List<string>();

        public ExtractionLostRunSnapshot()
        {
        }

        public ExtractionLostRunSnapshot(string snapshotId, string mapId)
        {
            SnapshotId = snapshotId;
            MapId = mapId;
        }
    }
}
