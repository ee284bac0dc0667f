/*
 * Ties a lock on one map to the item definition ids of the keys that fit it. The key list starts
 * empty, and the constructor sets only the two ids.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    [Serializable]
    public sealed class ExtractionLockDefinition
    {
        public string LockId;
        public string MapId;
        public List<string> CompatibleKeyDefinitionIds = new List<string>();

        public ExtractionLockDefinition(string lockId, string mapId)
        {
            LockId = lockId;
            MapId = mapId;
        }
    }
}
