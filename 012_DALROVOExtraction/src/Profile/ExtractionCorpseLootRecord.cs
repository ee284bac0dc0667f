using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// A corpse left by a failed run: the items lying on it and those already looted back.
    /// </summary>
    [Serializable]
    public sealed class ExtractionCorpseLootRecord
    {
        public string CorpseId;
        public string SnapshotId;
        public string MapId;
        public string DeathRegion;
        public List<string> ItemInstanceIds = new List<string>();
        public List<string> LootedItemInstanceIds = new List<string>();
    }
}
