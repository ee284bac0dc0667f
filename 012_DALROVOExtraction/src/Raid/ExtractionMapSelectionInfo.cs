using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// A map as the base offers it: whether it is unlocked, what unlocking costs and whether the
    /// stash holds enough to pay.
    /// </summary>
    public sealed class ExtractionMapSelectionInfo
    {
        public ExtractionMapSelectionInfo(ExtractionMapDefinition map, bool isUnlocked, bool canAffordUnlockCosts)
        {
            MapId = map.MapId;
            DisplayName = map.DisplayName;
            RaidRoomName = map.RaidRoomName;
            ThreatLevel = map.ThreatLevel;
            DurationSeconds = map.DurationSeconds;
            UnlockCosts = map.UnlockCosts ?? new List<ExtractionItemCost>();
            IsUnlocked = isUnlocked;
            CanAffordUnlockCosts = canAffordUnlockCosts;
        }

        public string MapId { get; }
        public string DisplayName { get; }
        public string RaidRoomName { get; }
        public int ThreatLevel { get; }
        public int DurationSeconds { get; }
        public IReadOnlyList<ExtractionItemCost> UnlockCosts { get; }
        public bool IsUnlocked { get; }
        public bool CanAffordUnlockCosts { get; }
    }
}
