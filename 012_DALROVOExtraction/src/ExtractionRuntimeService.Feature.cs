/*
 * Runs the raid-time operations a player triggers: loot containers and their timed searches, map
 * loot tables, safes, raid flags, extraction points, boss defeats, map unlocks and raid start.
 * Most mutating methods follow one sequence. They check ExtractionFeatureSwitch and the needed
 * dependencies, then open a mutation with TryBeginProfileMutation to get a snapshot and a working
 * profile. Rule work is handed to a static service, and TryCommitProfile(snapshot) saves the
 * result. Only after a successful commit do they replace CurrentInventory, reset local counters or
 * raise ExtractionEvents. Read-only queries load the profile through TryGetActiveRaid, which also
 * guarantees store and config are non-null for the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TALVOLIX.ConfigPipeline.Runtime;

namespace DALROVO.Extraction
{
    public partial class ExtractionRuntimeService
    {
        /// <summary>
        /// Marks one container in the active raid's loot manifest as active and records its bonus
        /// group as unlocked. This method does not consult ExtractionFeatureSwitch; it relies on
        /// TryBeginProfileMutation and the manifest lookup alone.
        /// </summary>
        public bool TryActivateRaidContainerSpawn(string containerSpawnId)
        {
            if (string.IsNullOrEmpty(containerSpawnId))
            {
                return false;
            }

            // The snapshot is the handle that TryCommitProfile needs at the end; every early
            // return after this point leaves the mutation uncommitted.
            if (!TryBeginProfileMutation(out ExtractionProfileMutation snapshot, out ExtractionProfileSaveData profile))
            {
                return false;
            }

            ExtractionRaidSession activeRaid = profile?.ActiveRaid;
            ExtractionRaidLootManifest manifest = activeRaid?.Content?.LootManifest;
            if (manifest == null
                || !manifest.TryGetContainer(containerSpawnId, out ExtractionRaidContainerManifest container)
                || container == null)
            {
                return false;
            }

            // An already active container reports success without a commit, so repeated activation
            // calls are idempotent and do not touch the bonus group list again.
            if (container.Active)
            {
                return true;
            }

            container.Active = true;
            // The Contains check keeps UnlockedBonusContainerGroupIds free of duplicates:
            // activating two containers that share group "B" adds "B" once.
            if (!string.IsNullOrEmpty(container.BonusGroupId)
                && !activeRaid.Content.UnlockedBonusContainerGroupIds.Contains(container.BonusGroupId))
            {
                activeRaid.Content.UnlockedBonusContainerGroupIds.Add(container.BonusGroupId);
            }
            return TryCommitProfile(snapshot);
        }

        /// <summary>
        /// Lists the entry ids of a container whose State is Revealed. It reads through
        /// store.LoadProfile with no mutation and commits nothing.
        /// </summary>
        public bool TryGetRevealedContainerEntryIds(string containerId, List<string> results)
        {
            if (results == null)
            {
                return false;
            }

            // Clearing happens before the remaining checks, so on any later false return the
            // caller's list is empty rather than holding stale ids.
            results.Clear();
            if (!ExtractionFeatureSwitch.Enabled
                || store == null
                || string.IsNullOrEmpty(containerId))
            {
                return false;
            }

            ExtractionRaidLootManifest manifest = store.LoadProfile()?.ActiveRaid?.Content?.LootManifest;
            if (manifest == null
                || !manifest.TryGetContainer(containerId, out ExtractionRaidContainerManifest container)
                || container == null)
            {
                return false;
            }

            // A container with null Entries, or with no revealed entries, still returns true with
            // an empty list; false means the container itself could not be found.
            if (container.Entries != null)
            {
                foreach (ExtractionContainerLootEntry entry in container.Entries)
                {
                    if (entry != null
                        && entry.State == ExtractionContainerLootEntryState.Revealed
                        && !string.IsNullOrEmpty(entry.EntryId))
                    {
                        results.Add(entry.EntryId);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Opens a raid container through ExtractionContainerLootService.TryOpen. The caller learns
        /// the outcome from result, which starts as Failed so it is defined on every early return.
        /// </summary>
        public bool TryOpenRaidContainer(
            string containerId,
            out ExtractionContainerOpenResult result)
        {
            result = ExtractionContainerOpenResult.Failed;
            if (!ExtractionFeatureSwitch.Enabled || config == null)
            {
                return false;
            }

            if (!TryBeginProfileMutation(
                    out ExtractionProfileMutation snapshot,
                    out ExtractionProfileSaveData profile))
            {
                return false;
            }

            if (!ExtractionContainerLootService.TryOpen(
                    profile,
                    config,
                    containerId,
                    out _,
                    out result))
            {
                return false;
            }

            // A Deferred result counts as success but skips both TryCommitProfile and the
            // ContainerOpened event, so nothing from this call is persisted.
            if (result == ExtractionContainerOpenResult.Deferred)
            {
                return true;
            }

            if (!TryCommitProfile(snapshot))
            {
                return false;
            }
            // The event is raised only after the commit succeeds, so listeners never see an opened
            // container that was not saved.
            ExtractionEvents.TriggerContainerOpened(containerId);
            return true;
        }

        /// <summary>
        /// Starts the timed search of a container via ExtractionContainerSearchService.TryStart,
        /// commits, then announces a "search"/"started" gameplay action. profile.ActiveRaid is
        /// passed as is and may be null.
        /// </summary>
        public bool TryStartRaidContainerSearch(
            string containerId,
            out ExtractionContainerSearchResult result)
        {
            result = ExtractionContainerSearchResult.Failed;
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (!TryBeginProfileMutation(
                    out ExtractionProfileMutation snapshot,
                    out ExtractionProfileSaveData profile))
            {
                return false;
            }

            if (!ExtractionContainerSearchService.TryStart(
                    profile.ActiveRaid,
                    containerId,
                    out result))
            {
                return false;
            }

            if (!TryCommitProfile(snapshot))
            {
                return false;
            }
            // The trailing 0 is the numeric argument of the gameplay action; the search actions in
            // this file always pass 0.
            ExtractionEvents.TriggerGameplayAction(
                "search",
                "started",
                containerId,
                0);
            return true;
        }

        /// <summary>
        /// Stops a container search and discards progress on the entry being searched. The
        /// Completed flag is left as it was and reported back through result.
        /// </summary>
        public bool TryResetRaidContainerSearch(
            string containerId,
            out ExtractionContainerSearchResult result)
        {
            result = ExtractionContainerSearchResult.Failed;
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (!TryBeginProfileMutation(
                    out ExtractionProfileMutation snapshot,
                    out ExtractionProfileSaveData profile))
            {
                return false;
            }

            ExtractionRaidLootManifest manifest = profile.ActiveRaid?.Content?.LootManifest;
            if (manifest == null
                || string.IsNullOrEmpty(containerId)
                || !manifest.TryGetContainer(
                    containerId,
                    out ExtractionRaidContainerManifest container)
                || container?.SearchState == null)
            {
                return false;
            }

            // Pausing and zeroing CurrentEntryElapsedSeconds means the entry in progress starts
            // again from zero on the next advance.
            container.SearchState.Paused = true;
            container.SearchState.CurrentEntryElapsedSeconds = 0f;
            // The manifest-wide active search pointer is cleared only when it names this
            // container. Resetting some other container leaves the running search alone. The
            // comparison is ordinal, so "Crate" and "crate" differ.
            if (string.Equals(
                    manifest.ActiveSearchContainerId,
                    containerId,
                    StringComparison.Ordinal))
            {
                manifest.ActiveSearchContainerId = null;
            }

            // result is assigned before the commit, so if the commit fails the method returns
            // false while result still says Completed or Paused; callers must check the return
            // value first.
            result = container.SearchState.Completed
                ? ExtractionContainerSearchResult.Completed
                : ExtractionContainerSearchResult.Paused;
            if (!TryCommitProfile(snapshot))
            {
                return false;
            }
            ExtractionEvents.TriggerGameplayAction(
                "search",
                "reset",
                containerId,
                0);
            return true;
        }

        /// <summary>
        /// Convenience overload for callers that do not need the id of an entry revealed during
        /// this step.
        /// </summary>
        public bool TryAdvanceRaidContainerSearch(
            string containerId,
            float gameplayDeltaSeconds,
            out ExtractionContainerSearchResult result)
        {
            return TryAdvanceRaidContainerSearch(
                containerId,
                gameplayDeltaSeconds,
                out _,
                out result);
        }

        /// <summary>
        /// Advances a container search by one gameplay time step.
        /// ExtractionContainerSearchService.TryAdvance applies the elapsed seconds together with
        /// the character's search speed multiplier and may reveal one entry. After the commit, the
        /// method raises a reveal event and, when the search finishes, a "search"/"completed"
        /// action. Both can fire in the same call, reveal first.
        /// </summary>
        public bool TryAdvanceRaidContainerSearch(
            string containerId,
            float gameplayDeltaSeconds,
            out string revealedEntryId,
            out ExtractionContainerSearchResult result)
        {
            revealedEntryId = null;
            result = ExtractionContainerSearchResult.Failed;
            if (!ExtractionFeatureSwitch.Enabled || config == null)
            {
                return false;
            }

            if (!TryBeginProfileMutation(
                    out ExtractionProfileMutation snapshot,
                    out ExtractionProfileSaveData profile))
            {
                return false;
            }

            // With no Character on the profile the multiplier falls back to 1, so the service
            // receives an unscaled speed.
            float searchSpeedMultiplier = profile.Character?.SearchSpeedMultiplier ?? 1f;
            if (!ExtractionContainerSearchService.TryAdvance(
                    profile.ActiveRaid,
                    config,
                    containerId,
                    gameplayDeltaSeconds,
                    searchSpeedMultiplier,
                    out ExtractionContainerLootEntry revealedEntry,
                    out result))
            {
                return false;
            }

            if (!TryCommitProfile(snapshot))
            {
                return false;
            }
            // revealedEntryId is filled only after a successful commit, so it stays null whenever
            // the method returns false.
            if (revealedEntry != null)
            {
                revealedEntryId = revealedEntry.EntryId;
                ExtractionEvents.TriggerContainerEntryRevealed(
                    containerId,
                    revealedEntry.EntryId);
            }
            if (result == ExtractionContainerSearchResult.Completed)
            {
                ExtractionEvents.TriggerGameplayAction(
                    "search",
                    "completed",
                    containerId,
                    0);
            }
            return true;
        }

        /// <summary>
        /// Moves a revealed container entry into the raid backpack or secure container and reports
        /// the new item's instance id. The work is done by
        /// ExtractionContainerTransferService.TryTransfer on an inventory object from
        /// CloneRaidInventory. That object is committed together with the profile through
        /// TryCommitItemActionMutation.
        /// </summary>
        public bool TryTransferRevealedContainerEntry(
            string containerId,
            string entryId,
            ExtractionPickupTarget target,
            out string itemInstanceId,
            out ExtractionContainerTransferResult result)
        {
            itemInstanceId = null;
            result = ExtractionContainerTransferResult.Failed;
            // Because || short-circuits, TryBeginProfileMutation runs only after the cheap
            // argument checks pass. Once past this if, snapshot and profile are definitely
            // assigned and ActiveRaid is non-null.
            if (!ExtractionFeatureSwitch.Enabled
                || itemCatalog == null
                || string.IsNullOrEmpty(containerId)
                || string.IsNullOrEmpty(entryId)
                || !TryBeginProfileMutation(
                    out ExtractionProfileMutation snapshot,
                    out ExtractionProfileSaveData profile)
                || profile.ActiveRaid == null)
            {
                return false;
            }

            // The profile's saved raid inventory takes precedence; CurrentInventory is the
            // fallback when the profile holds none.
            ExtractionRaidInventoryState inventory = CloneRaidInventory(
                profile.ActiveRaidInventory ?? CurrentInventory);
            if (inventory == null)
            {
                return false;
            }

            // Every target other than SecureContainer, including any value added to
            // ExtractionPickupTarget later, goes to the raid backpack.
            ExtractionInventoryContainerType targetType = target == ExtractionPickupTarget.SecureContainer
                ? ExtractionInventoryContainerType.SecureContainer
                : ExtractionInventoryContainerType.RaidBackpack;
            // The receipt id is composed from the operation name "container.transfer", the raid
            // id, the container id and the entry id, then tagged "item"; no random or time-based
            // input is involved here.
            string receiptId = ExtractionReceiptId.Create(
                ExtractionOperationId.Create(
                    "container.transfer",
                    profile.ActiveRaid.RaidId,
                    containerId,
                    entryId),
                "item");
            if (!ExtractionContainerTransferService.TryTransfer(
                    profile,
                    inventory,
                    itemCatalog,
                    containerId,
                    entryId,
                    targetType,
                    receiptId,
                    out itemInstanceId,
                    out result))
            {
                return false;
            }
            // Deferred counts as success without committing or raising ItemPickedUp;
            // itemInstanceId keeps whatever the service set.
            if (result == ExtractionContainerTransferResult.Deferred)
            {
                return true;
            }

            // The item must exist in profile.Items before the commit is attempted. On either
            // failure only a Succeeded result is downgraded to CommitFailed; other results are
            // kept so callers can still see why. The item id is cleared.
            if (!profile.Items.TryGet(itemInstanceId, out ExtractionItemInstance item)
                || !TryCommitItemActionMutation(
                snapshot,
                profile,
                inventory,
                true, true))
            {
                if (result == ExtractionContainerTransferResult.Succeeded)
                {
                    result = ExtractionContainerTransferResult.CommitFailed;
                }
                itemInstanceId = null;
                return false;
            }
            // The event uses the ids of the stored item record, not the caller's arguments.
            ExtractionEvents.TriggerItemPickedUp(
                item.InstanceId,
                item.DefinitionId);
            return true;
        }

        /// <summary>
        /// Fills results with the safe definitions configured for the active raid's map. config is
        /// non-null here because TryGetActiveRaidMapId goes through TryGetActiveRaid.
        /// </summary>
        public bool TryGetActiveRaidSafeDefinitions(
            List<ExtractionSafeDefinition> results)
        {
            if (results == null)
            {
                return false;
            }

            results.Clear();
            if (!TryGetActiveRaidMapId(out string mapId))
            {
                return false;
            }

            return config.TryGetSafeDefinitions(mapId, results);
        }

        /// <summary>
        /// Candidates are looked up by both the raid's map and its ThreatLevel, so the same map can
        /// yield different lists at different threat levels.
        /// </summary>
        public bool TryGetActiveRaidHostileExplorerCandidates(
            List<ExtractionHostileExplorerDefinition> results)
        {
            if (results == null)
            {
                return false;
            }

            results.Clear();
            if (!TryGetActiveRaid(out ExtractionRaidSession activeRaid))
            {
                return false;
            }

            return config.TryGetHostileExplorerCandidates(
                activeRaid.MapId,
                activeRaid.ThreatLevel,
                results);
        }

        /// <summary>
        /// Picks the hostile encounter for one spawn point and returns a per-point seed. pointSeed
        /// is a stable hash of a fixed label, the raid seed and the spawn point id, so the same
        /// raid and point always produce the same value. Encounter selection itself receives the
        /// raid seed, not pointSeed. pointSeed is set even when selection then fails.
        /// </summary>
        public bool TrySelectActiveRaidHostileExplorerForPoint(
            string spawnPointId,
            out ExtractionHostileExplorerDefinition encounter,
            out int pointSeed)
        {
            encounter = null;
            pointSeed = 0;
            if (string.IsNullOrEmpty(spawnPointId)
                || !TryGetActiveRaid(out ExtractionRaidSession activeRaid))
            {
                return false;
            }

            int raidSeed = activeRaid.Seed;
            // A raid without a RuleSnapshot, or one with no DifficultyLevel, uses its ThreatLevel
            // as the difficulty.
            int difficultyLevel = activeRaid.RuleSnapshot?.DifficultyLevel
                ?? activeRaid.ThreatLevel;
            // InvariantCulture fixes how the seed is written: -42 becomes "-42" whatever the
            // current culture's negative sign, so the hash does not vary by locale.
            pointSeed = ExtractionStableHash.ComputeInt32(
                "encounter.spawn-point",
                raidSeed.ToString(CultureInfo.InvariantCulture),
                spawnPointId);
            return ExtractionRaidMechanicsService.TrySelectEncounter(
                config,
                activeRaid.MapId,
                spawnPointId,
                difficultyLevel,
                raidSeed,
                out encounter);
        }

        /// <summary>
        /// Finds an encounter by id, restricted to the active raid's map. It does a linear scan of
        /// config.HostileExplorerEncounters, and the first match wins. The string equality is
        /// ordinal, and an encounter id defined only for another map is not found.
        /// </summary>
        public bool TryGetActiveRaidHostileExplorer(
            string encounterId,
            out ExtractionHostileExplorerDefinition encounter)
        {
            encounter = null;
            if (string.IsNullOrEmpty(encounterId)
                || !TryGetActiveRaid(out ExtractionRaidSession activeRaid))
            {
                return false;
            }

            foreach (ExtractionHostileExplorerDefinition candidate
                in config.HostileExplorerEncounters)
            {
                if (candidate != null
                    && candidate.EncounterId == encounterId
                    && candidate.MapId == activeRaid.MapId)
                {
                    encounter = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Rolls one pickup from a map loot table of the active raid without touching the profile.
        /// Nothing is committed, and the loot source is not marked as looted; TryLootActiveMapTable
        /// does both.
        /// </summary>
        public bool TryRollMapLootTable(
            string lootTableId,
            string instanceId,
            int rollValue,
            out ExtractionLootPickup pickup)
        {
            pickup = null;
            if (itemCatalog == null)
            {
                return false;
            }

            if (!TryGetActiveRaid(out ExtractionRaidSession activeRaid))
            {
                return false;
            }

            if (!TryGetActiveMapLootTable(activeRaid.MapId, lootTableId, out ExtractionLootTableDefinition table))
            {
                return false;
            }

            return ExtractionLootRollService.TryRollPickup(table, itemCatalog, instanceId, rollValue, out pickup);
        }

        /// <summary>
        /// Unlocks a map through ExtractionMapAccessService.TryUnlockMap and commits only if the
        /// service accepts the unlock.
        /// </summary>
        public bool TryUnlockMap(string mapId)
        {
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null || config == null)
            {
                return false;
            }

            if (!TryBeginProfileMutation(out ExtractionProfileMutation snapshot, out ExtractionProfileSaveData profile))
            {
                return false;
            }

            if (!ExtractionMapAccessService.TryUnlockMap(profile, config, mapId))
            {
                return false;
            }

            return TryCommitProfile(snapshot);
        }

        /// <summary>
        /// Unlocks a map and charges its cost in a single committed mutation. The map must exist in
        /// config before a mutation is opened. ExtractionMapUnlockTransactionService receives the
        /// item catalog and the containers the cost may be taken from.
        /// </summary>
        public bool TryUnlockMapWithCost(
            string mapId,
            List<ExtractionInventoryContainerType> costSourceContainers)
        {
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null || config == null)
            {
                return false;
            }

            if (!config.TryGetMap(mapId, out _))
            {
                return false;
            }

            if (!TryBeginProfileMutation(out ExtractionProfileMutation snapshot, out ExtractionProfileSaveData profile))
            {
                return false;
            }

            if (!ExtractionMapUnlockTransactionService.TryUnlockMapWithCost(
                    profile,
                    config,
                    mapId,
                    itemCatalog,
                    costSourceContainers))
            {
                return false;
            }

            return TryCommitProfile(snapshot);
        }

        /// <summary>
        /// Public raid start that first requires the map to be unlocked in the stored profile;
        /// TryStartRaid itself does not check unlocks.
        /// </summary>
        public bool TryStartUnlockedRaid(
            string mapId,
            string raidId,
            int seed,
            long startedAtUnixSeconds,
            out ExtractionRaidSession session)
        {
            session = null;
            if (!CanStartUnlockedMap(mapId))
            {
                return false;
            }

            return TryStartRaid(mapId, raidId, seed, startedAtUnixSeconds, out session);
        }

        /// <summary>
        /// Creates and commits a new raid session for mapId. The step order matters. A fresh raid
        /// inventory sized from config receives the loadout and secure items plus cloned equipment.
        /// The session is created next, and only then are the items removed from the profile grids
        /// and equipment cleared. Local runtime counters are reset only after the commit, so a
        /// failed commit leaves them describing the previous state.
        /// </summary>
        internal bool TryStartRaid(
            string mapId,
            string raidId,
            int seed,
            long startedAtUnixSeconds,
            out ExtractionRaidSession session)
        {
            session = null;
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null || config == null)
            {
                return false;
            }

            if (!config.TryGetMap(mapId, out ExtractionMapDefinition map))
            {
                return false;
            }

            if (!TryBeginProfileMutation(out ExtractionProfileMutation snapshot, out ExtractionProfileSaveData profile))
            {
                return false;
            }

            // Initialization runs before the raid checks and before reading Loadout,
            // SecureContainer and Equipment below.
            profile.EnsureInitialized();

            // A raid is refused when either a session object or a leftover active raid id is
            // present, so only one raid can be in progress per profile.
            if (profile.ActiveRaid != null || !string.IsNullOrEmpty(profile.activeRaidId))
            {
                return false;
            }

            ExtractionRaidStartRequest request = CreateStartRequestFromProfile(profile, raidId, seed, startedAtUnixSeconds);
            ExtractionRaidInventoryState inventory = new ExtractionRaidInventoryState(
                config.RaidBackpackWidth,
                config.RaidBackpackHeight,
                config.SecureContainerWidth,
                config.SecureContainerHeight);
            // Copy failures return before the session is created, so a rejected carry or secure
            // item never produces a session.
            if (!TryCopyCarryItemsToRaidInventory(profile, request.LoadoutItemInstanceIds, inventory)
                || !TryCopySecureItemsToRaidInventory(profile, request.SecureItemInstanceIds, inventory))
            {
                return false;
            }
            inventory.Equipment = CloneEquipment(request.EquipmentSlots);

            if (!ExtractionRaidSessionFactory.TryCreate(
                    profile,
                    config,
                    map,
                    request,
                    profile.DifficultySettings?.RareLootDisabled == true,
                    out session,
                    out _))
            {
                return false;
            }

            // Items leave the profile grids only after the session exists; the request lists are
            // the same ones copied into the raid inventory above, so each item ends up in exactly
            // one place.
            RemoveItemsFromGrid(profile.Loadout, request.LoadoutItemInstanceIds);
            RemoveItemsFromGrid(profile.SecureContainer, request.SecureItemInstanceIds);
            profile.Equipment = new ExtractionEquipmentState();
            profile.ActiveRaidElapsedSeconds = 0f;
            profile.ActiveRaidInventory = inventory;

            if (!TryCommitProfile(snapshot))
            {
                session = null;
                return false;
            }

            // lastEvaluatedRaidRuleUnixSecond is set to long.MinValue, which lies below every real
            // Unix second.
            CurrentInventory = inventory;
            activeRaidElapsedSeconds = 0f;
            lastPersistedActiveRaidElapsedSecond = 0;
            lastEvaluatedRaidRuleUnixSecond = long.MinValue;
            ExtractionEvents.TriggerRaidStarted(mapId, raidId);
            return true;
        }

        /// <summary>
        /// Public variant that also enters the raid room through the gateway. It requires a
        /// non-null gateway and an unlocked map before delegating.
        /// </summary>
        public bool TryStartUnlockedRaidAndEnter(
            string mapId,
            string raidId,
            int seed,
            long startedAtUnixSeconds,
            IExtractionRoomGateway gateway,
            out ExtractionRaidSession session)
        {
            session = null;
            if (gateway == null || !CanStartUnlockedMap(mapId))
            {
                return false;
            }

            return TryStartRaidAndEnter(mapId, raidId, seed, startedAtUnixSeconds, gateway, out session);
        }

        /// <summary>
        /// Same start sequence as TryStartRaid, followed by entering the room through the gateway.
        /// The pre-raid loadout, secure container and equipment are kept so the committed raid can
        /// be undone if entering fails or the room transition does not end Committed. RaidStarted
        /// is raised once the launch stands: at once for a plain gateway, or from the outcome
        /// handler for an IExtractionRoomTransitionOutcomeGateway.
        /// </summary>
        internal bool TryStartRaidAndEnter(
            string mapId,
            string raidId,
            int seed,
            long startedAtUnixSeconds,
            IExtractionRoomGateway gateway,
            out ExtractionRaidSession session)
        {
            session = null;
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null || config == null || gateway == null)
            {
                return false;
            }

            if (!config.TryGetMap(mapId, out ExtractionMapDefinition map))
            {
                return false;
            }

            if (!TryBeginProfileMutation(out ExtractionProfileMutation snapshot, out ExtractionProfileSaveData profile))
            {
                return false;
            }

            profile.EnsureInitialized();

            if (profile.ActiveRaid != null || !string.IsNullOrEmpty(profile.activeRaidId))
            {
                return false;
            }

            ExtractionRaidStartRequest request = CreateStartRequestFromProfile(profile, raidId, seed, startedAtUnixSeconds);
            // These clones are taken before RemoveItemsFromGrid and the equipment reset below, so
            // they hold the state TryRollbackCommittedRaid must restore.
            ExtractionItemGrid originalLoadout = CloneGrid(profile.Loadout);
            ExtractionItemGrid originalSecureContainer = CloneGrid(profile.SecureContainer);
            ExtractionEquipmentState originalEquipment = CloneEquipment(profile.Equipment);
            ExtractionRaidInventoryState inventory = new ExtractionRaidInventoryState(
                config.RaidBackpackWidth,
                config.RaidBackpackHeight,
                config.SecureContainerWidth,
                config.SecureContainerHeight);
            if (!TryCopyCarryItemsToRaidInventory(profile, request.LoadoutItemInstanceIds, inventory)
                || !TryCopySecureItemsToRaidInventory(profile, request.SecureItemInstanceIds, inventory))
            {
                return false;
            }
            inventory.Equipment = CloneEquipment(request.EquipmentSlots);

            if (!ExtractionRaidSessionFactory.TryCreate(
                    profile,
                    config,
                    map,
                    request,
                    profile.DifficultySettings?.RareLootDisabled == true,
                    out session,
                    out _))
            {
                return false;
            }

            RemoveItemsFromGrid(profile.Loadout, request.LoadoutItemInstanceIds);
            RemoveItemsFromGrid(profile.SecureContainer, request.SecureItemInstanceIds);
            profile.Equipment = new ExtractionEquipmentState();
            profile.ActiveRaidElapsedSeconds = 0f;
            profile.ActiveRaidInventory = inventory;

            if (!TryCommitProfile(snapshot))
            {
                session = null;
                return false;
            }

            CurrentInventory = inventory;
            activeRaidElapsedSeconds = 0f;
            lastPersistedActiveRaidElapsedSecond = 0;
            lastEvaluatedRaidRuleUnixSecond = long.MinValue;

            // Only gateways that also implement the outcome interface report a later transition
            // result; others are treated as done once TryEnterPreparedRaid returns true.
            IExtractionRoomTransitionOutcomeGateway outcomeGateway =
                gateway as IExtractionRoomTransitionOutcomeGateway;
            if (outcomeGateway != null)
            {
                // The out parameter session cannot be captured by a lambda in C#, so a local copy
                // is what the handler uses for rollback.
                ExtractionRaidSession committedSession = session;
                // The captured flag makes the handler act on the first outcome only; further
                // invocations return immediately.
                bool outcomeHandled = false;
                outcomeGateway.SetNextRaidTransitionOutcomeHandler(outcome =>
                {
                    if (outcomeHandled)
                    {
                        return;
                    }

                    outcomeHandled = true;
                    // Any outcome other than Committed rolls the raid back, and RaidStarted is
                    // never raised for it.
                    if (outcome == DALROVO.RoomTransitionOutcome.Committed)
                    {
                        ExtractionEvents.TriggerRaidStarted(mapId, raidId);
                        return;
                    }

                    if (TryRollbackCommittedRaid(
                            committedSession,
                            originalLoadout,
                            originalSecureContainer,
                            originalEquipment))
                    {
                        ClearLocalActiveRaidRuntimeState();
                        return;
                    }

                    // When rollback fails the profile still holds the new raid; this is only
                    // logged, and no exception is raised from the handler.
                    UnityEngine.Debug.LogError(
                        $"[Extraction] Failed to roll back raid '{raidId}' after room transition outcome '{outcome}'.");
                });
            }

            // The handler is registered before this call, so it is already in place for whatever
            // transition the launch starts.
            if (!ExtractionRaidLaunchService.TryEnterPreparedRaid(
                    profile,
                    map,
                    session,
                    gateway))
            {
                // The handler is cleared before the synchronous rollback, so a later outcome
                // cannot trigger a second rollback or a RaidStarted event for this failed launch.
                if (outcomeGateway != null)
                {
                    outcomeGateway.ClearNextRaidTransitionOutcomeHandler();
                }

                if (TryRollbackCommittedRaid(
                        session,
                        originalLoadout,
                        originalSecureContainer,
                        originalEquipment))
                {
                    ClearLocalActiveRaidRuntimeState();
                }
                // The method returns false whether or not the rollback succeeded; local runtime
                // state is cleared only when it did.
                session = null;
                return false;
            }

            if (outcomeGateway == null)
            {
                ExtractionEvents.TriggerRaidStarted(mapId, raidId);
            }
            return true;
        }

        /// <summary>
        /// Undoes a committed raid start in a new mutation of its own. The raid id check keeps this
        /// from undoing a different raid that has replaced the one being rolled back. After
        /// RollbackCreatedSession it restores the saved grids and equipment through CloneGrid and
        /// CloneEquipment and drops the raid inventory.
        /// </summary>
        private bool TryRollbackCommittedRaid(
            ExtractionRaidSession session,
            ExtractionItemGrid originalLoadout,
            ExtractionItemGrid originalSecureContainer,
            ExtractionEquipmentState originalEquipment)
        {
            if (session == null)
            {
                return false;
            }

            if (!TryBeginProfileMutation(out ExtractionProfileMutation snapshot, out ExtractionProfileSaveData profile))
            {
                return false;
            }

            if (profile.ActiveRaid == null || profile.ActiveRaid.RaidId != session.RaidId)
            {
                return false;
            }

            ExtractionRaidLaunchService.RollbackCreatedSession(profile, profile.ActiveRaid);
            profile.Loadout = CloneGrid(originalLoadout);
            profile.SecureContainer = CloneGrid(originalSecureContainer);
            profile.Equipment = CloneEquipment(originalEquipment);
            profile.ActiveRaidInventory = null;
            profile.ActiveRaidElapsedSeconds = 0f;
            return TryCommitProfile(snapshot);
        }

        /// <summary>
        /// Shared helper for listing active-raid map data: true selects spawn point ids, false
        /// selects corpse region ids. results is cleared first.
        /// </summary>
        private bool TryGetActiveRaidMapIdList(List<string> results, bool useSpawnPointIds)
        {
            if (results == null)
            {
                return false;
            }

            results.Clear();
            if (!TryGetActiveRaidMapId(out string mapId))
            {
                return false;
            }

            return useSpawnPointIds
                ? config.TryGetMapSpawnPointIds(mapId, results)
                : config.TryGetMapCorpseRegionIds(mapId, results);
        }

        /// <summary>
        /// Returns the active raid's map id, with the same preconditions as TryGetActiveRaid.
        /// </summary>
        private bool TryGetActiveRaidMapId(out string mapId)
        {
            mapId = null;
            if (!TryGetActiveRaid(out ExtractionRaidSession activeRaid))
            {
                return false;
            }

            mapId = activeRaid.MapId;
            return true;
        }

        /// <summary>
        /// Loads the stored profile and returns its active raid. A true result also guarantees the
        /// feature switch is on and that store and config are non-null, which callers rely on
        /// before using config.
        /// </summary>
        private bool TryGetActiveRaid(out ExtractionRaidSession activeRaid)
        {
            activeRaid = null;
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null || config == null)
            {
                return false;
            }

            ExtractionProfileSaveData profile = store.LoadProfile();
            activeRaid = profile?.ActiveRaid;
            if (activeRaid == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same checks as TryGetActiveRaid, but reads through LoadProfileSnapshot instead of
        /// store.LoadProfile.
        /// </summary>
        private bool TryGetActiveRaidSnapshot(out ExtractionRaidSession activeRaid)
        {
            activeRaid = null;
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null || config == null)
            {
                return false;
            }

            ExtractionProfileSaveData profile = LoadProfileSnapshot();
            activeRaid = profile?.ActiveRaid;
            return activeRaid != null;
        }

        /// <summary>
        /// Unlock gate for the public raid start methods, read from the stored profile rather than
        /// a mutation.
        /// </summary>
        private bool CanStartUnlockedMap(string mapId)
        {
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null || config == null)
            {
                return false;
            }

            return ExtractionMapAccessService.IsMapUnlocked(store.LoadProfile(), mapId);
        }

        /// <summary>
        /// Picks up a world item by instance and definition id into the given target and cell. The
        /// definition must exist in the catalog, and CurrentInventory must already be set, which
        /// holds only while a raid inventory is loaded. Placement uses an inventory object from
        /// CloneRaidInventory, and CurrentInventory is replaced by it only after a successful
        /// commit.
        /// </summary>
        public bool TryPickupItem(
            string itemInstanceId,
            string definitionId,
            ExtractionPickupTarget target,
            int x,
            int y,
            bool rotated,
            bool canEnterSecureContainer)
        {
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null || CurrentInventory == null)
            {
                return false;
            }

            if (itemCatalog == null
                || !itemCatalog.TryGetItemDefinition(definitionId, out ExtractionItemDefinition definition))
            {
                return false;
            }

            if (!TryBeginProfileMutation(out ExtractionProfileMutation snapshot, out ExtractionProfileSaveData profile))
            {
                return false;
            }

            ExtractionRaidInventoryState inventory = CloneRaidInventory(profile.ActiveRaidInventory ?? CurrentInventory);
            if (inventory == null)
            {
                return false;
            }

            // The pickup is built with a quantity of 1; canEnterSecureContainer is handed through
            // to ExtractionLootPickupService.
            ExtractionLootPickup pickup = new ExtractionLootPickup(
                new ExtractionItemInstance(itemInstanceId, definitionId, 1),
                definition,
                canEnterSecureContainer);
            if (!ExtractionLootPickupService.TryPickup(profile, inventory, pickup, target, x, y, rotated))
            {
                return false;
            }

            // Runtime raid state and the new inventory are written into the profile before the
            // commit, so they are saved in the same commit as the pickup.
            SaveActiveRaidRuntimeState(profile, inventory);

            if (!TryCommitProfile(snapshot))
            {
                return false;
            }

            CurrentInventory = inventory;
            ExtractionEvents.TriggerItemPickedUp(itemInstanceId,
                definitionId
            );
            return true;
        }

        /// <summary>
        /// Same as TryPickupItem, except an adapter turns the request into the pickup. The adapter
        /// runs before any mutation is opened, so an adapter failure costs no profile work. The
        /// event uses the ids from the adapter's pickup.
        /// </summary>
        public bool TryPickupAdaptedItem(
            ExtractionPickupAdapterRequest request,
            IExtractionPickupAdapter adapter,
            ExtractionPickupTarget target,
            int x,
            int y,
            bool rotated)
        {
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null || CurrentInventory == null || adapter == null)
            {
                return false;
            }

            if (!adapter.TryCreatePickup(request, itemCatalog, out ExtractionLootPickup pickup))
            {
                return false;
            }

            if (!TryBeginProfileMutation(out ExtractionProfileMutation snapshot, out ExtractionProfileSaveData profile))
            {
                return false;
            }

            ExtractionRaidInventoryState inventory = CloneRaidInventory(profile.ActiveRaidInventory ?? CurrentInventory);
            if (inventory == null)
            {
                return false;
            }

            if (!ExtractionLootPickupService.TryPickup(profile, inventory, pickup, target, x, y, rotated))
            {
                return false;
            }

            SaveActiveRaidRuntimeState(profile, inventory);

            if (!TryCommitProfile(snapshot))
            {
                return false;
            }

            CurrentInventory = inventory;
            ExtractionEvents.TriggerItemPickedUp(pickup.Item.InstanceId, pickup.Item.DefinitionId);
            return true;
        }

        /// <summary>
        /// Rolls a map loot table for one loot source and places the result in the inventory; each
        /// source can be looted once per raid. table is set as soon as the table is found, so it
        /// can be non-null even when a later step fails.
        /// </summary>
        public bool TryLootActiveMapTable(
            string lootTableId,
            string lootSourceId,
            string itemInstanceId,
            int rollValue,
            ExtractionPickupTarget target,
            int x,
            int y,
            bool rotated,
            out ExtractionLootTableDefinition table)
        {
            table = null;
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null || config == null || CurrentInventory == null)
            {
                return false;
            }

            if (itemCatalog == null)
            {
                return false;
            }

            if (!TryBeginProfileMutation(out ExtractionProfileMutation snapshot, out ExtractionProfileSaveData profile))
            {
                return false;
            }

            ExtractionRaidSession activeRaid = profile.ActiveRaid;
            if (activeRaid == null)
            {
                return false;
            }

            // A missing source id is rejected, as is one already looted in this raid, before any
            // roll happens.
            if (string.IsNullOrEmpty(lootSourceId) || activeRaid.HasLootedSource(lootSourceId))
            {
                return false;
            }

            if (!TryGetActiveMapLootTable(
                    activeRaid.MapId,
                    lootTableId,
                    out table))
            {
                return false;
            }

            if (!ExtractionLootRollService.TryRollPickup(
                    table,
                    itemCatalog,
                    itemInstanceId,
                    rollValue,
                    out ExtractionLootPickup pickup))
            {
                return false;
            }

            ExtractionRaidInventoryState nextInventory = CloneRaidInventory(
                profile.ActiveRaidInventory ?? CurrentInventory);
            if (nextInventory == null)
            {
                return false;
            }
            if (!ExtractionLootPickupService.TryPickup(
                    profile,
                    nextInventory,
                    pickup,
                    target,
                    x,
                    y,
                    rotated))
            {
                return false;
            }

            // The source is marked only after placement succeeds, so a pickup that does not fit
            // (for example, a full backpack) leaves the source lootable.
            activeRaid.MarkLootedSource(lootSourceId);
            SaveActiveRaidRuntimeState(profile, nextInventory);
            if (!TryCommitProfile(snapshot))
            {
                return false;
            }

            CurrentInventory = nextInventory;
            ExtractionEvents.TriggerItemPickedUp(
                pickup.Item.InstanceId,
                pickup.Item.DefinitionId
            );
            return true;
        }

        /// <summary>
        /// Opens a safe on the active raid's map with an optional key item, rolls its loot through
        /// ExtractionSafeLootService and places it; each safe opens once per raid. The order of
        /// steps matches TryLootActiveMapTable.
        /// </summary>
        public bool TryOpenSafe(
            string safeId,
            string keyItemDefinitionId,
            string itemInstanceId,
            int rollValue,
            ExtractionPickupTarget target,
            int x,
            int y,
            bool rotated)
        {
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null || config == null || CurrentInventory == null)
            {
                return false;
            }

            if (itemCatalog == null)
            {
                return false;
            }

            if (!TryBeginProfileMutation(out ExtractionProfileMutation snapshot, out ExtractionProfileSaveData profile))
            {
                return false;
            }

            ExtractionRaidSession activeRaid = profile.ActiveRaid;
            string mapId = activeRaid?.MapId;
            // mapId is null when there is no active raid; TryGetSafe is called with it anyway, and
            // the activeRaid null check follows.
            if (!TryGetSafe(mapId, safeId, out ExtractionSafeDefinition safe))
            {
                return false;
            }

            if (activeRaid == null || activeRaid.HasOpenedSafe(safeId))
            {
                return false;
            }

            if (!ExtractionSafeLootService.TryRollSafeLoot(
                    safe,
                    config,
                    itemCatalog,
                    keyItemDefinitionId,
                    itemInstanceId,
                    rollValue,
                    out ExtractionLootPickup pickup))
            {
                return false;
            }

            ExtractionRaidInventoryState nextInventory = CloneRaidInventory(
                profile.ActiveRaidInventory ?? CurrentInventory);
            if (nextInventory == null)
            {
                return false;
            }
            if (!ExtractionLootPickupService.TryPickup(
                    profile,
                    nextInventory,
                    pickup,
                    target,
                    x,
                    y,
                    rotated))
            {
                return false;
            }

            // The safe counts as opened only once its loot is placed, so a failed placement leaves
            // it closed.
            activeRaid.MarkSafeOpened(safeId);
            SaveActiveRaidRuntimeState(profile, nextInventory);
            if (!TryCommitProfile(snapshot))
            {
                return false;
            }

            CurrentInventory = nextInventory;
            ExtractionEvents.TriggerItemPickedUp(
                pickup.Item.InstanceId,
                pickup.Item.DefinitionId
            );
            return true;
        }

        /// <summary>
        /// Sets a named flag on the active raid and commits; flags feed the extraction point
        /// requirements used by TryHandleBossDefeated.
        /// </summary>
        public bool TryMarkRaidFlag(string flagId)
        {
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null || string.IsNullOrEmpty(flagId))
            {
                return false;
            }

            if (!TryBeginProfileMutation(out ExtractionProfileMutation snapshot, out ExtractionProfileSaveData profile))
            {
                return false;
            }

            ExtractionRaidSession activeRaid = profile.ActiveRaid;
            if (activeRaid == null)
            {
                return false;
            }

            activeRaid.MarkRaidFlag(flagId);
            SaveActiveRaidRuntimeState(profile, null);
            return TryCommitProfile(snapshot);
        }

        /// <summary>
        /// Chooses the raid's random extraction point once and returns that same choice on later
        /// calls. The choice is made by ExtractionRaidMechanicsService from the candidate distances
        /// and the raid seed, then stored in the raid content and committed.
        /// </summary>
        public bool TrySelectActiveRaidRandomExtractionPoint(
            IDictionary<string, float> pointIdToDistance,
            out string selectedPointId)
        {
            selectedPointId = null;
            if (!ExtractionFeatureSwitch.Enabled
                || pointIdToDistance == null
                || !TryBeginProfileMutation(
                    out ExtractionProfileMutation snapshot,
                    out ExtractionProfileSaveData profile))
            {
                return false;
            }

            ExtractionRaidSession activeRaid = profile?.ActiveRaid;
            if (activeRaid == null)
            {
                return false;
            }

            // Initialization runs before Content is read.
            activeRaid.EnsureInitialized();
            // Once a point is stored, later calls return it without consulting pointIdToDistance
            // or committing, so a changed candidate set cannot move the choice.
            if (!string.IsNullOrEmpty(activeRaid.Content.SelectedRandomExtractionPointId))
            {
                selectedPointId = activeRaid.Content.SelectedRandomExtractionPointId;
                return true;
            }

            if (!ExtractionRaidMechanicsService.TrySelectRandomExtractionPoint(
                    pointIdToDistance,
                    activeRaid.Seed,
                    out selectedPointId))
            {
                return false;
            }

            activeRaid.Content.SelectedRandomExtractionPointId = selectedPointId;
            SaveActiveRaidRuntimeState(profile, profile.ActiveRaidInventory);
            if (!TryCommitProfile(snapshot))
            {
                return false;
            }
            ExtractionEvents.TriggerProfileChanged();
            return true;
        }

        /// <summary>
        /// Applies a boss defeat to every extraction point of mode BossDefeat on the active raid's
        /// map. For each such point it sets the point's required raid flag if missing and tries to
        /// open the point at currentUnixSeconds. It commits and raises ProfileChanged only when
        /// something changed.
        /// </summary>
        public bool TryHandleBossDefeated(long currentUnixSeconds)
        {
            if (!ExtractionFeatureSwitch.Enabled
                || config == null
                || !TryBeginProfileMutation(
                    out ExtractionProfileMutation snapshot,
                    out ExtractionProfileSaveData profile))
            {
                return false;
            }

            ExtractionRaidSession activeRaid = profile?.ActiveRaid;
            if (activeRaid == null)
            {
                return false;
            }

            var points = new List<ExtractionPointDefinition>();
            if (!config.TryGetMapExtractionPoints(activeRaid.MapId, points))
            {
                return false;
            }

            bool changed = false;
            foreach (ExtractionPointDefinition point in points)
            {
                if (point == null || point.Mode != ExtractionPointMode.BossDefeat)
                {
                    continue;
                }

                // The flag is set before TryOpenExtractionPoint, so a point gated on that flag can
                // open in the same pass.
                if (!string.IsNullOrEmpty(point.RequiredRaidFlagId)
                    && !activeRaid.HasRaidFlag(point.RequiredRaidFlagId))
                {
                    activeRaid.MarkRaidFlag(point.RequiredRaidFlagId);
                    changed = true;
                }

                if (ExtractionRaidMechanicsService.TryOpenExtractionPoint(
                        activeRaid,
                        point,
                        currentUnixSeconds))
                {
                    changed = true;
                }
            }

            // With nothing changed (for example, no BossDefeat points, or all already flagged and
            // open) the method reports success without a commit or event.
            if (!changed)
            {
                return true;
            }

            SaveActiveRaidRuntimeState(profile, profile.ActiveRaidInventory);
            if (!TryCommitProfile(snapshot))
            {
                return false;
            }
            ExtractionEvents.TriggerProfileChanged();
            return true;
        }
    }
}
