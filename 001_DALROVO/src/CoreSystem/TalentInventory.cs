/*
 * Tracks how many stacks of each talent the core owns, treating talents as a prerequisite graph in
 * which an owned talent stays owned only while a chain of owned talents links it to a root with no
 * prerequisites. Add and remove requests arrive as events scoped to the core, and save slot events
 * trigger a full reload from the saved talent key. Each change runs inside a player-param batch:
 * it changes stacks, adds or removes talent abilities through the base class, collapses owned
 * talents that lost their anchor, and recomputes unlock flags before OnTalentChange fires.
 * BuildSaveData produces an ID-to-stacks map in the same shape the reload parses.
 */
using DALROVO.AbilitySystem;
using DALROVO.Item;
using DALROVO.Talent;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DALROVO.CoreSystem
{
    public class TalentInventory : InventoryBase
    {
        /// <summary>
        /// Holds one status per talent in POBAssets.TalentById and is rebuilt by
        /// BuildGraphAndInitStatus; OnTalentChange hands listeners this same dictionary instance.
        /// </summary>
        public Dictionary<TalentDataSO, TalentStatus> CurrentTalentStatus { get; private set; } = new Dictionary<TalentDataSO, TalentStatus>();

        /// <summary>
        /// Reverse prerequisite edges: for each talent, the talents that list it as a prerequisite.
        /// </summary>
        private readonly Dictionary<TalentDataSO, List<TalentDataSO>> dependents = new();
        /// <summary>
        /// For each talent, how many of its prerequisites are currently anchored;
        /// RecomputeCountsFromStacks rewrites it from scratch.
        /// </summary>
        private readonly Dictionary<TalentDataSO, int> metPreReqCount = new();
        /// <summary>
        /// Talents with no prerequisites; they are always unlocked, and anchoring starts from them.
        /// </summary>
        private readonly HashSet<TalentDataSO> roots = new();
        /// <summary>
        /// Slot index received while the core was inactive; HandleInit consumes it and
        /// OnSlotDeleted can cancel it.
        /// </summary>
        private int? pendingSlotSwitch;

        /// <summary>
        /// Static, so listeners hear changes from every core; the Core argument identifies which
        /// one changed.
        /// </summary>
        public static event System.Action<Core, Dictionary<TalentDataSO, TalentStatus>> OnTalentChange;

        protected override void OnInit()
        {
            // The graph must exist before the counts are computed, because
            // RecomputeCountsFromStacks reads roots and dependents.
            BuildGraphAndInitStatus();
            RecomputeCountsFromStacks();

            // Add and remove requests are registered per core, while the slot events below are
            // global.
            SubjectEvent<AddTalentEvent, Core, TalentDataSO>.Register(core, HandleAddTalent);
            SubjectEvent<RemoveTalentEvent, Core, TalentDataSO>.Register(core, HandleRemoveTalent);

            BaseEvent<SlotSwitchedEvent, int>.Register(OnSlotSwitched);
            BaseEvent<SlotDeletedEvent, int>.Register(OnSlotDeleted);
        }

        protected override void OnRemove()
        {
            SubjectEvent<AddTalentEvent, Core, TalentDataSO>.Unregister(core, HandleAddTalent);
            SubjectEvent<RemoveTalentEvent, Core, TalentDataSO>.Unregister(core, HandleRemoveTalent);

            BaseEvent<SlotSwitchedEvent, int>.Unregister(OnSlotSwitched);
            BaseEvent<SlotDeletedEvent, int>.Unregister(OnSlotDeleted);
        }

        /// <summary>
        /// Removes only what was installed from each owned talent; stack counts and unlock flags
        /// are left as they are.
        /// </summary>
        protected override void HandleReset()
        {
            using (BeginPlayerParamChangeBatch())
            {
                foreach (var kv in CurrentTalentStatus)
                {
                    if (kv.Value.Stacks > 0)
                        RemoveAllFromSource(kv.Key);
                }
            }
        }

        protected override void HandleInit()
        {
            // A slot switch that arrived while the core was inactive is carried out here; it
            // already reloads and raises OnTalentChange, so the plain reload is skipped.
            if (pendingSlotSwitch.HasValue)
            {
                ExecuteSlotSwitch(pendingSlotSwitch.Value);
                pendingSlotSwitch = null;
                return;
            }

            CleanReloadFromSave();
            OnTalentChange?.Invoke(core, CurrentTalentStatus);
        }

        public bool ContainTalent(string id)
        {
            // Resolves the ID through the talent config; an unknown ID returns false before the
            // status lookup.
            TalentDataSO data = ConfigInitSingleton<TalentConfig>.Current.GetTalentData(id);

            if (data == null)
            {
                return false;
            }

            // Only a talent with at least one stack counts as contained; being unlocked is not
            // enough.
            return !string.IsNullOrEmpty(id) &&
                   CurrentTalentStatus.TryGetValue(data, out var status) &&
                   status.Stacks > 0;
        }

        public bool ContainTalent(TalentID talentId)
        {
            // A null TalentID is treated as not contained.
            return talentId != null && ContainTalent(talentId.ID);
        }

        public void ReloadFromSave()
        {
            CleanReloadFromSave();
            OnTalentChange?.Invoke(core, CurrentTalentStatus);
        }

        private void OnSlotDeleted(int deletedSlotIndex)
        {
            // Deletions during a dry-run slot switch are ignored; otherwise a pending switch is
            // dropped only when the deleted slot is the current one or the one waiting to be
            // applied.
            if (SaveUtilities.SlotSwitchDryRun) return;
            if (deletedSlotIndex != SaveUtilities.CurrentSlotIndex &&
                pendingSlotSwitch != deletedSlotIndex)
            {
                return;
            }

            pendingSlotSwitch = null;
        }

        private void OnSlotSwitched(int slotIndex)
        {
            // While the core is inactive, the switch is deferred to HandleInit; the stored index
            // only records that a switch is pending, because the reload reads the saved talent key
            // through SaveUtilities.
            if (!core.gameObject.activeInHierarchy)
            {
                pendingSlotSwitch = slotIndex;
                return;
            }

            ExecuteSlotSwitch(slotIndex);
        }

        private void CleanReloadFromSave()
        {
            // Order matters: state is cleared without refund and the graph rebuilt before saved
            // stacks are written. Talents whose prerequisite chain is broken in the save are
            // collapsed, again without refund, before unlock flags are recomputed. Abilities are
            // replayed last, so collapsed talents never get them.
            using (BeginPlayerParamChangeBatch())
            {
                ClearAllTalentState(refund: false);
                BuildGraphAndInitStatus();

                var savedTalents = LoadSavedTalentStacks();
                ApplySavedStacksRaw(savedTalents);
                CollapseOwnedTalents(CollectInvalidOwnedTalents(), false);
                RecomputeCountsFromStacks();
                ReplayTalentEffectsFromCurrentStacks(AbilityInstallReason.Restore);
            }
        }

        /// <summary>
        /// slotIndex is not read; the switch is a full reload followed by the change event.
        /// </summary>
        private void ExecuteSlotSwitch(int slotIndex)
        {
            CleanReloadFromSave();
            OnTalentChange?.Invoke(core, CurrentTalentStatus);
        }

        private Dictionary<TalentDataSO, int> LoadSavedTalentStacks()
        {
            var savedTalents = new Dictionary<TalentDataSO, int>();
            // With no talent config, the result is empty and the reload ends with no stacks.
            if (ConfigInitSingleton<TalentConfig>.Current == null)
                return savedTalents;

            try
            {
                var saveData = SaveUtilities.LoadPermKey(SaveUtilities.TalentsKey, new Dictionary<string, int>());
                if (saveData == null || saveData.Count == 0)
                    return savedTalents;

                foreach (KeyValuePair<string, int> saved in saveData)
                {
                    // Saved IDs that no longer resolve to a talent asset are dropped.
                    TalentDataSO talentData = POBAssetsUtilities.GetItemData<TalentDataSO>(saved.Key);
                    if (talentData)
                        savedTalents[talentData] = saved.Value;
                }
            }
            catch (System.Exception e)
            {
                // Any entries added before the exception are kept and returned.
                Debug.LogError(
                    $"[Save] Failed to load talents: {e.Message}. Starting with no talents.");
            }

            return savedTalents;
        }

        private void ApplySavedStacksRaw(Dictionary<TalentDataSO, int> savedTalents)
        {
            if (savedTalents == null || savedTalents.Count == 0)
                return;

            foreach (var kv in savedTalents)
            {
                // Talents in the save that are absent from the current graph are skipped.
                if (!CurrentTalentStatus.TryGetValue(kv.Key, out var status))
                    continue;

                // Stacks are clamped to 0..MaxStacks, so a saved 7 with MaxStacks 5 becomes 5 and
                // -2 becomes 0. Unlock stays false until RecomputeCountsFromStacks sets it, and no
                // abilities are added at this step.
                int clampedStacks = Mathf.Clamp(kv.Value, 0, kv.Key.MaxStacks);
                status.SetStatus(clampedStacks, isUnlocked: false);
            }
        }

        private void ReplayTalentEffectsFromCurrentStacks(AbilityInstallReason installReason)
        {
            foreach (var kv in CurrentTalentStatus)
            {
                if (kv.Value.Stacks <= 0)
                    continue;

                // AddAbility runs once per stack, so a talent with 3 stacks calls it three times
                // with the given reason.
                for (int i = 0; i < kv.Value.Stacks; i++)
                    AddAbility(kv.Key, kv.Key, installReason);
            }
        }

        /// <summary>
        /// Clears every talent and refunds each stack's cost when refund is true; OnTalentChange
        /// fires only in the refund case.
        /// </summary>
        public void ResetAll(bool refund)
        {
            using (BeginPlayerParamChangeBatch())
            {
                ClearAllTalentState(refund);
                RecomputeCountsFromStacks();
            }

            if (refund)
                OnTalentChange?.Invoke(core, CurrentTalentStatus);
        }

        /// <summary>
        /// Discards all stacks as well as the graph; with no talent config, everything stays empty.
        /// </summary>
        private void BuildGraphAndInitStatus()
        {
            dependents.Clear();
            metPreReqCount.Clear();
            roots.Clear();
            CurrentTalentStatus.Clear();

            if (ConfigInitSingleton<TalentConfig>.Current == null) return;

            IEnumerable<TalentDataSO> allTalents = POBAssets.TalentById.Values;
            foreach (var t in allTalents)
            {
                dependents[t] = new List<TalentDataSO>();
                metPreReqCount[t] = 0;
                CurrentTalentStatus[t] = new TalentStatus(0, false);
            }

            foreach (var t in allTalents)
            {
                // Duplicate prerequisites are removed, so a talent that lists A twice is added to
                // A's dependents once. Every prerequisite must also be in TalentById, because
                // dependents[p] is indexed directly.
                var preReqs = GetPreReq(t).ToList();
                if (preReqs.Count == 0)
                {
                    roots.Add(t);
                }
                else
                {
                    foreach (var p in preReqs)
                        dependents[p].Add(t);
                }
            }

            // Roots start unlocked; every other talent stays locked until an owned prerequisite
            // anchors it.
            foreach (var r in roots)
            {
                var st = CurrentTalentStatus[r];
                st.SetStatus(st.Stacks, true);
            }
        }

        private void HandleAddTalent(TalentDataSO talent)
        {
            HandleAddTalent(talent, AbilityInstallReason.Runtime);
        }

        private void HandleAddTalent(TalentDataSO talent, AbilityInstallReason installReason)
        {
            if (!CurrentTalentStatus.TryGetValue(talent, out var status))
                return;

            // Runtime adds need the talent unlocked and stop at MaxStacks; other install reasons
            // skip the unlock check but still respect the cap.
            if (installReason == AbilityInstallReason.Runtime && !status.IsUnlocked)
                return;

            if (status.Stacks >= talent.MaxStacks)
                return;

            using (BeginPlayerParamChangeBatch())
            {
                status.SetStatus(status.Stacks + 1, status.IsUnlocked);
                // The stack change, ability add and recount share one batch; the change event
                // fires after the batch has closed.
                AddAbility(talent, talent, installReason);
                RecomputeCountsFromStacks();
            }

            OnTalentChange?.Invoke(core, CurrentTalentStatus);
        }

        private void HandleRemoveTalent(TalentDataSO talent)
        {
            // Removal requested through the event refunds the cost and raises the change event.
            RemoveOneStackInternal(talent, refund: true, raiseChangeEvent: true);
        }

        private void RemoveOneStackInternal(TalentDataSO talent, bool refund, bool raiseChangeEvent)
        {
            if (!CurrentTalentStatus.TryGetValue(talent, out var status))
                return;

            // Removing from an unknown talent or one with no stacks does nothing.
            if (status.Stacks == 0)
                return;

            bool isLastStackOfThisTalent = status.Stacks == 1;

            using (BeginPlayerParamChangeBatch())
            {
                status.SetStatus(status.Stacks - 1, status.IsUnlocked);

                if (refund)
                    SubjectEvent<IncreaseResourceEvent, Core, Dictionary<global::ResourceType, int>>.Trigger(core, talent.ResourcesCost);

                // The last stack removes everything sourced from this talent; an earlier stack
                // removes only its own stat and param contribution and keeps the abilities.
                if (isLastStackOfThisTalent)
                    RemoveAllFromSource(talent);
                else
                    RemoveModifierContribution(talent, talent);

                if (isLastStackOfThisTalent)
                {
                    // Losing the last stack can strip the anchor from dependents, and each owned
                    // talent left unanchored is collapsed, with all its stacks refunded when
                    // refund is true. Example: root A has 1 stack and B, which needs only A, has
                    // 2; removing A refunds A once and B twice, and both end at 0.
                    CollapseOwnedTalents(CollectInvalidOwnedTalents(), refund);
                }

                RecomputeCountsFromStacks();
            }

            if (raiseChangeEvent)
                OnTalentChange?.Invoke(core, CurrentTalentStatus);
        }

        /// <summary>
        /// A null prerequisite array counts as none, which makes the talent a root.
        /// </summary>
        private static IEnumerable<TalentDataSO> GetPreReq(TalentDataSO t) =>
            (t.PrerequisiteTalents ?? System.Array.Empty<TalentDataSO>()).Distinct();

        /// <summary>
        /// Grows the set of anchored owned talents to a fixed point: owned roots first, then any
        /// owned talent with at least one anchored prerequisite, repeated until a pass adds
        /// nothing. One anchored prerequisite is enough. Example: A is an owned root, B needs A and
        /// C needs B, both owned; B and C join in one or more passes depending on dictionary order.
        /// If A had 0 stacks, neither would be anchored.
        /// </summary>
        private HashSet<TalentDataSO> ComputeAnchoredOwnedTalents()
        {
            HashSet<TalentDataSO> anchored = CurrentTalentStatus
                .Where(pair => pair.Value.Stacks > 0 && roots.Contains(pair.Key))
                .Select(pair => pair.Key)
                .ToHashSet();

            bool changed;
            do
            {
                changed = false;
                foreach (var pair in CurrentTalentStatus)
                {
                    TalentDataSO talent = pair.Key;
                    if (pair.Value.Stacks <= 0 || anchored.Contains(talent))
                        continue;

                    if (!GetPreReq(talent).Any(anchored.Contains))
                        continue;

                    anchored.Add(talent);
                    changed = true;
                }
            } while (changed);

            return anchored;
        }

        private HashSet<TalentDataSO> CollectInvalidOwnedTalents()
        {
            // Invalid means owned, with at least one stack, but not reachable from an owned root
            // through owned prerequisites.
            HashSet<TalentDataSO> invalid = CurrentTalentStatus
                .Where(pair => pair.Value.Stacks > 0)
                .Select(pair => pair.Key)
                .ToHashSet();

            HashSet<TalentDataSO> anchored = ComputeAnchoredOwnedTalents();
            invalid.ExceptWith(anchored);

            return invalid;
        }

        /// <summary>
        /// Each collapsed talent ends with 0 stacks and locked; a later RecomputeCountsFromStacks
        /// restores the unlock flag where a prerequisite is still anchored.
        /// </summary>
        private void CollapseOwnedTalents(HashSet<TalentDataSO> collapsing, bool refund)
        {
            if (collapsing == null || collapsing.Count == 0)
                return;

            foreach (var talent in collapsing)
            {
                if (!CurrentTalentStatus.TryGetValue(talent, out var status))
                    continue;

                int stacks = status.Stacks;
                if (stacks > 0)
                {
                    if (refund)
                    {
                        for (int i = 0; i < stacks; i++)
                            SubjectEvent<IncreaseResourceEvent, Core, Dictionary<global::ResourceType, int>>.Trigger(core, talent.ResourcesCost);
                    }

                    RemoveAllFromSource(talent);
                }

                status.SetStatus(0, isUnlocked: false);
            }
        }

        private void ClearAllTalentState(bool refund)
        {
            var currentState = CurrentTalentStatus.ToList();

            foreach (var pair in currentState)
            {
                var talent = pair.Key;
                var status = pair.Value;
                int stacks = status.Stacks;

                if (stacks > 0)
                {
                    if (refund)
                    {
                        for (int i = 0; i < stacks; i++)
                            SubjectEvent<IncreaseResourceEvent, Core, Dictionary<global::ResourceType, int>>.Trigger(core, talent.ResourcesCost);
                    }

                    RemoveAllFromSource(talent);
                }

                // Roots are locked here too; both callers follow with a graph rebuild or
                // RecomputeCountsFromStacks, which unlocks them again.
                status.SetStatus(0, isUnlocked: false);
            }

            abilityData.Clear();
        }

        /// <summary>
        /// Zeroes every count, then adds one to each dependent of every anchored talent. A talent
        /// is unlocked when it is a root or has any anchored prerequisite, whether or not it owns
        /// stacks itself. Example: B needs A and C; with only A anchored, B's count is 1 and B is
        /// unlocked.
        /// </summary>
        private void RecomputeCountsFromStacks()
        {
            foreach (var key in metPreReqCount.Keys.ToList())
                metPreReqCount[key] = 0;

            HashSet<TalentDataSO> anchored = ComputeAnchoredOwnedTalents();

            foreach (var anchoredTalent in anchored)
            {
                if (!dependents.TryGetValue(anchoredTalent, out var deps))
                    continue;

                foreach (var child in deps)
                    metPreReqCount[child]++;
            }

            foreach (var pair in CurrentTalentStatus)
            {
                bool unlocked = roots.Contains(pair.Key) || GetPreReq(pair.Key).Any(anchored.Contains);
                pair.Value.SetStatus(pair.Value.Stacks, unlocked);
            }
        }

        public Dictionary<string, int> BuildSaveData()
        {
            // Only owned talents with a non-empty ID are written, so a talent with 0 stacks is
            // absent from the map rather than stored as 0.
            return CurrentTalentStatus
                .Where(pair =>
                    pair.Key != null &&
                    !string.IsNullOrEmpty(pair.Key.ID) &&
                    pair.Value.Stacks > 0)
                .ToDictionary(pair => pair.Key.ID, pair => pair.Value.Stacks);
        }

    }
}
