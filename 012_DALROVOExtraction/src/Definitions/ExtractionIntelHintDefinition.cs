/*
 * A map hint tied to an intel level, with optional shared unlock and talent requirements. The
 * constructor sets the id, map and intel level; the requirement fields are assigned afterwards and
 * otherwise stay null or zero.
 */
using System;

namespace DALROVO.Extraction
{
    [Serializable]
    public sealed class ExtractionIntelHintDefinition
    {
        public string HintId;
        public string MapId;
        public int RequiredIntelLevel;
        public string RequiredSharedUnlockId;
        public int RequiredSharedUnlockLevel;
        public string RequiredSharedTalentId;

        public ExtractionIntelHintDefinition(string hintId, string mapId, int requiredIntelLevel)
        {
            HintId = hintId;
            MapId = mapId;
            RequiredIntelLevel = requiredIntelLevel;
        }
    }
}
