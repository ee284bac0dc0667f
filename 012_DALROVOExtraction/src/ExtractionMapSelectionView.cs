/*
 * Immutable view data for the map picker. Each ExtractionMapSelectionView carries display data,
 * unlock state and a list of unlock costs; the base panel binds one row per instance and shows the
 * costs only while the map is locked.
 */
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// One unlock cost: an item id with the required and owned amounts, which the panel shows as
    /// owned/required.
    /// </summary>
    public sealed class ExtractionMapUnlockCostView
    {
        public ExtractionMapUnlockCostView(string itemDefinitionId, int requiredQuantity, int ownedQuantity)
        {
            ItemDefinitionId = itemDefinitionId ?? string.Empty;
            RequiredQuantity = requiredQuantity;
            OwnedQuantity = ownedQuantity;
        }

        public string ItemDefinitionId { get; }
        public int RequiredQuantity { get; }
        public int OwnedQuantity { get; }
    }

    /// <summary>
    /// CanAffordUnlockCosts is supplied by the caller rather than computed from UnlockCosts here;
    /// the panel uses it to enable the unlock action.
    /// </summary>
    public sealed class ExtractionMapSelectionView
    {
        public ExtractionMapSelectionView(
            string mapId,
            string displayName,
            int threatLevel,
            int durationSeconds,
            bool isUnlocked,
            IReadOnlyList<ExtractionMapUnlockCostView> unlockCosts,
            bool canAffordUnlockCosts)
        {
            MapId = mapId ?? string.Empty;
            DisplayName = displayName ?? string.Empty;
            ThreatLevel = threatLevel;
            DurationSeconds = durationSeconds;
            IsUnlocked = isUnlocked;
            UnlockCosts = unlockCosts ?? System.Array.Empty<ExtractionMapUnlockCostView>();
            CanAffordUnlockCosts = canAffordUnlockCosts;
        }

        public string MapId { get; }
        public string DisplayName { get; }
        public int ThreatLevel { get; }
        public int DurationSeconds { get; }
        public bool IsUnlocked { get; }
        public IReadOnlyList<ExtractionMapUnlockCostView> UnlockCosts { get; }
        public bool CanAffordUnlockCosts { get; }
    }
}
