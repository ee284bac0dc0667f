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

        /// <summary>
        /// A gate is configured when it names raid effects and its mode has what it needs: a
        /// channel time, an item quantity, or an encounter to hold against.
        /// </summary>
        public bool IsGateConfigurationValid
        {
            get
            {
                if (EffectIds == null || EffectIds.Count == 0 || EffectIds.Exists(string.IsNullOrWhiteSpace) ||
                    !Enum.IsDefined(typeof(ExtractionGateMode), Mode) || ChannelSeconds < 0 || RequiredItemQuantity < 0)
                {
                    return false;
                }

                switch (Mode)
                {
                    case ExtractionGateMode.Channel:
                    case ExtractionGateMode.HoldChannel:
                        return ChannelSeconds > 0;
                    case ExtractionGateMode.CaptureHold:
                        return ChannelSeconds > 0 && !string.IsNullOrWhiteSpace(CaptureEncounterId);
                    case ExtractionGateMode.ItemConsumption:
                    case ExtractionGateMode.RequiredItems:
                        return RequiredItemQuantity > 0;
                    default:
                        return true;
                }
            }
        }
    }
}
