/*
 * Runs the extraction mode's profile-facing operations. Read-only views for base status, maps,
 * grids, equipment, world pickups and item actions each load the stored profile and turn it into
 * view objects. Console grant, clear and sample helpers edit the profile under a mutation from the
 * commit shell, work on cloned grids, and write back only after every step succeeds. Equipping
 * lifts the item out of its grid, equips it, then commits the base or raid inventory together.
 * Every public entry point returns false and leaves the profile as it was when the feature switch
 * is off or the store, config or catalog it needs is missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TelnoLio;

namespace DALROVO.Extraction
{
    public partial class ExtractionRuntimeService
    {
        /// <summary>
        /// Store after the constructor wraps it in the runtime profile cache; every load and the
        /// commit shell go through this wrapped instance.
        /// </summary>
        private readonly IExtractionProfileStore store;
        private readonly ExtractionPlayableConfig config;
        private readonly IExtractionItemCatalog itemCatalog;
        private readonly IExtractionRewardApplier rewardApplier;
        /// <summary>
        /// Starts and commits profile mutations on the wrapped store; the console edits and equip
        /// flow use it through TryBeginProfileMutation and TryCommitProfile.
        /// </summary>
        private readonly ExtractionProfileCommitShell profileCommits;
        private readonly ISharedMetaWallet sharedWallet;
        /// <summary>
        /// Created only when a shared wallet, store and config are all supplied, so it can be null.
        /// </summary>
        private readonly ExtractionMerchantWalletTransactionService merchantWalletTransactions;
        private float activeRaidElapsedSeconds;
        private int lastPersistedActiveRaidElapsedSecond;
        /// <summary>
        /// Held in memory only and handed out by TryGetLastRaidSettlementReport.
        /// </summary>
        private ExtractionRaidSettlementReport lastSettlementReport;
        /// <summary>
        /// Starts at long.MinValue, which sits below any real Unix second.
        /// </summary>
        private long lastEvaluatedRaidRuleUnixSecond = long.MinValue;
        private const int HazardTimeoutGraceSeconds = 60;

        public ExtractionRaidInventoryState CurrentInventory { get; private set; }

        /// <summary>
        /// Passes config a second time as the item catalog, so the config doubles as the catalog.
        /// </summary>
        public ExtractionRuntimeService(
            IExtractionProfileStore store,
            ExtractionPlayableConfig config)
            : this(store, config, config)
        {
        }

        public ExtractionRuntimeService(
            IExtractionProfileStore store,
            ExtractionPlayableConfig config,
            IExtractionItemCatalog itemCatalog)
            : this(store, config, itemCatalog, null)
        {
        }

        public ExtractionRuntimeService(
            IExtractionProfileStore store,
            ExtractionPlayableConfig config,
            IExtractionItemCatalog itemCatalog,
            IExtractionRewardApplier rewardApplier)
            : this(store, config, itemCatalog, rewardApplier, null)
        {
        }

        /// <summary>
        /// Every shorter constructor ends here, with null for any reward applier or wallet it did
        /// not receive.
        /// </summary>
        public ExtractionRuntimeService(
            IExtractionProfileStore store,
            ExtractionPlayableConfig config,
            IExtractionItemCatalog itemCatalog,
            IExtractionRewardApplier rewardApplier,
            ISharedMetaWallet sharedWallet)
        {
            // The store is wrapped before profileCommits is built, so commits and loads share one
            // cached store.
            this.store = ExtractionRuntimeProfileStoreCache.WrapIfNeeded(store);
            this.config = config;
            this.itemCatalog = itemCatalog;
            profileCommits = new ExtractionProfileCommitShell(this.store);
            // A missing reward applier becomes a no-op applier, so later code can call it without
            // a null check.
            this.rewardApplier = rewardApplier ?? new ExtractionNoOpRewardApplier();
            this.sharedWallet = sharedWallet;
            if (sharedWallet != null
                && this.store != null
                && config != null)
            {
                merchantWalletTransactions = new ExtractionMerchantWalletTransactionService(
                    this.store,
                    sharedWallet,
                    config);
            }
            // Runs last because restoring the raid runtime state needs the store and config fields
            // already set.
            RestoreActiveRaidRuntimeState();
        }

        /// <summary>
        /// Loads the profile again on every read, and gives null when the store or its load result
        /// is missing.
        /// </summary>
        public ExtractionProfileSaveData Profile => store?.Load()?.Profile;

        /// <summary>
        /// Drops the load result and keeps only the profile, giving null when no snapshot was
        /// found.
        /// </summary>
        private ExtractionProfileSaveData LoadProfileSnapshot()
        {
            return TryLoadProfileSnapshot(out _, out ExtractionProfileSaveData profile)
                ? profile
                : null;
        }

        private bool TryLoadProfileSnapshot(
            out ExtractionProfileLoadResult loaded,
            out ExtractionProfileSaveData profile)
        {
            // A cached store answers from its own snapshot; any other store falls back to a fresh
            // Load, and success means a profile was found.
            if (store is ExtractionRuntimeProfileStoreCache cache)
                return cache.TryGetProfileSnapshot(out loaded, out profile);

            loaded = store?.Load();
            profile = loaded?.Profile;
            return profile != null;
        }

        /// <summary>
        /// Lists ids in config order and keeps duplicates; an empty list means no config or no
        /// usable definitions.
        /// </summary>
        internal IReadOnlyList<string> GetConfiguredItemDefinitionIdsForConsole()
        {
            var ids = new List<string>();
            if (config?.ItemDefinitions == null)
                return ids;

            for (int i = 0; i < config.ItemDefinitions.Count; i++)
            {
                var definition = config.ItemDefinitions[i];
                if (IsConsoleItemDefinition(definition))
                    ids.Add(definition.DefinitionId);
            }

            return ids;
        }

        /// <summary>
        /// Ordinal, case-sensitive match against config definitions only, so an id the catalog
        /// knows but config does not is rejected.
        /// </summary>
        internal bool IsConfiguredItemDefinitionIdForConsole(string definitionId)
        {
            if (config?.ItemDefinitions == null || string.IsNullOrWhiteSpace(definitionId))
                return false;

            for (int i = 0; i < config.ItemDefinitions.Count; i++)
            {
                var definition = config.ItemDefinitions[i];
                if (IsConsoleItemDefinition(definition)
                    && string.Equals(definition.DefinitionId, definitionId, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Treats a definition as usable by the console when it is non-null and its id is not
        /// blank.
        /// </summary>
        private static bool IsConsoleItemDefinition(ExtractionItemDefinition definition)
        {
            return definition != null
                && !string.IsNullOrWhiteSpace(definition.DefinitionId);
        }

        /// <summary>
        /// Both outs stay null on failure; success needs a begun mutation that carries a profile.
        /// </summary>
        private bool TryBeginProfileMutation(
            out ExtractionProfileMutation mutation,
            out ExtractionProfileSaveData profile)
        {
            mutation = null;
            profile = null;
            if (profileCommits == null || !profileCommits.TryBegin(out mutation))
                return false;
            profile = mutation.Profile;
            return profile != null;
        }

        private bool TryCommitProfile(ExtractionProfileMutation mutation)
        {
            // Pending death flags are merged into the profile before the commit, so they go out in
            // the same write.
            ExtractionRaidEncounterBridge.MergePendingDeathFlags(this, mutation?.Profile);
            return profileCommits != null
                && profileCommits.TryCommit(mutation, out _);
        }

        /// <summary>
        /// Fills results with effects that apply right now: phase effects for milestones already
        /// triggered, read from the raid's rule snapshot, and gate effects for activated gates,
        /// read from the live config. Results are cleared first and stay empty with no active raid.
        /// </summary>
        internal void GetCommittedRuntimeRaidEffects(
            Dictionary<string, ExtractionRaidEffectDefinition> results)
        {
            results.Clear();
            if (!TryGetActiveRaidSnapshot(out ExtractionRaidSession session))
                return;

            if (session.RuleSnapshot?.PhaseRules != null)
            {
                for (int i = 0; i < session.RuleSnapshot.PhaseRules.Count; i++)
                {
                    var rule = session.RuleSnapshot.PhaseRules[i];
                    if (rule != null
                        && session.HasTriggeredMilestone(rule.RuleId)
                        && ExtractionRaidMechanicsService.TryGetSnapshotEffect(
                            session,
                            rule.EffectId,
                            out ExtractionRaidEffectDefinition effect))
                    {
                        // Keyed "phase/" plus the rule id, so a rule listed twice keeps one entry.
                        results["phase/" + rule.RuleId] = effect;
                    }
                }
            }

            if (session.Content?.ActivatedGateIds == null)
                return;

            for (int gateIndex = 0; gateIndex < session.Content.ActivatedGateIds.Count; gateIndex++)
            {
                var gateId = session.Content.ActivatedGateIds[gateIndex];
                // Gates the config cannot resolve for this map, or gates without effects, add
                // nothing.
                if (!config.TryGetGateDefinition(
                        gateId,
                        session.MapId,
                        out var gate)
                    || gate?.EffectIds == null)
                {
                    continue;
                }

                for (int i = 0; i < gate.EffectIds.Count; i++)
                {
                    if (config.TryGetRaidEffect(
                        gate.EffectIds[i],
                        out ExtractionRaidEffectDefinition effect))
                    {
                        // Keyed by gate id and effect position, so a gate id listed twice writes
                        // the same keys again. For example, the second effect of gate g becomes
                        // "gate/g/1", with the index written in invariant culture.
                        results[string.Concat(
                            "gate/",
                            gateId,
                            "/",
                            i.ToString(CultureInfo.InvariantCulture))] = effect;
                    }
                }
            }
        }

        /// <summary>
        /// Returns false until a settlement report has been stored.
        /// </summary>
        public bool TryGetLastRaidSettlementReport(out ExtractionRaidSettlementReport report)
        {
            report = lastSettlementReport;
            return report != null;
        }

        /// <summary>Resolves current item instance ids to configured definition ids without exposing ledgers.</summary>
        public bool TryResolveItemDefinitionIds(
            IEnumerable<string> itemInstanceIds,
            List<string> definitionIds)
        {
            // Without a list to fill there is nothing to do; the list is then cleared before the
            // other checks, so a later false leaves it empty.
            if (definitionIds == null)
                return false;

            definitionIds.Clear();
            if (itemInstanceIds == null)
                return false;

            var profile = store?.LoadProfile();
            if (profile == null)
                return false;

            // Keeps input order and duplicates. An id with no registered item passes through
            // unchanged, so ["a", "x"] with only "a" known gives ["defA", "x"].
            foreach (var itemInstanceId in itemInstanceIds)
            {
                definitionIds.Add(
                    profile.Items.TryGet(itemInstanceId, out var item)
                        ? item.DefinitionId
                        : itemInstanceId);
            }

            return true;
        }

        /// <summary>
        /// Builds the summary from counts of the stash, secure container, recovery holding and
        /// recoverable lost items, plus the active raid's id and map when one exists.
        /// </summary>
        public bool TryGetBaseStatus(out ExtractionBaseStatusView status)
        {
            status = null;
            if (!ExtractionFeatureSwitch.Enabled)
                return false;
            if (store == null || config == null)
                return false;

            var profile = store.Load()?.Profile;
            if (profile == null)
                return false;

            // Called before any grid is read so that the grids this reads are set up; the same
            // call comes before grid reads in the other views.
            profile.EnsureInitialized();
            status = new ExtractionBaseStatusView(
                CountGridItems(profile.Stash),
                CountGridItems(profile.SecureContainer),
                CountGridItems(profile.RecoveryHolding),
                CountRecoverableLostItems(profile),
                profile.ActiveRaid != null,
                profile.ActiveRaid?.RaidId,
                profile.ActiveRaid?.MapId);
            return true;
        }

        /// <summary>
        /// Copies each selectable map into a base view with its last flag set to true, skipping
        /// null entries; returns false when the list comes out empty.
        /// </summary>
        public bool TryGetBaseMapViews(List<ExtractionBaseMapView> results)
        {
            if (results == null)
                return false;

            results.Clear();
            if (!ExtractionFeatureSwitch.Enabled)
                return false;
            if (store == null || config == null)
                return false;

            var maps = new List<ExtractionMapSelectionInfo>();
            if (!TryGetSelectableMapInfos(maps))
                return false;

            foreach (var map in maps)
            {
                if (map != null)
                {
                    results.Add(new ExtractionBaseMapView(
                        map.MapId,
                        map.DisplayName,
                        map.RaidRoomName,
                        map.ThreatLevel,
                        map.DurationSeconds,
                        true));
                }
            }

            return results.Count > 0;
        }

        /// <summary>
        /// Builds one view per valid configured map. Maps already unlocked, and locked maps without
        /// costs, report costsMet as true and list no costs.
        /// </summary>
        public bool TryGetAllMapSelectionViews(List<ExtractionMapSelectionView> results)
        {
            if (results == null)
                return false;

            results.Clear();
            if (!ExtractionFeatureSwitch.Enabled)
                return false;
            if (store == null || config == null)
                return false;

            var profile = store.Load()?.Profile;
            if (profile == null)
                return false;

            profile.EnsureInitialized();
            // Unlock costs are counted against stash contents only.
            var availableContainers = new List<ExtractionInventoryContainerType>
            {
                ExtractionInventoryContainerType.Stash
            };
            foreach (var map in config.Maps)
            {
                if (map == null || !map.IsValid)
                    continue;

                bool unlocked = ExtractionMapAccessService.IsMapUnlocked(profile, map.MapId);
                var costViews = new List<ExtractionMapUnlockCostView>();
                var costsMet = true;
                // Cost rows appear only for a locked map; invalid cost entries get no row, but the
                // full cost list still goes to HasEnoughItems.
                if (!unlocked && map.UnlockCosts != null && map.UnlockCosts.Count > 0)
                {
                    foreach (var cost in map.UnlockCosts)
                    {
                        if (cost == null || !cost.IsValid)
                            continue;

                        var available = ExtractionItemCostService.GetAvailableQuantity(
                            profile,
                            cost.ItemDefinitionId,
                            availableContainers);
                        costViews.Add(new ExtractionMapUnlockCostView(
                            cost.ItemDefinitionId,
                            cost.Quantity,
                            available));
                    }
                    costsMet = ExtractionItemCostService.HasEnoughItems(
                        profile,
                        map.UnlockCosts,
                        availableContainers);
                }

                // A map with no display name shows its map id instead.
                var displayName = string.IsNullOrEmpty(map.DisplayName) ? map.MapId : map.DisplayName;
                results.Add(new ExtractionMapSelectionView(
                    map.MapId,
                    displayName,
                    map.ThreatLevel,
                    map.DurationSeconds,
                    unlocked,
                    costViews,
                    costsMet));
            }

            return results.Count > 0;
        }

        /// <summary>
        /// Same checks as the other base views, but always returns the stash grid.
        /// </summary>
        public bool TryGetStashGridView(out ExtractionItemGridView view)
        {
            view = null;
            if (!ExtractionFeatureSwitch.Enabled)
                return false;
            if (store == null || config == null)
                return false;

            var profile = store.Load()?.Profile;
            if (profile == null)
                return false;

            profile.EnsureInitialized();
            view = BuildGridView(profile, profile.Stash);
            return true;
        }

        /// <summary>
        /// Replaces every item, ledger, grid and equipment state with fresh empty ones. The count
        /// returned is the number of registry entries before the wipe.
        /// </summary>
        internal bool TryClearAllItemsForConsole(out int clearedItemCount)
        {
            clearedItemCount = 0;
            if (!ExtractionFeatureSwitch.Enabled || store == null)
                return false;

            if (!TryBeginProfileMutation(out ExtractionProfileMutation mutation, out ExtractionProfileSaveData profile))
                return false;
            profile.EnsureInitialized();

            // Console clearing is base-only; it is refused during an active raid.
            if (profile.ActiveRaid != null)
                return false;

            // Counted before the registry is replaced; reset to 0 if the commit fails.
            clearedItemCount = profile.Items.Entries.Count;
            profile.Items = new ExtractionItemRegistry();
            profile.Ownership = new ExtractionOwnershipLedger();
            // New grids reuse the old widths and heights, so only their contents are cleared.
            profile.Stash = new ExtractionItemGrid(
                profile.Stash.Width,
                profile.Stash.Height);
            profile.CarryGrid = new ExtractionItemGrid(
                profile.CarryGrid.Width,
                profile.CarryGrid.Height);
            profile.SecureContainer = new ExtractionItemGrid(
                profile.SecureContainer.Width,
                profile.SecureContainer.Height);
            profile.RecoveryHolding = new ExtractionItemGrid(
                profile.RecoveryHolding.Width,
                profile.RecoveryHolding.Height);
            profile.Recovery = new ExtractionRecoveryLedger();
            profile.CorpseLoot = new ExtractionCorpseLootLedger();
            profile.Equipment = new ExtractionEquipmentState();
            profile.ActiveRaidInventory = null;
            profile.ActiveRaidElapsedSeconds = 0f;

            if (!TryCommitItemActionMutation(mutation, profile, null, false, true))
            {
                clearedItemCount = 0;
                return false;
            }

            // Local raid runtime state is cleared only after the commit succeeds, so a failed
            // commit leaves it as it was.
            ClearLocalActiveRaidRuntimeState();
            ExtractionEvents.TriggerProfileChanged();
            return true;
        }

        /// <summary>
        /// Grants quantity units of one catalog item into the stash, outside raids only. Quantity
        /// must be 1 to 999 and the operation id is required, because it seeds the item instance
        /// ids.
        /// </summary>
        internal bool TryGrantStashItemForConsole(
            string definitionId,
            int quantity,
            string operationId,
            out List<string> itemInstanceIds)
        {
            itemInstanceIds = new List<string>();
            if (!ExtractionFeatureSwitch.Enabled
                || store == null
                || itemCatalog == null
                || string.IsNullOrEmpty(definitionId)
                || string.IsNullOrEmpty(operationId)
                || quantity <= 0
                || quantity > 999
                || !itemCatalog.TryGetItemDefinition(definitionId, out ExtractionItemDefinition definition)
                || definition == null)
            {
                return false;
            }

            if (!TryBeginProfileMutation(out ExtractionProfileMutation mutation, out ExtractionProfileSaveData profile))
                return false;
            profile.EnsureInitialized();
            if (profile.ActiveRaid != null)
                return false;
            // Items are placed into this clone, which replaces the live stash only after every
            // split has fit.
            var previousGrid = CloneGrid(profile.Stash);
            // Console grants create exactly `quantity` units and never top off
            // an existing partial stack.
            var remainingQuantity = quantity;
            // Split example: quantity 7 with MaxStack 3 gives stacks of 3, 3 and 1 with ids built
            // from "item-0", "item-1" and "item-2". A MaxStack of 0 or less counts as 1, so 7
            // becomes seven single units.
            var splitIndex = 0;
            while (remainingQuantity > 0)
            {
                var splitQuantity = Math.Min(
                    remainingQuantity,
                    Math.Max(1, definition.MaxStack));
                var instanceId = ExtractionReceiptId.Create(
                    operationId,
                    $"item-{splitIndex}");
                // An id that already exists means this operation id was used before; the grant
                // stops and returns no ids.
                if (profile.Items.TryGet(instanceId, out _))
                {
                    itemInstanceIds.Clear();
                    return false;
                }

                var item = new ExtractionItemInstance(
                    instanceId,
                    definitionId,
                    splitQuantity,
                    "Console",
                    operationId);
                ExtractionItemActionPolicyService.ApplyDefinitionPolicyToInstance(definition, item);
                // Each split must register, gain a stash ownership entry and fit in the cloned
                // grid, checked in that order. The first failure returns false without a commit.
                if (!profile.Items.Register(item)
                    || !profile.Ownership.Register(
                        instanceId,
                        ExtractionInventoryContainerType.Stash)
                    || !TryPlaceItemInFirstAvailableSlot(
                        item,
                        definition,
                        previousGrid))
                {
                    itemInstanceIds.Clear();
                    return false;
                }

                itemInstanceIds.Add(instanceId);
                remainingQuantity -= splitQuantity;
                splitIndex++;
            }

            profile.Stash = previousGrid;
            // The stash's new layout must pass location validation before the commit is tried.
            if (!ExtractionItemLocationService.TryValidate(profile, out _)
                || !TryCommitProfile(mutation))
            {
                itemInstanceIds.Clear();
                return false;
            }

            ExtractionEvents.TriggerProfileChanged();
            return true;
        }

        /// <summary>
        /// Grants into the carry grid at base, or into a cloned raid backpack during a raid.
        /// targetContainer reports which one was used and starts as CarryBend, even when the grant
        /// fails.
        /// </summary>
        internal bool TryGrantBackpackItemForConsole(
            string definitionId,
            int quantity,
            string operationId,
            out ExtractionInventoryContainerType targetContainer,
            out List<string> itemInstanceIds)
        {
            targetContainer = ExtractionInventoryContainerType.CarryBend;
            itemInstanceIds = new List<string>();
            // Unlike the stash grant, this also needs the id to be in config, and the mutation
            // only begins once every input check has passed.
            if (!ExtractionFeatureSwitch.Enabled
                || store == null
                || itemCatalog == null
                || string.IsNullOrEmpty(definitionId)
                || string.IsNullOrEmpty(operationId)
                || quantity <= 0
                || quantity > 999
                || !IsConfiguredItemDefinitionIdForConsole(definitionId)
                || !itemCatalog.TryGetItemDefinition(definitionId, out ExtractionItemDefinition definition)
                || definition == null
                || !TryBeginProfileMutation(out ExtractionProfileMutation mutation, out ExtractionProfileSaveData profile))
            {
                return false;
            }
            profile.EnsureInitialized();
            bool raid = profile.ActiveRaid != null;
            // In a raid the stored raid inventory is used, or CurrentInventory when none is
            // stored. With neither, the grant fails.
            var raidInventory = raid
                ? CloneRaidInventory(profile.ActiveRaidInventory ?? CurrentInventory)
                : null;
            if (raid && raidInventory == null)
                return false;
            targetContainer = raid
                ? ExtractionInventoryContainerType.RaidBackpackStart
                : ExtractionInventoryContainerType.CarryBend;
            var targetGrid = raid
                ? CloneGrid(raidInventory.RaidBackpack)
                : CloneGrid(profile.CarryGrid);
            if (targetGrid == null)
                return false;

            // Console backpack/raid grants mirror GrantStash: create exactly
            // `quantity` units by splitting into deterministic receipts and
            // never top off an existing partial stack.
            var remainingQuantity = quantity;
            var splitIndex = 0;
            while (remainingQuantity > 0)
            {
                var splitQuantity = Math.Min(
                    remainingQuantity,
                    Math.Max(1, definition.MaxStack));
                var instanceId = ExtractionReceiptId.Create(
                    operationId,
                    $"item-{splitIndex}");
                if (profile.Items.TryGet(instanceId, out _))
                {
                    itemInstanceIds.Clear();
                    return false;
                }

                var item = new ExtractionItemInstance(
                    instanceId,
                    definitionId,
                    splitQuantity,
                    "Console",
                    operationId);
                ExtractionItemActionPolicyService.ApplyDefinitionPolicyToInstance(definition, item);
                if (!profile.Items.Register(item)
                    || !profile.Ownership.Register(instanceId, targetContainer)
                    || !TryPlaceItemInFirstAvailableSlot(item, definition, targetGrid))
                {
                    itemInstanceIds.Clear();
                    return false;
                }
                itemInstanceIds.Add(instanceId);
                remainingQuantity -= splitQuantity;
                splitIndex++;
            }
            // The filled clone goes back into the raid inventory or the profile only after every
            // split was placed.
            if (raid)
                raidInventory.RaidBackpack = targetGrid;
            else
                profile.CarryGrid = targetGrid;
            // The raid inventory and the raid flag go along with the mutation, so the commit
            // covers the raid backpack when in a raid.
            if (!TryCommitItemActionMutation(mutation, profile, raidInventory, raid, false))
            {
                itemInstanceIds.Clear();
                return false;
            }
            ExtractionEvents.TriggerProfileChanged();
            return true;
        }

        /// <summary>
        /// Grants quantityPerDefinition of each distinct usable configured definition into the
        /// backpack. Each definition gets its own grant and its own commit, so grants that
        /// succeeded stay in place when later ones fail.
        /// </summary>
        internal bool TryGrantAllConfiguredBackpackItemsForConsole(
            int quantityPerDefinition,
            string operationId,
            out ExtractionInventoryContainerType targetContainer,
            out int grantedDefinitionCount,
            out int skippedDefinitionCount,
            out List<string> itemInstanceIds)
        {
            targetContainer = ExtractionInventoryContainerType.CarryBend;
            grantedDefinitionCount = 0;
            skippedDefinitionCount = 0;
            itemInstanceIds = new List<string>();
            // Quantity must be 1 to 999; the backpack grant checks this again for each definition.
            if (!ExtractionFeatureSwitch.Enabled
                || config?.ItemDefinitions == null
                || string.IsNullOrEmpty(operationId)
                || quantityPerDefinition <= 0
                || quantityPerDefinition > 999)
            {
                return false;
            }

            var definitionIds = new HashSet<string>();
            for (int definitionIndex = 0;
                definitionIndex < config.ItemDefinitions.Count;
                definitionIndex++)
            {
                var definition = config.ItemDefinitions[definitionIndex];
                // Null or blank definitions are passed over without counting as skipped, unlike
                // the stash variant.
                if (!IsConsoleItemDefinition(definition))
                    continue;
                // A repeated definition id counts as skipped and is granted only once.
                if (!definitionIds.Add(definition.DefinitionId))
                {
                    skippedDefinitionCount++;
                    continue;
                }
                // The receipt uses the definition's config index, so ids differ per definition and
                // a rerun with the same operation id collides and skips.
                var receiptId = ExtractionReceiptId.Create(
                    operationId,
                    $"definition-{definitionIndex}");
                // Each call overwrites targetContainer, so the final value comes from the last
                // definition tried.
                if (!TryGrantBackpackItemForConsole(
                        definition.DefinitionId,
                        quantityPerDefinition,
                        receiptId,
                        out targetContainer,
                        out List<string> grantedIds))
                {
                    skippedDefinitionCount++;
                    continue;
                }

                // Returns true when at least one definition was granted.
                grantedDefinitionCount++;
                itemInstanceIds.AddRange(grantedIds);
            }

            return grantedDefinitionCount > 0;
        }

        /// <summary>
        /// Stash counterpart of the backpack bulk grant; null, blank and duplicate definitions all
        /// count as skipped here.
        /// </summary>
        internal bool TryGrantAllConfiguredStashItemsForConsole(
            int quantityPerDefinition,
            string operationId,
            out int grantedDefinitionCount,
            out int skippedDefinitionCount,
            out List<string> itemInstanceIds)
        {
            grantedDefinitionCount = 0;
            skippedDefinitionCount = 0;
            itemInstanceIds = new List<string>();
            if (!ExtractionFeatureSwitch.Enabled
                || config?.ItemDefinitions == null
                || string.IsNullOrEmpty(operationId)
                || quantityPerDefinition <= 0
                || quantityPerDefinition > 999)
            {
                return false;
            }

            var definitionIds = new HashSet<string>();
            for (int definitionIndex = 0;
                definitionIndex < config.ItemDefinitions.Count;
                definitionIndex++)
            {
                var definition = config.ItemDefinitions[definitionIndex];
                if (definition == null
                    || string.IsNullOrEmpty(definition.DefinitionId)
                    || !definitionIds.Add(definition.DefinitionId))
                {
                    skippedDefinitionCount++;
                    continue;
                }

                // The per-definition receipt becomes the operation id of the single grant, which
                // adds its own "item-N" suffix.
                var receiptId = ExtractionReceiptId.Create(
                    operationId,
                    $"definition-{definitionIndex}");
                if (!TryGrantStashItemForConsole(
                        definition.DefinitionId,
                        quantityPerDefinition,
                        receiptId,
                        out List<string> grantedIds))
                {
                    skippedDefinitionCount++;
                    continue;
                }

                grantedDefinitionCount++;
                itemInstanceIds.AddRange(grantedIds);
            }

            return grantedDefinitionCount > 0;
        }

        /// <summary>
        /// Tops up the carry grid, secure container and recovery holding with sample items, one
        /// item per distinct definition, until each grid holds three placements. Only allowed
        /// outside a raid.
        /// </summary>
        internal bool TryEnsureBaseContainerSamplesForConsole(
            int quantityPerDefinition,
            string operationId,
            out int carryItemCount,
            out int secureItemCount,
            out int recoveryItemCount)
        {
            carryItemCount = 0;
            secureItemCount = 0;
            recoveryItemCount = 0;
            if (!ExtractionFeatureSwitch.Enabled
                || config?.ItemDefinitions == null
                || string.IsNullOrEmpty(operationId)
                || quantityPerDefinition <= 0
                || quantityPerDefinition > 999
                || !TryBeginProfileMutation(out ExtractionProfileMutation mutation, out ExtractionProfileSaveData profile))
            {
                return false;
            }
            profile.EnsureInitialized();
            if (profile.ActiveRaid != null)
                return false;

            // The three grids are cloned; the clones replace the live grids only when something
            // was added and the result validates.
            var carryGrid = CloneGrid(profile.CarryGrid);
            var secureGrid = CloneGrid(profile.SecureContainer);
            var recoveryGrid = CloneGrid(profile.RecoveryHolding);
            int addedCount = 0;
            addedCount += TryAddConfiguredConsoleSamples(
                profile,
                ref carryGrid,
                ExtractionInventoryContainerType.CarryBend,
                quantityPerDefinition,
                operationId,
                3,
                false);
            addedCount += TryAddConfiguredConsoleSamples(
                profile,
                ref secureGrid,
                ExtractionInventoryContainerType.SecureContainer,
                quantityPerDefinition,
                operationId,
                3,
                true);
            addedCount += TryAddConfiguredConsoleSamples(
                profile,
                ref recoveryGrid,
                ExtractionInventoryContainerType.RecoveryHolding,
                quantityPerDefinition,
                operationId,
                3,
                false);

            // The counts are totals of what each grid holds, including items placed before this
            // call.
            carryItemCount = CountGridItems(carryGrid);
            secureItemCount = CountGridItems(secureGrid);
            recoveryItemCount = CountGridItems(recoveryGrid);
            // Fails when no sample could be placed and the grids were already empty.
            if (carryItemCount + secureItemCount + recoveryItemCount == 0)
                return false;
            // Returns true without committing when the grids already hold items and nothing new
            // was added.
            if (addedCount == 0)
                return true;

            profile.CarryGrid = carryGrid;
            profile.SecureContainer = secureGrid;
            profile.RecoveryHolding = recoveryGrid;
            if (!ExtractionItemLocationService.TryValidate(profile, out _)
                || !TryCommitProfile(mutation))
            {
                carryItemCount = 0;
                secureItemCount = 0;
                recoveryItemCount = 0;
                return false;
            }

            ExtractionEvents.TriggerProfileChanged();
            return true;
        }

        /// <summary>
        /// Adds samples to targetGrid until it reaches targetPlacementCount placements or runs out
        /// of definitions, and returns how many were added. The grid is passed by ref because each
        /// success replaces it with a fresh clone.
        /// </summary>
        private int TryAddConfiguredConsoleSamples(
            ExtractionProfileSaveData profile,
            ref ExtractionItemGrid targetGrid,
            ExtractionInventoryContainerType targetContainer,
            int quantityPerDefinition,
            string operationId,
            int targetPlacementCount,
            bool requireSecurePolicy)
        {
            if (profile == null || targetGrid == null || targetPlacementCount <= 0)
                return 0;

            int addedCount = 0;
            var definitionIds = new HashSet<string>();
            for (int definitionIndex = 0;
                definitionIndex < config.ItemDefinitions.Count
                    && targetGrid.Placements.Count < targetPlacementCount;
                definitionIndex++)
            {
                var definition = config.ItemDefinitions[definitionIndex];
                if (definition == null
                    || string.IsNullOrEmpty(definition.DefinitionId)
                    || !definitionIds.Add(definition.DefinitionId)
                    || requireSecurePolicy
                        && !ExtractionItemActionPolicyService.CanPlaceInSecure(definition))
                {
                    continue;
                }

                // Instance ids combine the container and the definition index, so repeating the
                // call with the same operation id skips samples already made.
                var instanceId = ExtractionReceiptId.Create(
                    operationId,
                    $"{targetContainer}-{definitionIndex}");
                if (profile.Items.TryGet(instanceId, out _))
                    continue;

                // Example: quantityPerDefinition 10 with MaxStack 5 gives a single stack of 5,
                // since samples are never split.
                var quantity = Math.Min(
                    quantityPerDefinition,
                    Math.Max(1, definition.MaxStack));
                var item = new ExtractionItemInstance(
                    instanceId,
                    definition.DefinitionId,
                    quantity,
                    "Console",
                    operationId);
                ExtractionItemActionPolicyService.ApplyDefinitionPolicyToInstance(definition, item);
                // Placement is tried on a throwaway clone, so an item that fails to register or
                // gain ownership leaves targetGrid unchanged.
                var candidateGrid = CloneGrid(targetGrid);
                if (!TryPlaceItemInFirstAvailableSlot(
                        item,
                        definition,
                        candidateGrid)
                    || !profile.Items.Register(item))
                {
                    continue;
                }
                // When ownership fails the item is taken back out of the registry, so no
                // registered item is left without an owner.
                if (!profile.Ownership.Register(instanceId, targetContainer))
                {
                    profile.Items.TryRemove(instanceId);
                    continue;
                }

                targetGrid = candidateGrid;
                addedCount++;
            }

            return addedCount;
        }

        /// <summary>
        /// Maps a container type to its grid. The raid backpack and the raid temporary secure cache
        /// come from the stored raid inventory, and any other type gives false.
        /// </summary>
        public bool TryGetItemGridView(
            ExtractionInventoryContainerType container,
            out ExtractionItemGridView view)
        {
            view = null;
            if (!ExtractionFeatureSwitch.Enabled)
                return false;
            if (store == null)
                return false;

            var profile = store.LoadProfile();
            if (profile == null)
                return false;

            profile.EnsureInitialized();
            ExtractionItemGrid grid = container switch
            {
                ExtractionInventoryContainerType.Stash => profile.Stash,
                ExtractionInventoryContainerType.CarryBend => profile.CarryGrid,
                ExtractionInventoryContainerType.SecureContainer => profile.SecureContainer,
                ExtractionInventoryContainerType.RaidBackpackStart =>
                    profile.ActiveRaidInventory?.RaidBackpack,
                ExtractionInventoryContainerType.RaidTemporarySecureCache =>
                    profile.ActiveRaidInventory?.SecureContainer,
                _ => null
            };
            if (grid == null)
                return false;

            view = BuildGridView(profile, grid);
            return true;
        }

        /// <summary>
        /// Lists pickups owned by the world pickup container, belonging to the current raid and
        /// still registered. Returns true with an empty list when none match, and false outside a
        /// raid.
        /// </summary>
        public bool TryGetWorldPickupViews(List<ExtractionWorldPickupView> results)
        {
            if (results == null)
                return false;

            results.Clear();
            if (!ExtractionFeatureSwitch.Enabled)
                return false;
            if (store == null)
                return false;

            var profile = store.LoadProfile();
            if (profile?.ActiveRaid == null)
                return false;

            foreach (var entry in profile.Ownership.Entries)
            {
                if (entry?.Container != ExtractionInventoryContainerType.WorldPickupInstance)
                    continue;
                if (!ExtractionRaidWorldItemService.IsCurrentRaidItem(profile, entry.ItemInstanceId))
                    continue;
                if (!profile.Items.TryGet(entry.ItemInstanceId, out ExtractionItemInstance item))
                    continue;

                results.Add(new ExtractionWorldPickupView(
                    entry.ItemInstanceId,
                    item.DefinitionId,
                    entry.LocationId));
            }

            return true;
        }

        /// <summary>
        /// Reads raid equipment while in raid item action scope and base equipment otherwise. No
        /// slots still counts as success, with an empty list.
        /// </summary>
        public bool TryGetEquipmentViews(List<ExtractionEquipmentSlotView> results)
        {
            if (results == null) return false;
            results.Clear();
            if (!ExtractionFeatureSwitch.Enabled) return false;
            if (store == null) return false;
            var profile = store.LoadProfile();
            if (profile == null) return false;
            profile.EnsureInitialized();
            bool raid = IsRaidItemActionScope(profile);
            var state = raid ? profile.ActiveRaidInventory?.Equipment : profile.Equipment;
            if (state?.Slots == null) return true;
            foreach (var slot in state.Slots)
            {
                if (slot == null || string.IsNullOrEmpty(slot.ItemInstanceId)) continue;
                // A slot whose item is not registered reports an empty definition id, not null.
                string definitionId = profile.Items.TryGet(slot.ItemInstanceId, out var item)
                    ? item.DefinitionId
                    : string.Empty;
                results.Add(new ExtractionEquipmentSlotView(
                    slot.SlotId,
                    slot.ItemInstanceId,
                    definitionId,
                    slot.EffectReceiptId,
                    raid));
            }
            return true;
        }

        /// <summary>
        /// Needs the item, its catalog definition and its ownership entry. A definition without a
        /// policy reports no equip, no use, an empty slot type and a null use action.
        /// </summary>
        public bool TryGetItemActionView(
            string itemInstanceId,
            out ExtractionItemActionView view)
        {
            view = null;
            if (!ExtractionFeatureSwitch.Enabled
                || store == null
                || itemCatalog == null
                || string.IsNullOrEmpty(itemInstanceId))
            {
                return false;
            }

            var profile = store.LoadProfile();
            if (profile == null
                || !profile.Items.TryGet(itemInstanceId, out var item)
                || !itemCatalog.TryGetItemDefinition(item.DefinitionId, out var definition)
                || !TryFindOwnershipEntry(profile, itemInstanceId, out var ownership))
            {
                return false;
            }

            var policy = ExtractionItemActionPolicyService.GetPolicy(definition);
            view = new ExtractionItemActionView(
                itemInstanceId,
                item.DefinitionId,
                ownership.Container,
                ownership.LocationSubtype,
                ownership.LocationId,
                policy?.CanEquip == true,
                policy?.EquipmentSlotType ?? ExtractionEquipmentSlotType.None,
                policy?.CanUse == true,
                policy?.UseActionId,
                ExtractionItemActionPolicyService.CanDrop(definition, item),
                ExtractionItemActionPolicyService.CanSell(definition, item),
                ExtractionItemActionPolicyService.DropsOnDeath(definition, item),
                ExtractionItemActionPolicyService.CanPlaceInSecure(definition),
                item.CurrentDurability,
                item.EnhancementLevel,
                item.ForgeTier,
                item.AffixIds);
            return true;
        }

        /// <summary>
        /// Equips an item under one mutation. First the item is lifted out of its current grid into
        /// a temporary world-spawn slot built from the operation id and the item id, then it is
        /// equipped, and then the base or raid inventory is committed.
        /// </summary>
        public bool TryEquipItem(
            string itemInstanceId,
            string slotId,
            ExtractionEquipmentSlotType slotType,
            string operationId,
            out string displacedItemInstanceId,
            out ExtractionEquipmentTransactionResult result)
        {
            displacedItemInstanceId = null;
            result = ExtractionEquipmentTransactionResult.InPlace;
            // The mutation begins before the operation id and ownership are checked, so every
            // failure below returns before any commit.
            if (!TryBeginProfileMutation(out var mutation, out var profile)
                || string.IsNullOrEmpty(operationId)
                || !TryFindOwnershipEntry(profile, itemInstanceId, out var ownership))
            {
                return false;
            }

            // Both the grid that holds the item and the requested slot must resolve before
            // anything moves.
            if (!ExtractionEquipmentTransactionService.TryResolveTargetGrid(
                    profile,
                    IsRaidItemActionScope(profile),
                    ownership.Container,
                    out ExtractionItemGrid targetGrid)
                || !ExtractionEquipmentTransactionService.TryResolveRuntimeSlotTarget(slotId, slotType, out _))
            {
                return false;
            }

            string temporarySlot = ExtractionEquipmentTransactionService.BuildTemporarySlotId(
                operationId,
                itemInstanceId);
            // Receipt ids for the lift and the equip both come from operationId, so each step has
            // its own deterministic receipt.
            if (!ExtractionItemTransactionService.TryMoveItem(
                    itemInstanceId,
                    ownership.Container,
                    ExtractionInventoryContainerType.WorldItemSpawningLocation,
                    ownership.LocationSubtype,
                    temporarySlot,
                    ExtractionReceiptId.Create(operationId, "liftEquipment"),
                    itemCatalog,
                    profile,
                    targetGrid,
                    out _))
            {
                return false;
            }

            bool raid = IsRaidItemActionScope(profile);
            // Raid equips are recorded under the raid scope id and base equips under
            // "base-equipment".
            string sourceScopeId = raid ? ResolveOriginalRaidScopeId(profile) : "base-equipment";
            if (!ExtractionEquipmentTransactionService.TryEquip(
                    profile,
                    profile.ActiveRaidInventory,
                    itemCatalog,
                    itemInstanceId,
                    ownership.Container,
                    sourceScopeId,
                    slotId,
                    slotType,
                    ExtractionReceiptId.Create(operationId, "equipment"),
                    out displacedItemInstanceId,
                    out result))
            {
                return false;
            }
            // An InPlace result returns success at this point, before the commit below.
            if (result == ExtractionEquipmentTransactionResult.InPlace)
                return true;
            // Commits the profile together with the active raid inventory and the raid flag found
            // above.
            if (TryCommitItemActionMutation(
                    mutation,
                    profile,
                    profile.ActiveRaidInventory,
                    raid,
                    true))
            {
                if (profile.Items.TryGet(itemInstanceId, out ExtractionItemInstance equippedItem))
                    ExtractionEvents.TriggerGameplayAction("item", "equipped", equippedItem.DefinitionId, (int)slotType);
                return true;
            }
            // A failed commit turns the transaction result into Rejected, whatever TryEquip
            // reported.
            result = ExtractionEquipmentTransactionResult.Rejected;
            return false;
        }

        /// <summary>
        /// The ledger subtype of raid equips: settlement, unequip and the raid session all look
        /// them up under "raid-equipment".
        /// </summary>
        private static string ResolveOriginalRaidScopeId(ExtractionProfileSaveData profile) => "raid-equipment";
    }

}
