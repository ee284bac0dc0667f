/*
 * Holds the saved state of one raid. Has and Mark pairs record events as string ids in lists, and
 * a duplicate or empty id is refused. Flags, safes and looted sources use the top-level lists
 * directly. Gate, reward and extraction point calls go through Content, and they first call
 * EnsureInitialized so a session read from an old save never dereferences a null Content or a null
 * list.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// One raid from its start to extraction or failure: which map, seed and rules it runs on,
    /// what the player took in, and what happened in it (flags, opened safes, looted sources,
    /// gates, extraction points, triggered rule milestones). Marks are idempotent: a second mark
    /// of the same id returns false.
    /// </summary>
    [Serializable]
    public sealed class ExtractionRaidSession
    {
        public string RaidId;
        public string MapId;
        public int Seed;
        public int ThreatLevel;
        public int DurationSeconds;
        public bool AllowEmergencyExtraction;
        public long StartedAtUnixSeconds;
        /// <summary>
        /// The item instance ids the player took into the raid, kept apart from the secure
        /// container ids below.
        /// </summary>
        public List<string> LoadoutItemInstanceIds = new List<string>();
        public List<string> SecureItemInstanceIds = new List<string>();
        public List<ExtractionEquipmentSlotState> EquipmentSlots = new List<ExtractionEquipmentSlotState>();
        public ExtractionRaidRuleSnapshot RuleSnapshot = new ExtractionRaidRuleSnapshot();
        public ExtractionRaidContentState Content = new ExtractionRaidContentState();
        public List<string> RaidFlags = new List<string>();
        public List<string> OpenedSafeIds = new List<string>();
        public List<string> LootedSourceIds = new List<string>();
        public List<string> TriggeredMilestoneIds = new List<string>();

        /// <summary>
        /// Replaces lists that an old save left out, so the marks below never meet null.
        /// </summary>
        public void EnsureInitialized()
        {
            // Each ??= replaces only a null list. RuleSnapshot and Content are created before
            // their lists are checked, so their inner fields can be read safely.
            LoadoutItemInstanceIds ??= new List<string>();
            SecureItemInstanceIds ??= new List<string>();
            EquipmentSlots ??= new List<ExtractionEquipmentSlotState>();
            RuleSnapshot ??= new ExtractionRaidRuleSnapshot();
            RuleSnapshot.PhaseRules ??= new List<ExtractionRaidPhaseRuleDefinition>();
            RuleSnapshot.Effects ??= new List<ExtractionRaidEffectDefinition>();
            Content ??= new ExtractionRaidContentState();
            Content.OpenedContainerIds ??= new List<string>();
            Content.OpenedLockIds ??= new List<string>();
            Content.ActivatedLeverIds ??= new List<string>();
            Content.WorldPickupItemInstanceIds ??= new List<string>();
            Content.AppliedReceiptIds ??= new List<string>();
            Content.ActivatedGateIds ??= new List<string>();
            Content.GateRewards ??= new List<ExtractionGateRewardState>();
            Content.UnlockedBonusContainerGroupIds ??= new List<string>();
            Content.UsedExtractionPointIds ??= new List<string>();
            Content.ExtractionPointStates ??= new List<ExtractionPointRuntimeState>();
            RaidFlags ??= new List<string>();
            OpenedSafeIds ??= new List<string>();
            LootedSourceIds ??= new List<string>();
            TriggeredMilestoneIds ??= new List<string>();
        }

        /// <summary>
        /// These top-level calls do not call EnsureInitialized. On a null list, Has and Mark simply
        /// return false instead of throwing.
        /// </summary>
        public bool HasRaidFlag(string flagId) => Has(RaidFlags, flagId);
        public bool MarkRaidFlag(string flagId) => Mark(RaidFlags, flagId);
        public bool HasOpenedSafe(string safeId) => Has(OpenedSafeIds, safeId);
        public bool MarkSafeOpened(string safeId) => Mark(OpenedSafeIds, safeId);
        public bool HasLootedSource(string sourceId) => Has(LootedSourceIds, sourceId);
        public bool MarkLootedSource(string sourceId) => Mark(LootedSourceIds, sourceId);
        public bool HasTriggeredMilestone(string ruleId) => Has(TriggeredMilestoneIds, ruleId);

        public bool HasActivatedGate(string gateId)
        {
            EnsureInitialized();
            return Has(Content.ActivatedGateIds, gateId);
        }

        /// <summary>
        /// Returns true only the first time a given gate id is marked.
        /// </summary>
        public bool MarkGateActivated(string gateId)
        {
            EnsureInitialized();
            return Mark(Content.ActivatedGateIds, gateId);
        }

        public bool TryGetGateRewardState(string gateId, out ExtractionGateRewardState state)
        {
            EnsureInitialized();
            state = Content.GateRewards.Find(r => r != null && r.GateId == gateId);
            return state != null;
        }

        /// <summary>
        /// Records the reward container of an activated gate once.
        /// </summary>
        public bool TryMarkGateRewarded(string gateId, string containerSpawnId)
        {
            // A reward is refused when the spawn id is empty, when the gate was never activated,
            // or when the gate already has a reward. For example, once gate "g1" is activated, the
            // first call adds its reward and any later call returns false, even with a different
            // container.
            if (string.IsNullOrEmpty(containerSpawnId) || !HasActivatedGate(gateId) || TryGetGateRewardState(gateId, out _))
            {
                return false;
            }

            Content.GateRewards.Add(new ExtractionGateRewardState { GateId = gateId, ContainerSpawnId = containerSpawnId });
            return true;
        }

        public bool TryGetExtractionPointRuntimeState(string pointId, out ExtractionPointRuntimeState state)
        {
            EnsureInitialized();
            // Returns the first state with this point id. Null entries are skipped.
            state = Content.ExtractionPointStates.Find(s => s != null && s.PointId == pointId);
            return state != null;
        }

        public bool HasExtractionPointOpened(string pointId)
        {
            // A point that opened at raid start has the value 0 and counts as opened. Only -1, or
            // any negative value, means closed.
            return TryGetExtractionPointRuntimeState(pointId, out ExtractionPointRuntimeState state) && state.OpenedAtElapsedSeconds >= 0;
        }

        private static bool Has(List<string> ids, string id)
        {
            // The comparison is ordinal and case-sensitive through List.Contains, so "A" and "a"
            // are different ids.
            return !string.IsNullOrEmpty(id) && ids != null && ids.Contains(id);
        }

        private static bool Mark(List<string> ids, string id)
        {
            // An empty id is never stored, and a repeated id returns false. Callers can therefore
            // act only on the first true for each id.
            if (string.IsNullOrEmpty(id) || ids == null || ids.Contains(id))
            {
                return false;
            }

            ids.Add(id);
            return true;
        }
    }
}
