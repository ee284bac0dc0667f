/*
 * Records what has happened to a raid's content as lists of ids and small records.
 * ExtractionRaidSession reads and marks these through its Content field, and its EnsureInitialized
 * refills every list here when it is null.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// What raid rules and gates changed in this raid: bonus containers, gates, extraction
    /// points, threat and deadline.
    /// </summary>
    [Serializable]
    public sealed class ExtractionRaidContentState
    {
        /// <summary>
        /// This field has no initializer and is not refilled by
        /// ExtractionRaidSession.EnsureInitialized, so it can be null.
        /// </summary>
        public ExtractionRaidLootManifest LootManifest;
        public List<string> OpenedContainerIds = new List<string>();
        public List<string> OpenedLockIds = new List<string>();
        public List<string> ActivatedLeverIds = new List<string>();
        public List<string> WorldPickupItemInstanceIds = new List<string>();
        public List<string> AppliedReceiptIds = new List<string>();
        public List<string> ActivatedGateIds = new List<string>();
        public List<ExtractionGateRewardState> GateRewards = new List<ExtractionGateRewardState>();
        public List<string> UnlockedBonusContainerGroupIds = new List<string>();
        public List<string> UsedExtractionPointIds = new List<string>();
        /// <summary>
        /// OpenedAtElapsedSeconds of -1 means the point has not opened yet.
        /// ExtractionRaidSession.HasExtractionPointOpened treats 0 or more as opened.
        /// </summary>
        public List<ExtractionPointRuntimeState> ExtractionPointStates = new List<ExtractionPointRuntimeState>();
        public string SelectedRandomExtractionPointId;
        public int ThreatLevelDelta;
        public int DeadlineExtensionSeconds;
    }
}
