/*
 * Tracks which keepsakes the player has equipped, one per group key, in equip order, and sends
 * each equipped keepsake to the owning core as an ability through add and remove events. Legacy
 * calls that pass an actor and a keepsake are matched to a configured group through DialogueConfig
 * and NPCManager; if none matches, a synthetic per-actor group is built. Saving writes group keys,
 * distinct actors and the current actor. Loading prefers group keys, then the actor list, then the
 * single legacy actor. Public changes compare display snapshots taken before and after, so
 * EquippedKeepsakesChanged fires only on a visible change and only once per outermost batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelnoLio;

namespace DALROVO.CoreSystem
{
    /// <summary>
    /// 掛飾背包：管理玩家持有的掛飾實例。
    /// 同時負責：
    /// 1. 掛飾倉庫的存取
    /// 2. 將裝備中的掛飾發布為玩家能力（逐實例注入）
    /// </summary>
    public partial class KeepsakeInventory : InventoryBase
    {
        /// <summary>
        /// Per-groupKey equipped keepsake.
        /// </summary>
        private readonly Dictionary<string, EquippedKeepsakeEntry> equippedKeepsakesByGroup;

        /// <summary>Order-stable list of equipped group keys.</summary>
        private readonly List<string> equippedGroupOrder;

        /// <summary>
        /// Keepsakes whose add-ability event has been sent to core and not yet withdrawn.
        /// AddKeepsake and RemoveKeepsake check this set so each keepsake is pushed or withdrawn at
        /// most once, and IsApplied mirrors whether the set is non-empty.
        /// </summary>
        private readonly HashSet<KeepsakeDataSO> appliedKeepsakes;

        /// <summary>Currently active groupKey (for current-display slot).</summary>
        private string currentGroupKey = string.Empty;

        /// <summary>
        /// Nesting depth of RunDisplayChangeBatch. While it is above zero,
        /// NotifyDisplayChangedIfNeeded stays silent, and the outermost batch raises the event at
        /// most once.
        /// </summary>
        private int displayChangeBatchDepth;
        /// <summary>
        /// Set by HandleReset and cleared by CompleteDeferredCapacityTrim. While it is true,
        /// HandleCapacityChanged only records the change instead of unequipping anything.
        /// </summary>
        private bool deferCapacityTrimUntilReapply;
        /// <summary>
        /// Records that a capacity change arrived during the deferral window, so a trim must run
        /// when the window closes.
        /// </summary>
        private bool pendingCapacityTrimAfterReapply;
        /// <summary>
        /// -1 means nothing has been recorded. Because HandleCapacityChanged stores a value only
        /// while this is negative, the earliest previous maximum of the window is kept.
        /// </summary>
        private int deferredPreviousMaxEquippedCount = -1;

        public event Action EquippedKeepsakesChanged;

        /// <summary>
        /// Immutable record stored per group key. A null actor or group key is stored as an empty
        /// string, but the keepsake is kept exactly as given.
        /// </summary>
        public readonly struct EquippedKeepsakeEntry
        {
            public EquippedKeepsakeEntry(string actor, string groupKey, KeepsakeDataSO keepsake)
            {
                Actor = actor ?? string.Empty;
                GroupKey = groupKey ?? string.Empty;
                Keepsake = keepsake;
            }

            public string Actor { get; }
            public string GroupKey { get; }
            public KeepsakeDataSO Keepsake { get; }
        }

        /// <summary>
        /// One row of the display snapshot. IsCurrent is true for the single entry whose group key
        /// matches the validated current group key.
        /// </summary>
        public readonly struct EquippedKeepsakeDisplayEntry
        {
            public EquippedKeepsakeDisplayEntry(
                string id,
                KeepsakeDataSO data,
                string actor,
                string groupKey,
                bool isCurrent)
            {
                Id = id ?? string.Empty;
                Data = data;
                Actor = actor ?? string.Empty;
                GroupKey = groupKey ?? string.Empty;
                IsCurrent = isCurrent;
            }

            public string Id { get; }
            public KeepsakeDataSO Data { get; }
            public string Actor { get; }
            public string GroupKey { get; }
            public bool IsCurrent { get; }
        }

        public readonly partial struct EquippedKeepsakeDisplaySnapshot
        {
            /// <summary>
            /// Point-in-time view of the equipped set. DisplaySnapshotsEqual compares it field by
            /// field to decide whether EquippedKeepsakesChanged should fire. The entries list is
            /// held as passed in.
            /// </summary>
            public EquippedKeepsakeDisplaySnapshot(
                IReadOnlyList<EquippedKeepsakeDisplayEntry> entries,
                int equippedCount,
                int maxEquippedCount,
                bool hasKnownMaxEquippedCount,
                string currentGroupKey)
            {
                Entries = entries;
                EquippedCount = equippedCount;
                MaxEquippedCount = maxEquippedCount;
                HasKnownMaxEquippedCount = hasKnownMaxEquippedCount;
                CurrentGroupKey = currentGroupKey;
            }

            public IReadOnlyList<EquippedKeepsakeDisplayEntry> Entries { get; }
            public int EquippedCount { get; }
            public int MaxEquippedCount { get; }
            public bool HasKnownMaxEquippedCount { get; }
            public string CurrentGroupKey { get; }
        }

        /// <summary>
        /// Permanent save keys, from the newest format to the oldest. GroupSaveKey holds the
        /// equipped group keys, MultiSaveKey the distinct actors, and SaveKey one actor.
        /// TryReloadKeepsakeFromSave reads them in that order of preference.
        /// </summary>
        public const string SaveKey = "keepsake";
        public const string MultiSaveKey = "keepsakes";
        public const string GroupSaveKey = "keepsake_groups";
        /// <summary>
        /// The slot whose data this inventory reflects; -1 means none. PrepareForLoadData and
        /// ReloadFromSave compare it with SaveUtilities.CurrentSlotIndex to decide whether to Clear
        /// first.
        /// </summary>
        private int lastLoadedSlotIndex = -1;
        /// <summary>
        /// Set in OnInit. OnRemove clears it only while it still points at the instance being
        /// removed, so an older instance cannot null out a newer one.
        /// </summary>
        public static KeepsakeInventory Active { get; private set; }

        // ── 狀態 ──────────────────────────────────────────────────────────────

        public IReadOnlyDictionary<string, EquippedKeepsakeEntry> EquippedKeepsakesByGroup => equippedKeepsakesByGroup;

        /// <summary>
        /// Legacy map from actor to the first equipped keepsake for compatibility.
        /// </summary>
        public IReadOnlyDictionary<string, KeepsakeDataSO> EquippedKeepsakesByActor => BuildEquippedKeepsakesByActor();

        /// <summary>All currently equipped keepsakes (group order, non-null).</summary>
        public IReadOnlyList<KeepsakeDataSO> EquippedKeepsakes =>
            BuildEquippedGroupKeys()
                .Select(groupKey => equippedKeepsakesByGroup[groupKey].Keepsake)
                .Where(keepsake => keepsake != null)
                .ToList();

        /// <summary>All currently equipped actor keys (compatibility projection of groups).</summary>
        public IReadOnlyList<string> EquippedActors =>
            BuildEquippedGroupKeys()
                .Select(groupKey => equippedKeepsakesByGroup[groupKey].Actor)
                .Where(actor => !string.IsNullOrEmpty(actor))
                .Distinct()
                .ToList();

        /// <summary>Group keys currently occupying inventory slots.</summary>
        public IReadOnlyList<string> EquippedGroupKeys => BuildEquippedGroupKeys();

        /// <summary>
        /// Counts dictionary entries, so it can differ from EquippedKeepsakes, which drops entries
        /// whose keepsake is null.
        /// </summary>
        public int EquippedCount => equippedKeepsakesByGroup.Count;
        /// <summary>
        /// Recomputed from player parameters on every read, so it reflects capacity changes
        /// immediately.
        /// </summary>
        public int MaxEquippedKeepsakeCount => GetMaxEquippedKeepsakeCount();
        /// <summary>
        /// For example, with 3 groups equipped and the slot count lowered to 2, this is true until
        /// a trim removes one group.
        /// </summary>
        public bool IsOverCapacity => EquippedCount > MaxEquippedKeepsakeCount;

        /// <summary>The current keepsake (falls back to the first in group order).</summary>
        public KeepsakeDataSO CurrentKeepsake
        {
            // Goes through TryGetCurrentEntry, which may rewrite the currentGroupKey field to the
            // first usable group as a side effect of this read.
            get
            {
                if (!TryGetCurrentEntry(out _, out KeepsakeDataSO kd))
                    return null;
                return kd;
            }
        }

        public string CurrentActor
        {
            get
            {
                if (!TryGetCurrentEntry(out string a, out _))
                    return string.Empty;
                return a;
            }
        }

        /// <summary>
        /// Unlike the raw field, this is validated. If the field names a group that is gone or has
        /// no keepsake, the first usable group in equip order is returned instead.
        /// </summary>
        public string CurrentGroupKey
        {
            get
            {
                if (!TryGetCurrentEntry(out EquippedKeepsakeEntry e))
                    return string.Empty;
                return e.GroupKey;
            }
        }

        public bool IsApplied { get; private set; }

        public KeepsakeInventory()
        {
            equippedKeepsakesByGroup = new Dictionary<string, EquippedKeepsakeEntry>();
            equippedGroupOrder = new List<string>();
            appliedKeepsakes = new HashSet<KeepsakeDataSO>();
        }

        /// <summary>
        /// Registers for slot switch and delete events; OnRemove unregisters the same two handlers.
        /// </summary>
        protected override void OnInit()
        {
            Active = this;

            BaseEvent<SlotSwitchedEvent, int>.Register(OnSlotSwitched);
            BaseEvent<SlotDeletedEvent, int>.Register(OnSlotDeleted);
        }

        /// <summary>
        /// Withdraws every applied ability but leaves the equipped-group records in place.
        /// </summary>
        protected override void OnRemove()
        {
            RemoveAllKeepsakes();

            BaseEvent<SlotSwitchedEvent, int>.Unregister(OnSlotSwitched);
            BaseEvent<SlotDeletedEvent, int>.Unregister(OnSlotDeleted);

            if (Active == this)
                Active = null;
        }

        /// <summary>
        /// If groups are already recorded, for example kept through HandleReset, their abilities
        /// are reapplied; otherwise the equipped set is loaded from the current save slot.
        /// </summary>
        protected override void HandleInit()
        {
            if (equippedKeepsakesByGroup.Count > 0)
            {
                AddAllKeepsakes();
                return;
            }

            TryReloadKeepsakeFromSave();
        }

        /// <summary>
        /// Withdraws abilities but keeps the equipped records for HandleInit to reapply. It also
        /// opens a window in which capacity changes are only recorded, so no trim runs against a
        /// slot count that is still being restored.
        /// </summary>
        protected override void HandleReset()
        {
            deferCapacityTrimUntilReapply = true;
            pendingCapacityTrimAfterReapply = false;
            deferredPreviousMaxEquippedCount = -1;
            RemoveAllKeepsakes();
        }

        /// <summary>
        /// Clears only when the active slot differs from the last loaded one, so repeated calls for
        /// the same slot keep the current state.
        /// </summary>
        public void PrepareForLoadData()
        {
            if (lastLoadedSlotIndex == SaveUtilities.CurrentSlotIndex)
                return;

            Clear();
            lastLoadedSlotIndex = SaveUtilities.CurrentSlotIndex;
        }

        /// <summary>
        /// Runs as one batch, so a clear followed by a restore raises at most one change event.
        /// TryReloadKeepsakeFromSave returns early while any keepsake is applied, so on the same
        /// slot with applied keepsakes this changes nothing.
        /// </summary>
        public void ReloadFromSave()
        {
            RunDisplayChangeBatch(() =>
            {
                if (lastLoadedSlotIndex != SaveUtilities.CurrentSlotIndex)
                    Clear();

                TryReloadKeepsakeFromSave();
                MarkCurrentSlotLoaded();
            });
        }

        public bool Equip(string actor, KeepsakeDataSO newKeepsake)
        {
            return TryEquip(actor, newKeepsake);
        }

        public bool EquipGroup(ResolvedKeepsakeGroup group)
        {
            return TryEquipGroup(group);
        }

        /// <summary>
        /// The actor is looked up in the dialogue config. If the keepsake is not found there, an
        /// empty actor is used.
        /// </summary>
        public bool Equip(KeepsakeDataSO newKeepsake)
        {
            return Equip(FindActorForKeepsake(newKeepsake), newKeepsake);
        }

        /// <summary>
        /// Withdraws abilities before emptying the records so that every applied keepsake still
        /// gets its remove event. The event fires only if the snapshot actually changed.
        /// </summary>
        public void Clear()
        {
            EquippedKeepsakeDisplaySnapshot before = CaptureDisplaySnapshot();
            RemoveAllKeepsakes();
            equippedKeepsakesByGroup.Clear();
            equippedGroupOrder.Clear();
            currentGroupKey = string.Empty;
            RefreshAppliedFlag();
            NotifyDisplayChangedIfNeeded(before);
        }

        /// <summary>
        /// The id is the keepsake's ID, or its asset name when the ID is empty, or empty when there
        /// is no keepsake. Reading CurrentGroupKey first may repair the currentGroupKey field. The
        /// maximum count is always reported as known.
        /// </summary>
        public EquippedKeepsakeDisplaySnapshot GetDisplaySnapshot()
        {
            string currentKey = CurrentGroupKey;
            List<EquippedKeepsakeDisplayEntry> entries = BuildEquippedGroupKeys()
                .Where(groupKey => equippedKeepsakesByGroup.ContainsKey(groupKey))
                .Select(groupKey =>
                {
                    EquippedKeepsakeEntry entry = equippedKeepsakesByGroup[groupKey];
                    KeepsakeDataSO keepsake = entry.Keepsake;
                    string id = keepsake ? (string.IsNullOrEmpty(keepsake.ID) ? keepsake.name : keepsake.ID) : string.Empty;
                    return new EquippedKeepsakeDisplayEntry(
                        id,
                        keepsake,
                        entry.Actor,
                        entry.GroupKey,
                        entry.GroupKey == currentKey);
                })
                .ToList();

            return new EquippedKeepsakeDisplaySnapshot(
                entries,
                entries.Count,
                MaxEquippedKeepsakeCount,
                hasKnownMaxEquippedCount: true,
                currentGroupKey: currentKey);
        }

        /// <summary>
        /// Writes all three formats so that older readers still find actor data. Only the last
        /// write uses the flushing call, so the first two keys are staged before it.
        /// </summary>
        public void SaveEquippedActors()
        {
            // Actor keys are kept for older saves.
            SaveUtilities.AddPermKey(GroupSaveKey, EquippedGroupKeys.ToList());
            SaveUtilities.AddPermKey(MultiSaveKey, EquippedActors.ToList());
            SaveUtilities.AddPermKeyAndFlush(SaveKey, CurrentActor);
        }

        /// <summary>
        /// Uses the present state as the baseline, so an event fires only if groups are actually
        /// removed.
        /// </summary>
        public int TrimEquippedKeepsakesToCapacity(bool saveWhenChanged = true)
        {
            return TrimEquippedKeepsakesToCapacity(saveWhenChanged, CaptureDisplaySnapshot());
        }

        /// <summary>
        /// Replaces the baseline maximum with the previous capacity, so a capacity drop alone
        /// counts as a visible change. For example, with a maximum going from 3 to 2 and 2 groups
        /// equipped, nothing is removed, yet the baseline max 3 differs from the current 2 and the
        /// event fires.
        /// </summary>
        public int TrimEquippedKeepsakesToCapacityAfterCapacityChange(int previousMaxEquippedCount, bool saveWhenChanged = true)
        {
            EquippedKeepsakeDisplaySnapshot before = CaptureDisplaySnapshot();
            before = new EquippedKeepsakeDisplaySnapshot(
                before.Entries,
                before.EquippedCount,
                previousMaxEquippedCount,
                before.HasKnownMaxEquippedCount,
                before.CurrentGroupKey);
            return TrimEquippedKeepsakesToCapacity(saveWhenChanged, before);
        }

        /// <summary>
        /// During the reset window, the change is recorded and handled later by
        /// CompleteDeferredCapacityTrim; otherwise the trim runs at once.
        /// </summary>
        public void HandleCapacityChanged(int previousMaxEquippedCount)
        {
            if (deferCapacityTrimUntilReapply)
            {
                pendingCapacityTrimAfterReapply = true;
                if (deferredPreviousMaxEquippedCount < 0)
                    deferredPreviousMaxEquippedCount = previousMaxEquippedCount;
                return;
            }

            TrimEquippedKeepsakesToCapacityAfterCapacityChange(previousMaxEquippedCount);
        }

        public void CompleteDeferredCapacityTrimAfterRuntimeRestore()
        {
            CompleteDeferredCapacityTrim();
        }

        /// <summary>
        /// A negative capacity is clamped to 0. The first capacity group keys in equip order are
        /// kept and every other group is unequipped inside the batch, so at most one event fires.
        /// For example, with order A,B,C and capacity 1, A is kept, B and C are removed, 2 is
        /// returned, and the equipped set is saved when saveWhenChanged is true.
        /// </summary>
        private int TrimEquippedKeepsakesToCapacity(bool saveWhenChanged, EquippedKeepsakeDisplaySnapshot before)
        {
            int removedCount = 0;
            RunDisplayChangeBatch(() =>
            {
                int maxEquippedCount = MaxEquippedKeepsakeCount;
                if (maxEquippedCount < 0) maxEquippedCount = 0;
                if (EquippedCount <= maxEquippedCount)
                    return;

                HashSet<string> keepGroupKeys = BuildCapacityKeepGroupKeys(maxEquippedCount);
                // The keys are copied with ToList because TryUnequipGroup removes entries from the
                // dictionary being filtered.
                foreach (string groupKey in equippedKeepsakesByGroup.Keys.Where(groupKey => !keepGroupKeys.Contains(groupKey)).ToList())
                {
                    if (TryUnequipGroup(groupKey))
                        removedCount++;
                }

                if (removedCount > 0 && saveWhenChanged)
                    SaveEquippedActors();
            }, before);

            return removedCount;
        }

        /// <summary>
        /// The deferral state is read and reset before trimming, so any call ends the window even
        /// when nothing was pending. If no previous maximum was recorded, the current maximum is
        /// used as the baseline.
        /// </summary>
        private void CompleteDeferredCapacityTrim()
        {
            bool shouldTrim = pendingCapacityTrimAfterReapply;
            int previousMaxEquippedCount = deferredPreviousMaxEquippedCount;
            deferCapacityTrimUntilReapply = false;
            pendingCapacityTrimAfterReapply = false;
            deferredPreviousMaxEquippedCount = -1;

            if (!shouldTrim)
                return;

            TrimEquippedKeepsakesToCapacityAfterCapacityChange(previousMaxEquippedCount < 0 ? MaxEquippedKeepsakeCount : previousMaxEquippedCount);
        }

        public bool CanEquip(string actor, KeepsakeDataSO keepsake)
        {
            return CanEquipGroup(CreateLegacyGroup(actor, keepsake));
        }

        /// <summary>
        /// A group already equipped may switch keepsakes without using a new slot, as long as no
        /// other group holds the new keepsake. A new group needs its keepsake to be free and a free
        /// slot. For example, with a maximum of 2 and 2 groups equipped, a new group returns false.
        /// </summary>
        public bool CanEquipGroup(ResolvedKeepsakeGroup group)
        {
            if (!group.CanEquip)
                return false;

            if (equippedKeepsakesByGroup.TryGetValue(group.GroupKey, out EquippedKeepsakeEntry current))
                return current.Keepsake == group.CurrentKeepsake || !IsKeepsakeEquippedByAnotherGroup(group.GroupKey, group.CurrentKeepsake);

            if (IsKeepsakeEquippedByAnotherGroup(group.GroupKey, group.CurrentKeepsake))
                return false;

            return EquippedCount < MaxEquippedKeepsakeCount;
        }

        /// <summary>
        /// Matches any equipped entry with this actor, whichever group it belongs to.
        /// </summary>
        public bool IsEquipped(string actor)
        {
            return actor != null && equippedKeepsakesByGroup.Values.Any(entry => entry.Actor == actor);
        }

        public bool IsEquippedGroup(string groupKey)
        {
            return !string.IsNullOrEmpty(groupKey) && equippedKeepsakesByGroup.ContainsKey(groupKey);
        }

        public bool TryEquip(string actor, KeepsakeDataSO keepsake)
        {
            return TryEquipGroup(CreateLegacyGroup(actor, keepsake));
        }

        /// <summary>
        /// Returns true only when the equipped set changed. Choosing a group that is already
        /// equipped always makes it current, even when the result is false.
        /// </summary>
        public bool TryEquipGroup(ResolvedKeepsakeGroup group)
        {
            EquippedKeepsakeDisplaySnapshot before = CaptureDisplaySnapshot();
            try
            {
                if (!group.CanEquip)
                    return false;

                if (equippedKeepsakesByGroup.TryGetValue(group.GroupKey, out EquippedKeepsakeEntry current))
                {
                    // Reselect the same group and swap to the newly upgraded keepsake, if any
                    currentGroupKey = group.GroupKey;
                    MarkCurrentSlotLoaded();
                    // The same keepsake is already held, so only the current selection may have
                    // changed. The result is false, but the finally block can still raise the
                    // event because IsCurrent moved.
                    if (current.Keepsake == group.CurrentKeepsake)
                        return false;

                    if (IsKeepsakeEquippedByAnotherGroup(group.GroupKey, group.CurrentKeepsake))
                        return false;

                    // The old ability is withdrawn before the entry is replaced.
                    // TrackEquippedGroup leaves the group at its existing position in equip order.
                    RemoveKeepsake(current.Keepsake);
                    equippedKeepsakesByGroup[group.GroupKey] = new EquippedKeepsakeEntry(group.Actor, group.GroupKey, group.CurrentKeepsake);
                    TrackEquippedGroup(group.GroupKey);
                    AddKeepsake(group.CurrentKeepsake);
                    MarkCurrentSlotLoaded();
                    return true;
                }

                // From here on the group is new, so the full capacity and duplicate checks apply.
                if (!CanEquipGroup(group))
                    return false;

                equippedKeepsakesByGroup[group.GroupKey] = new EquippedKeepsakeEntry(group.Actor, group.GroupKey, group.CurrentKeepsake);
                TrackEquippedGroup(group.GroupKey);
                currentGroupKey = group.GroupKey;

                AddKeepsake(group.CurrentKeepsake);
                MarkCurrentSlotLoaded();
                return true;
            }
            finally
            {
                // Runs on every return path, so any visible change, including a reselect that
                // returns false, raises the event outside a batch.
                NotifyDisplayChangedIfNeeded(before);
            }
        }

        public bool TryUnequip(string actor)
        {
            // Compatibility: remove the group that was equipped through this actor.
            string groupKey = ResolveCurrentOrFirstGroupKeyForActor(actor);
            // An empty key, meaning the actor had no equipped group, returns false.
            return TryUnequipGroup(groupKey);
        }

        public bool TryUnequipGroup(string groupKey)
        {
            EquippedKeepsakeDisplaySnapshot before = CaptureDisplaySnapshot();
            try
            {
                if (string.IsNullOrEmpty(groupKey) || !equippedKeepsakesByGroup.TryGetValue(groupKey, out EquippedKeepsakeEntry entry))
                    return false;

                RemoveKeepsake(entry.Keepsake);
                equippedKeepsakesByGroup.Remove(groupKey);
                equippedGroupOrder.Remove(groupKey);
                // When the current group is removed, the first remaining group in equip order
                // becomes current, or empty if none remain.
                if (currentGroupKey == groupKey)
                    currentGroupKey = BuildEquippedGroupKeys().FirstOrDefault() ?? string.Empty;
                MarkCurrentSlotLoaded();
                return true;
            }
            finally
            {
                NotifyDisplayChangedIfNeeded(before);
            }
        }

        public bool ToggleEquip(string actor, KeepsakeDataSO keepsake)
        {
            // The unequip branch removes the actor's current group, or else its first group, not
            // every group the actor has.
            return IsEquipped(actor) ? TryUnequip(actor) : TryEquip(actor, keepsake);
        }

        public bool ToggleEquipGroup(ResolvedKeepsakeGroup group)
        {
            return IsEquippedGroup(group.GroupKey) ? TryUnequipGroup(group.GroupKey) : TryEquipGroup(group);
        }

        // ── Private：槽位事件 ────────────────────────────────────────────────

        private void OnSlotSwitched(int newSlotIndex)
        {
            // Dry-run switches are ignored, so nothing is cleared.
            if (SaveUtilities.SlotSwitchDryRun)
                return;

            // Clears the records and forgets the loaded slot, so the next PrepareForLoadData or
            // ReloadFromSave treats the slot as not yet loaded.
            RunDisplayChangeBatch(() =>
            {
                Clear();
                lastLoadedSlotIndex = -1;
            });
        }

        private void OnSlotDeleted(int deletedSlotIndex)
        {
            // Only deleting the active slot clears state; deleting other slots is ignored.
            if (SaveUtilities.SlotSwitchDryRun || deletedSlotIndex != SaveUtilities.CurrentSlotIndex)
                return;

            RunDisplayChangeBatch(() =>
            {
                Clear();
                lastLoadedSlotIndex = -1;
            });
        }

        // ── Private：存檔讀取 ────────────────────────────────────────────────

        private void TryReloadKeepsakeFromSave()
        {
            // While any keepsake is applied, loading is skipped so abilities are not pushed a
            // second time.
            if (IsApplied)
                return;

            // Without a slot file, the inventory stays empty.
            if (!SaveUtilities.SlotFileExists())
                return;

            // If the group-key format is present, it is used alone and the actor keys are ignored.
            if (SaveUtilities.PermKeyExists(GroupSaveKey))
            {
                RestoreKeepsakeGroups(
                    SaveUtilities.LoadPermKey(GroupSaveKey, new List<string>()));
                MarkCurrentSlotLoaded();
                return;
            }

            // Older saves use the actor list if present, otherwise the single legacy actor.
            List<string> savedActors = SaveUtilities.PermKeyExists(MultiSaveKey)
                ? SaveUtilities.LoadPermKey(MultiSaveKey, new List<string>())
                : LoadLegacyKeepsakeActors();

            RestoreKeepsakeActors(savedActors);
            MarkCurrentSlotLoaded();
        }

        private List<string> LoadLegacyKeepsakeActors()
        {
            string legacyActor = SaveUtilities.LoadPermKey(SaveKey, string.Empty);
            return string.IsNullOrEmpty(legacyActor)
                ? new List<string>()
                : new List<string> { legacyActor };
        }

        // Restore per-group from a list of group keys.
        private void RestoreKeepsakeGroups(IEnumerable<string> groupKeys)
        {
            // Restores each group key in order. Capacity is not checked here, so a restored set
            // can exceed MaxEquippedKeepsakeCount until a trim runs.
            if (groupKeys == null)
                return;

            HashSet<string> seenGroupKeys = new HashSet<string>();
            HashSet<KeepsakeDataSO> seenKeepsakes = new HashSet<KeepsakeDataSO>();

            foreach (string groupKey in groupKeys)
            {
                // Blank keys and repeated keys are skipped.
                if (string.IsNullOrWhiteSpace(groupKey) || !seenGroupKeys.Add(groupKey))
                    continue;

                if (!TryResolveGroup(groupKey, out ResolvedKeepsakeGroup group))
                    continue;

                // Duplicates are detected by relationship keepsake, so a second key resolving to
                // an already restored relationship keepsake is dropped.
                if (!group.HasRelationshipKeepsake || !seenKeepsakes.Add(group.RelationshipKeepsake))
                    continue;

                RestoreKeepsakeGroup(group);
            }
        }

        // Backward compatibility: old saves store one actor per equipped keepsake.
        private void RestoreKeepsakeActors(IEnumerable<string> actors)
        {
            if (actors == null)
                return;

            HashSet<string> seenActors = new HashSet<string>();
            HashSet<KeepsakeDataSO> seenKeepsakes = new HashSet<KeepsakeDataSO>();

            foreach (string actor in actors)
            {
                if (string.IsNullOrEmpty(actor) || !seenActors.Add(actor))
                    continue;

                if (!TryResolveDefaultGroup(actor, out ResolvedKeepsakeGroup group))
                    continue;

                // The actor path, by contrast, requires CanEquip and detects duplicates by the
                // current keepsake.
                if (!group.CanEquip || !seenKeepsakes.Add(group.CurrentKeepsake))
                    continue;

                RestoreKeepsakeGroup(group);
            }
        }

        /// <summary>
        /// Each restored group becomes current, so the last one restored ends up current. The
        /// change event is not raised here; any notification comes from an enclosing batch.
        /// </summary>
        private void RestoreKeepsakeGroup(ResolvedKeepsakeGroup group)
        {
            // Falls back to the relationship keepsake when no current keepsake is resolved.
            KeepsakeDataSO keepsake = group.CurrentKeepsake
                ? group.CurrentKeepsake
                : group.RelationshipKeepsake;
            if (!keepsake)
                return;

            equippedKeepsakesByGroup[group.GroupKey] = new EquippedKeepsakeEntry(group.Actor, group.GroupKey, keepsake);
            TrackEquippedGroup(group.GroupKey);
            currentGroupKey = group.GroupKey;
            AddKeepsake(keepsake);
        }

        private void MarkCurrentSlotLoaded()
        {
            lastLoadedSlotIndex = SaveUtilities.CurrentSlotIndex;
        }

        // ── Private：應用邏輯 ─────────────────────────────────────────────────

        private EquippedKeepsakeDisplaySnapshot CaptureDisplaySnapshot()
        {
            return GetDisplaySnapshot();
        }

        /// <summary>
        /// Inside a batch, the enclosing RunDisplayChangeBatch compares against its own baseline
        /// and raises the event once at the end.
        /// </summary>
        private void NotifyDisplayChangedIfNeeded(EquippedKeepsakeDisplaySnapshot before)
        {
            if (DisplaySnapshotsEqual(before, GetDisplaySnapshot()))
                return;

            if (displayChangeBatchDepth > 0)
                return;

            EquippedKeepsakesChanged?.Invoke();
        }

        private void RunDisplayChangeBatch(Action action)
        {
            RunDisplayChangeBatch(action, CaptureDisplaySnapshot());
        }

        /// <summary>
        /// The depth is decremented in finally so that an exception cannot leave events suppressed.
        /// The comparison and notification run only when the action completes, and only the
        /// outermost level notifies.
        /// </summary>
        private void RunDisplayChangeBatch(Action action, EquippedKeepsakeDisplaySnapshot before)
        {
            displayChangeBatchDepth++;
            try
            {
                action?.Invoke();
            }
            finally
            {
                displayChangeBatchDepth--;
            }

            bool shouldNotify = !DisplaySnapshotsEqual(before, GetDisplaySnapshot());
            if (displayChangeBatchDepth > 0)
                return;

            if (shouldNotify)
                EquippedKeepsakesChanged?.Invoke();
        }

        /// <summary>
        /// Entries are compared pairwise in order, so reordering groups counts as a change even
        /// when the same keepsakes are equipped.
        /// </summary>
        private static bool DisplaySnapshotsEqual(
            EquippedKeepsakeDisplaySnapshot left,
            EquippedKeepsakeDisplaySnapshot right)
        {
            if (left.EquippedCount != right.EquippedCount ||
                left.MaxEquippedCount != right.MaxEquippedCount ||
                left.HasKnownMaxEquippedCount != right.HasKnownMaxEquippedCount ||
                left.CurrentGroupKey != right.CurrentGroupKey ||
                left.Entries.Count != right.Entries.Count)
            {
                return false;
            }

            for (int i = 0; i < left.Entries.Count; i++)
            {
                EquippedKeepsakeDisplayEntry a = left.Entries[i];
                EquippedKeepsakeDisplayEntry b = right.Entries[i];
                if (a.Id != b.Id ||
                    a.Data != b.Data ||
                    a.Actor != b.Actor ||
                    a.GroupKey != b.GroupKey ||
                    a.IsCurrent != b.IsCurrent)
                {
                    return false;
                }
            }

            return true;
        }


        // Resolve the first configured keepsake group for the given actor.
        private bool TryResolveDefaultGroup(string actor, out ResolvedKeepsakeGroup group)
        {
            group = default;
            DialogueConfig config = ConfigInitSingleton<DialogueConfig>.Current;
            if (config == null) return false;
            NPCManager npcManager = MonoSingleton<NPCManager>.Instance;
            if (npcManager == null) return false;

            npcManager.EnsureSlotSynchronizedForRead();
            npcManager.NPCRelationship.TryGetValue(actor, out int relationshipValue);
            KeepsakeConfig configEntry = config.KeepsakeInfos.FirstOrDefault(info => info.NPCName == actor);
            group = KeepsakeGroupResolver.Resolve(configEntry, relationshipValue, GetTalentStackCount).FirstOrDefault();
            return !string.IsNullOrEmpty(group.GroupKey);
        }

        private bool TryResolveGroup(string groupKey, out ResolvedKeepsakeGroup group)
        {
            group = default;

            // The relationship lookup reads NPCManager data after EnsureSlotSynchronizedForRead,
            // so values come from the active slot.
            DialogueConfig config = ConfigInitSingleton<DialogueConfig>.Current;
            if (config == null) return false;

            NPCManager npcManager = MonoSingleton<NPCManager>.Instance;
            if (npcManager == null) return false;
            npcManager.EnsureSlotSynchronizedForRead();

            if (KeepsakeGroupResolver.TryFindGroup(
                    config,
                    groupKey,
                    actor => npcManager.NPCRelationship.GetValueOrDefault(actor, 0),
                    GetTalentStackCount,
                    out group))
            {
                return true;
            }

            // No configured group matched this key. If the key is itself a bare actor
            // name, fall back to the actor's default single keepsake; otherwise we cannot
            // know which configured keepsake the legacy save pointed at, so refuse.
            if (KeepsakeGroupResolver.TryGetActorFromGroupKey(groupKey, out _))
                return false;

            return TryResolveDefaultGroup(groupKey, out group);
        }

        // Best-effort: given a legacy (actor, keepsake) pair, locate the matching group.
        private bool TryResolveLegacyEquipGroup(string actor, KeepsakeDataSO keepsake, out ResolvedKeepsakeGroup group)
        {
            group = default;
            if (string.IsNullOrEmpty(actor) || !keepsake)
                return false;

            DialogueConfig config = ConfigInitSingleton<DialogueConfig>.Current;
            NPCManager npcManager = MonoSingleton<NPCManager>.Instance;
            if (config == null || npcManager == null) return false;
            npcManager.EnsureSlotSynchronizedForRead();

            npcManager.NPCRelationship.TryGetValue(actor, out int relationshipValue);
            KeepsakeConfig configEntry = config.KeepsakeInfos.FirstOrDefault(info => info.NPCName == actor);
            foreach (ResolvedKeepsakeGroup candidate in KeepsakeGroupResolver.Resolve(
                         configEntry,
                         relationshipValue,
                         GetTalentStackCount))
            {
                if (candidate.RelationshipKeepsake != keepsake && candidate.CurrentKeepsake != keepsake && candidate.NextRelationshipKeepsake != keepsake)
                    continue;

                group = new ResolvedKeepsakeGroup(
                    candidate.Actor,
                    candidate.GroupId,
                    candidate.GroupKey,
                    candidate.DisplayNameKey,
                    candidate.UnlockRequirement,
                    candidate.GroupUnlocked,
                    keepsake,
                    candidate.GroupUnlocked ? keepsake : null,
                    candidate.NextRelationshipKeepsake);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Supplied to KeepsakeGroupResolver as a callback. It searches the player's talent status
        /// for a matching ID and returns 0 for a blank ID, a missing core or player inventory, or
        /// no match.
        /// </summary>
        private int GetTalentStackCount(string talentId)
        {
            if (string.IsNullOrWhiteSpace(talentId) || core == null || !core.TryGetCoreComponent<PlayerInventory>(out PlayerInventory playerInventory))
                return 0;

            var talentStatus = playerInventory?.TalentInventory?.CurrentTalentStatus;
            if (talentStatus == null)
                return 0;

            foreach (var pair in talentStatus)
            {
                if (pair.Key && pair.Key.ID == talentId)
                    return pair.Value.Stacks;
            }

            return 0;
        }

        /// <summary>
        /// Ignores the caller's actor and uses the keepsake's owner from config instead. For
        /// example, if keepsake K belongs to Y but is equipped with actor X, the first lookup in
        /// CreateLegacyGroup fails and this one finds Y's group.
        /// </summary>
        private bool TryResolveGroupByKeepsake(KeepsakeDataSO keepsake, out ResolvedKeepsakeGroup group)
        {
            group = default;
            string actor = FindActorForKeepsake(keepsake);
            return TryResolveLegacyEquipGroup(actor, keepsake, out group);
        }

        /// <summary>
        /// Resolution order: the given actor with the keepsake, then the keepsake's configured
        /// owner, then a synthetic group.
        /// </summary>
        private ResolvedKeepsakeGroup CreateLegacyGroup(string actor, KeepsakeDataSO keepsake)
        {
            // Prefer group-aware equip when we can reconcile actor+keepsake to a config group.
            if (TryResolveLegacyEquipGroup(actor, keepsake, out ResolvedKeepsakeGroup configured))
                return configured;

            if (TryResolveGroupByKeepsake(keepsake, out configured))
                return configured;

            // Fall back to a synthetic per-actor group.
            return CreateDetachedLegacyGroup(actor, keepsake);
        }

        private static bool ContainsKeepsake(KeepsakeDataSO[] entries, KeepsakeDataSO keepsake)
        {
            return entries != null && Array.IndexOf(entries, keepsake) >= 0;
        }

        /// <summary>
        /// Returns the NPC name of the first config entry whose flat entries or group entries
        /// contain the keepsake, so KeepsakeInfos order decides which owner is returned.
        /// </summary>
        private static string FindActorForKeepsake(KeepsakeDataSO keepsake)
        {
            if (!keepsake || ConfigInitSingleton<DialogueConfig>.Current == null)
                return string.Empty;

            foreach (KeepsakeConfig info in ConfigInitSingleton<DialogueConfig>.Current.KeepsakeInfos)
            {
                if (ContainsKeepsake(info.KeepsakeEntries, keepsake))
                    return info.NPCName;

                if (info.KeepsakeGroups != null)
                {
                    foreach (KeepsakeGroup group in info.KeepsakeGroups)
                    {
                        if (ContainsKeepsake(group.KeepsakeEntries, keepsake))
                            return info.NPCName;
                    }
                }
            }

            return string.Empty;
        }

        private static ResolvedKeepsakeGroup CreateDetachedLegacyGroup(string actor, KeepsakeDataSO keepsake)
        {
            // No config-side override available; synthesise a per-actor group so the
            // round-trip “Equip → Save → Restore” keeps working for runtime-created
            // keepsakes that don’t live in any KeepsakeConfig.
            if (actor == null)
                actor = string.Empty;

            // The group key equals the actor, so synthetic groups for one actor share a single
            // slot and equipping another keepsake with that actor swaps it in.
            return new ResolvedKeepsakeGroup(
                actor: actor,
                groupId: actor,
                groupKey: actor,
                displayNameKey: string.Empty,
                unlockRequirement: QuestUnlockRequirement.AlwaysUnlocked,
                groupUnlocked: true,
                relationshipKeepsake: keepsake,
                currentKeepsake: keepsake,
                nextRelationshipKeepsake: null);
        }

        private bool TryGetCurrentEntry(out string actor, out KeepsakeDataSO keepsake)
        {
            if (TryGetCurrentEntry(out EquippedKeepsakeEntry entry))
            {
                actor = entry.Actor;
                keepsake = entry.Keepsake;
                return true;
            }

            actor = string.Empty;
            keepsake = null;
            return false;
        }

        /// <summary>
        /// Falls back to the first group in equip order that has a keepsake and writes that group
        /// back into currentGroupKey; it sets the field to empty if there is none. Getters that
        /// call this can therefore change state.
        /// </summary>
        private bool TryGetCurrentEntry(out EquippedKeepsakeEntry entry)
        {
            if (!string.IsNullOrEmpty(currentGroupKey) &&
                equippedKeepsakesByGroup.TryGetValue(currentGroupKey, out entry) &&
                entry.Keepsake)
            {
                return true;
            }

            foreach (string groupKey in BuildEquippedGroupKeys())
            {
                EquippedKeepsakeEntry e = equippedKeepsakesByGroup[groupKey];
                if (e.Keepsake)
                {
                    entry = e;
                    currentGroupKey = groupKey;
                    return true;
                }
            }

            entry = default;
            currentGroupKey = string.Empty;
            return false;
        }

        /// <summary>
        /// Returns 1 when there is no core, player inventory or player params. The parameter itself
        /// defaults to 1, and negative values become 0.
        /// </summary>
        private int GetMaxEquippedKeepsakeCount()
        {
            if (core != null && core.TryGetCoreComponent<PlayerInventory>(out PlayerInventory playerInventory))
            {
                if (playerInventory?.PlayerParams != null)
                {
                    int configured = playerInventory.PlayerParams.GetInt(PlayerParamType.KeepsakeSlotCount, 1);
                    return configured >= 0 ? configured : 0;
                }
            }

            return 1;
        }

        /// <summary>
        /// Keeps the first capacity keys in equip order; a capacity of 0 or less keeps none.
        /// </summary>
        private HashSet<string> BuildCapacityKeepGroupKeys(int capacity)
        {
            HashSet<string> keepGroupKeys = new HashSet<string>();
            if (capacity <= 0)
                return keepGroupKeys;

            foreach (string groupKey in BuildEquippedGroupKeys())
            {
                if (keepGroupKeys.Count >= capacity)
                    break;

                keepGroupKeys.Add(groupKey);
            }

            return keepGroupKeys;
        }

        /// <summary>
        /// A group is allowed to hold its own keepsake; only other groups holding it count.
        /// </summary>
        private bool IsKeepsakeEquippedByAnotherGroup(string groupKey, KeepsakeDataSO keepsake)
        {
            return equippedKeepsakesByGroup.Any(kvp => kvp.Key != groupKey && kvp.Value.Keepsake == keepsake);
        }

        /// <summary>
        /// AddKeepsake skips keepsakes already applied, so calling this again pushes only the
        /// missing ones.
        /// </summary>
        private void AddAllKeepsakes()
        {
            foreach (string groupKey in BuildEquippedGroupKeys())
            {
                AddKeepsake(equippedKeepsakesByGroup[groupKey].Keepsake);
            }
        }

        /// <summary>
        /// Iterates over a copy because RemoveKeepsake removes items from appliedKeepsakes.
        /// </summary>
        private void RemoveAllKeepsakes()
        {
            foreach (KeepsakeDataSO keepsake in appliedKeepsakes.ToList())
                RemoveKeepsake(keepsake);
        }

        /// <summary>
        /// Without a core, nothing is sent or recorded, so a later HandleInit can still apply the
        /// keepsake once a core is present.
        /// </summary>
        private void AddKeepsake(KeepsakeDataSO keepsake)
        {
            if (keepsake == null)
                return;

            if (core == null)
                return;

            if (appliedKeepsakes.Contains(keepsake))
                return;

            SubjectEvent<AddAbilityEvent, Core, POBItemDataSO>.Trigger(core, keepsake);
            appliedKeepsakes.Add(keepsake);
            RefreshAppliedFlag();
        }

        /// <summary>
        /// Only keepsakes this inventory applied are withdrawn. The record is dropped even without
        /// a core, although no remove event is sent in that case.
        /// </summary>
        private void RemoveKeepsake(KeepsakeDataSO keepsake)
        {
            if (keepsake == null)
                return;

            if (!appliedKeepsakes.Contains(keepsake))
                return;

            if (core != null)
                SubjectEvent<RemoveAbilityEvent, Core, POBItemDataSO>.Trigger(core, keepsake);

            appliedKeepsakes.Remove(keepsake);
            RefreshAppliedFlag();
        }

        private void RefreshAppliedFlag()
        {
            IsApplied = appliedKeepsakes.Count > 0;
        }

        /// <summary>Equipped group keys in equip order; a key whose entry is gone is skipped.</summary>
        private List<string> BuildEquippedGroupKeys()
        {
            // Filters out keys whose dictionary entry is gone, so equipped values can be read by
            // indexer without a missing-key check.
            return equippedGroupOrder.Where(equippedKeepsakesByGroup.ContainsKey).Distinct().ToList();
        }

        /// <summary>
        /// When one actor has several groups, the first group in equip order wins because TryAdd
        /// keeps the earliest entry.
        /// </summary>
        private IReadOnlyDictionary<string, KeepsakeDataSO> BuildEquippedKeepsakesByActor()
        {
            Dictionary<string, KeepsakeDataSO> map = new Dictionary<string, KeepsakeDataSO>();
            foreach (string groupKey in BuildEquippedGroupKeys())
            {
                EquippedKeepsakeEntry entry = equippedKeepsakesByGroup[groupKey];
                if (!string.IsNullOrEmpty(entry.Actor) && entry.Keepsake)
                    map.TryAdd(entry.Actor, entry.Keepsake);
            }
            return map;
        }

        /// <summary>
        /// Prefers the current group if it belongs to the actor, otherwise the actor's earliest
        /// group in equip order, otherwise empty.
        /// </summary>
        private string ResolveCurrentOrFirstGroupKeyForActor(string actor)
        {
            if (string.IsNullOrEmpty(actor))
                return string.Empty;
            if (!string.IsNullOrEmpty(currentGroupKey) && equippedKeepsakesByGroup.TryGetValue(currentGroupKey, out EquippedKeepsakeEntry currentEntry) && currentEntry.Actor == actor)
                return currentGroupKey;
            foreach (string groupKey in BuildEquippedGroupKeys())
            {
                if (equippedKeepsakesByGroup[groupKey].Actor == actor)
                    return groupKey;
            }
            return string.Empty;
        }

        private void TrackEquippedGroup(string groupKey)
        {
            // Keys are never duplicated, so re-equipping a group keeps its original position in
            // equip order.
            if (string.IsNullOrEmpty(groupKey) || equippedGroupOrder.Contains(groupKey)) return;
            equippedGroupOrder.Add(groupKey);
        }
    }
}
