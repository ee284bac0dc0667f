using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// A lever or gate on a map; its effects are raid effect ids or inline lever effects.
    /// </summary>
    [Serializable]
    public sealed class ExtractionLeverDefinition
    {
        public string LeverId;
        public string MapId;
        public bool SingleUse = true;
        public string DisplayName;
        public string Description;
        public ExtractionGateMode Mode;
        public int ChannelSeconds;
        public int RequiredItemQuantity;
        public ExtractionItemRarity RequiredItemRarity;
        public string CaptureEncounterId;
        public int EnemySpawnIntervalSeconds;
        public List<string> EffectIds = new List<string>();
        public List<ExtractionLeverEffectDefinition> Effects = new List<ExtractionLeverEffectDefinition>();

        public ExtractionLeverDefinition(string leverId, string mapId)
        {
            LeverId = leverId;
            MapId = mapId;
        }
    }
}
