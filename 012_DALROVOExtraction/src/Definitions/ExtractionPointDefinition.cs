using System;

namespace DALROVO.Extraction
{
    /// <summary>
    /// An extraction point on a map: when it opens, how long extracting takes there, and what
    /// item, flag or gates it asks for.
    /// </summary>
    [Serializable]
    public sealed class ExtractionPointDefinition
    {
        public string PointId;
        public string MapId;
        public int ChannelSeconds;
        public bool DefaultOpen;
        public int OpenAtElapsedSeconds;
        public bool SingleUse;
        public bool AllowEmergencyExtractionOverride;
        public string RequiredItemDefinitionId;
        public bool ConsumeRequiredItemOnExtraction;
        public string RequiredRaidFlagId;
        public ExtractionPointMode Mode;
        public int TimedWindowSeconds;
        public int RequiredGateCount;
        public int OpenDurationSeconds;
        public int RequiredItemQuantity;
        public ExtractionItemRarity RequiredItemRarity;

        public ExtractionPointDefinition(
            string pointId,
            string mapId,
            int channelSeconds,
            bool defaultOpen,
            int openAtElapsedSeconds,
            bool singleUse,
            bool allowEmergencyExtractionOverride)
        {
            PointId = pointId;
            MapId = mapId;
            ChannelSeconds = channelSeconds;
            DefaultOpen = defaultOpen;
            OpenAtElapsedSeconds = openAtElapsedSeconds;
            SingleUse = singleUse;
            AllowEmergencyExtractionOverride = allowEmergencyExtractionOverride;
        }

        /// <summary>
        /// A point not yet bound to a map.
        /// </summary>
        public ExtractionPointDefinition(
            string pointId,
            int channelSeconds,
            bool defaultOpen,
            int openAtElapsedSeconds,
            bool singleUse,
            bool allowEmergencyExtractionOverride)
            : this(pointId, null, channelSeconds, defaultOpen, openAtElapsedSeconds, singleUse, allowEmergencyExtractionOverride)
        {
        }

        /// <summary>
        /// Ids are present and no time is negative.
        /// </summary>
        public bool IsValid =>
            !string.IsNullOrWhiteSpace(PointId) &&
                        ChannelSeconds >= 0 &&
            OpenAtElapsedSeconds >= 0 &&
            TimedWindowSeconds >= 0 &&
            OpenDurationSeconds >= 0;
    }
}
