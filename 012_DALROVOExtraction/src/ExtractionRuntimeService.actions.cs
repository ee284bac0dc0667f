/*
 * Implements the player actions of the extraction runtime: crafting, learning blueprints, medical
 * treatments, recovering items, and restoring the active raid inventory. Each public action
 * follows the same path. It checks the feature switch and the store and config, then finds the
 * definition in config and opens a profile mutation with TryBeginProfileMutation. A static
 * transaction service then edits that profile, and the method returns the result of
 * TryCommitProfile. A failure at any step returns false before the commit. The private helpers
 * share the runtime fields CurrentInventory, activeRaidElapsedSeconds,
 * lastPersistedActiveRaidElapsedSecond and lastEvaluatedRaidRuleUnixSecond, and they place items
 * on grids with a row-by-row first-free-cell scan.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    public partial class ExtractionRuntimeService
    {
        /// <summary>
        /// Crafts a recipe at a position the caller chooses. The profile comes from
        /// TryBeginProfileMutation, and this method commits it only after
        /// ExtractionCraftingTransactionService reports success. A failed guard, lookup or
        /// transaction therefore returns false without a commit. On success the return value is the
        /// commit result.
        /// </summary>
        public bool TryCraftRecipe(
            string recipeId,
            List<ExtractionInventoryContainerType> ingredientSourceContainers,
            ExtractionInventoryContainerType targetContainer,
            string outputItemInstanceId,
            int x,
            int y,
            bool rotated)
        {
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null || config == null)
            {
                return false;
            }

            // The recipe is looked up with a linear scan of config by id, so an unknown or empty
            // id stops here before any mutation is opened.
            if (!TryGetCraftingRecipe(recipeId, out ExtractionCraftingRecipeDefinition recipe))
            {
                return false;
            }

            // The mutation must be opened before the transaction runs, because the transaction
            // edits the profile object that this call hands back.
            var hasMutation = TryBeginProfileMutation(out var mutation, out var profile);
            if (!hasMutation)
            {
                return false;
            }

            if (!ExtractionCraftingTransactionService.TryCraftRecipe(
                    profile,
                    recipe,
                    itemCatalog,
                    ingredientSourceContainers,
                    targetContainer,
                    outputItemInstanceId,
                    x,
                    y,
                    rotated))
            {
                return false;
            }

            return TryCommitProfile(mutation);
        }

        /// <summary>
        /// Crafts a recipe and picks the position itself. It finds a free cell in the stash of a
        /// freshly loaded profile and builds a deterministic instance id. It then hands both to
        /// TryCraftRecipe, which opens its own mutation. The crafted id is reported only when that
        /// call succeeds.
        /// </summary>
        public bool TryCraftRecipeAutoPlace(
            string recipeId,
            System.Collections.Generic.List<ExtractionInventoryContainerType> ingredientSourceContainers,
            ExtractionInventoryContainerType targetContainer,
            out string craftedItemInstanceId)
        {
            // The out value is cleared first, so every false return leaves it null.
            craftedItemInstanceId = null;
            if (!ExtractionFeatureSwitch.Enabled || store == null || config == null || itemCatalog == null)
            {
                return false;
            }

            if (!TryGetCraftingRecipe(recipeId, out var recipe))
            {
                return false;
            }

            // The output item's definition supplies the width, height and rotation flag that the
            // free-slot search needs.
            if (!itemCatalog.TryGetItemDefinition(recipe.OutputItemDefinitionId, out var outputDefinition))
            {
                return false;
            }

            // The position and id come from this loaded snapshot and not from the mutation that
            // TryCraftRecipe opens later.
            var preview = store.Load();
            var profile = preview?.Profile;
            if (profile == null)
            {
                return false;
            }
            // The profile is initialized before its Stash is read for the free-slot search.
            profile.EnsureInitialized();

            if (!profile.Stash.TryFindFreeSlotWithRotation(
                    outputDefinition.Width,
                    outputDefinition.Height,
                    outputDefinition.CanRotate,
                    out var autoX,
                    out var autoY,
                    out var autoRotated))
            {
                return false;
            }

            // The id is built from the operation name, the snapshot revision and the recipe id, so
            // the same revision and recipe always give the same output instance id.
            var newItemInstanceId = ExtractionReceiptId.Create(
                ExtractionOperationId.Create("crafting.complete", new[] { preview.Revision, recipeId }),
                "output-instance");
            if (!TryCraftRecipe(
                    recipeId,
                    ingredientSourceContainers,
                    targetContainer,
                    newItemInstanceId,
                    autoX,
                    autoY,
                    autoRotated))
            {
                return false;
            }

            // The out value is set only after the craft has been committed.
            craftedItemInstanceId = newItemInstanceId;
            return true;
        }

        /// <summary>
        /// Learns a blueprint by paying its cost from the given containers. It follows the same
        /// guard, mutate, transact and commit order as crafting. The blueprint is resolved through
        /// config.TryGetBlueprintDefinition rather than a local scan.
        /// </summary>
        public bool TryLearnBlueprint(
            string blueprintId,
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

            if (!config.TryGetBlueprintDefinition(blueprintId, out var blueprint))
            {
                return false;
            }

            var hasMutation = TryBeginProfileMutation(out var mutation, out var profile);
            if (!hasMutation)
            {
                return false;
            }

            if (!ExtractionBlueprintTransactionService.TryLearnBlueprint(
                    profile,
                    config,
                    blueprint,
                    itemCatalog,
                    costSourceContainers))
            {
                return false;
            }

            return TryCommitProfile(mutation);
        }

        /// <summary>
        /// A read-only query that loads the profile straight from the store without opening a
        /// mutation. It returns false when the feature is off or there is no store.
        /// </summary>
        public bool IsBlueprintUnlocked(string blueprintId)
        {
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            return store != null
                ? ExtractionBlueprintService.IsBlueprintUnlocked(store.LoadProfile(), blueprintId)
                : false;
        }

        /// <summary>
        /// Fills results with one view per treatment that can be shown, and reports whether any
        /// view was added. A view shows whether the treatment is available at the current medical
        /// level, whether its condition is already treated, and whether the stash holds enough of
        /// the cost item. The profile is only read and never committed.
        /// </summary>
        public bool TryGetAllMedicalTreatmentViews(
            IExtractionMetaProgressProvider metaProgress,
            List<ExtractionMedicalTreatmentView> results)
        {
            // A null list returns false without doing anything else. Any other list is cleared
            // before the remaining guards run, so the caller never sees stale entries.
            if (results == null)
            {
                return false;
            }

            results.Clear();

            if (!ExtractionFeatureSwitch.Enabled || store == null || config == null || itemCatalog == null)
            {
                return false;
            }

            var profile = store.LoadProfile();
            if (profile == null)
            {
                return false;
            }

            profile.EnsureInitialized();
            // If there is no medical facility, every view is marked unavailable whatever
            // medicalLevel holds. Otherwise, for example, level 2 against a required level of 3
            // gives unavailable.
            var hasMedicalFacility = TryGetFacilityLevel(ExtractionFacilityType.Medical, out var medicalLevel);
            // Affordability is counted from the stash only. TryCompleteMedicalTreatment, by
            // contrast, pays from whatever containers its caller passes in.
            var costSourceContainers = new List<ExtractionInventoryContainerType>
            {
                ExtractionInventoryContainerType.Stash
            };

            foreach (var treatment in config.MedicalTreatmentDefinitions)
            {
                if (treatment == null || !treatment.IsValid)
                {
                    continue;
                }

                // Treatments whose cost item is not in the catalog are left out of the list
                // entirely.
                if (!itemCatalog.TryGetItemDefinition(treatment.CostItemDefinitionId, out _))
                {
                    continue;
                }

                var currentQuantity = ExtractionItemCostService.GetAvailableQuantity(
                    profile,
                    treatment.CostItemDefinitionId,
                    costSourceContainers);
                var isTreated = profile.MedicalTreatments.HasTreatedCondition(treatment.ConditionId);

                // The last flag compares held against needed. For example, 5 held against a cost
                // of 3 gives true, and 2 held gives false.
                results.Add(new ExtractionMedicalTreatmentView(
                    treatment.TreatmentId,
                    treatment.ConditionId,
                    treatment.CostItemDefinitionId,
                    treatment.CostQuantity,
                    hasMedicalFacility && medicalLevel >= treatment.RequiredMedicalLevel,
                    isTreated,
                    currentQuantity >= treatment.CostQuantity));
            }

            // An empty config, or one where every treatment was filtered out, returns false even
            // though the list was cleared.
            return results.Count > 0;
        }

        /// <summary>
        /// Pays for and applies one treatment through the treatment transaction service, then
        /// commits. The treatment is found by id only; IsValid is not checked here.
        /// </summary>
        public bool TryCompleteMedicalTreatment(
            string treatmentId,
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

            if (!TryGetMedicalTreatment(treatmentId, out var treatment))
            {
                return false;
            }

            var hasMutation = TryBeginProfileMutation(out var mutation, out var profile);
            if (!hasMutation)
            {
                return false;
            }

            if (!ExtractionMedicalTreatmentTransactionService.TryCompleteTreatment(
                    profile,
                    treatment,
                    itemCatalog,
                    costSourceContainers))
            {
                return false;
            }

            return TryCommitProfile(mutation);
        }

        /// <summary>
        /// Moves a corpse item or a buyback item into the recovery holding grid. The corpse flag
        /// chooses which recovery call is made.
        /// </summary>
        private bool TryRecoverItem(string itemInstanceId, bool corpse)
        {
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null)
            {
                return false;
            }

            var hasMutation = TryBeginProfileMutation(out var mutation, out var profile);
            if (!hasMutation)
            {
                return false;
            }

            // The item is placed on a clone first. If the holding grid is full, the method stops
            // before the recovery service changes the item's state, and the profile's grid is left
            // as it was.
            var recoveryGrid = CloneGrid(profile.RecoveryHolding);
            if (!TryPlaceItemInGrid(profile, itemInstanceId, recoveryGrid))
            {
                return false;
            }

            var recovered = corpse
                ? ExtractionRecoveryService.TryRecoverCorpseItem(profile, itemInstanceId)
                : ExtractionRecoveryService.TryRecoverBuybackItem(profile, itemInstanceId);
            if (!recovered)
            {
                return false;
            }

            // The filled clone replaces the profile's grid only after the recovery call succeeds,
            // so the grid and the recovery state change together.
            profile.RecoveryHolding = recoveryGrid;
            return TryCommitProfile(mutation);
        }

        /// <summary>
        /// Returns the first offer whose id matches. Null entries are skipped, and there is no
        /// validity check.
        /// </summary>
        private bool TryGetMerchantOffer(string offerId, out ExtractionMerchantOfferDefinition offer)
        {
            offer = null;
            if (string.IsNullOrEmpty(offerId) || config == null)
            {
                return false;
            }

            foreach (var candidate in config.MerchantOfferDefinitions)
            {
                if (candidate != null && candidate.OfferId == offerId)
                {
                    offer = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A safe matches only if it is valid and both its map id and its safe id are equal to the
        /// ones asked for. The first such safe wins.
        /// </summary>
        private bool TryGetSafe(string mapId, string safeId, out ExtractionSafeDefinition safe)
        {
            safe = null;
            if (string.IsNullOrEmpty(mapId) || string.IsNullOrEmpty(safeId) || config == null)
            {
                return false;
            }

            foreach (var candidate in config.SafeDefinitions)
            {
                if (candidate != null && candidate.IsValid && candidate.MapId == mapId && candidate.SafeId == safeId)
                {
                    safe = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The tables are restricted to the given map through config.TryGetMapLootTables into a
        /// scratch list. The first table there with the matching id wins.
        /// </summary>
        private bool TryGetActiveMapLootTable(string mapId, string lootTableId, out ExtractionLootTableDefinition table)
        {
            table = null;
            if (string.IsNullOrEmpty(mapId) || string.IsNullOrEmpty(lootTableId) || config == null)
            {
                return false;
            }

            var mapLootTables = new List<ExtractionLootTableDefinition>();
            if (!config.TryGetMapLootTables(mapId, mapLootTables))
            {
                return false;
            }

            foreach (var candidate in mapLootTables)
            {
                if (candidate != null && candidate.TableId == lootTableId)
                {
                    table = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A record counts only if it is on the same map and still holds an item that can be
        /// recovered. An empty deathRegion matches any region; otherwise the regions must be equal.
        /// </summary>
        private static bool IsRecoverableCorpseRecord(
            ExtractionProfileSaveData profile,
            string mapId,
            string deathRegion,
            ExtractionCorpseLootRecord record)
        {
            if (record == null || record.MapId != mapId)
            {
                return false;
            }

            return string.IsNullOrEmpty(deathRegion) || record.DeathRegion == deathRegion
                ? HasRecoverableCorpseItem(profile, record)
                : false;
        }

        /// <summary>
        /// An item counts when it is not yet looted, its recovery state is OnCorpse, and its
        /// ownership says CorpseLoot. All three must hold, and the first item that passes returns
        /// true. Empty ids are skipped.
        /// </summary>
        private static bool HasRecoverableCorpseItem(
            ExtractionProfileSaveData profile,
            ExtractionCorpseLootRecord record)
        {
            if (profile == null || record == null || record.ItemInstanceIds == null)
            {
                return false;
            }

            foreach (var itemInstanceId in record.ItemInstanceIds)
            {
                if (string.IsNullOrEmpty(itemInstanceId))
                {
                    continue;
                }

                if (record.LootedItemInstanceIds != null && record.LootedItemInstanceIds.Contains(itemInstanceId))
                {
                    continue;
                }

                if (profile.Recovery.TryGetState(itemInstanceId, out var recoveryState) &&
                    recoveryState == ExtractionRecoveryItemState.OnCorpse &&
                    profile.Ownership.TryGetContainer(itemInstanceId, out var container) &&
                    container == ExtractionInventoryContainerType.CorpseLoot)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Linear lookup by recipe id. The first non-null match wins, and there is no validity
        /// check.
        /// </summary>
        private bool TryGetCraftingRecipe(string recipeId, out ExtractionCraftingRecipeDefinition recipe)
        {
            recipe = null;
            if (string.IsNullOrEmpty(recipeId) || config == null)
            {
                return false;
            }

            foreach (var candidate in config.CraftingRecipeDefinitions)
            {
                if (candidate != null && candidate.RecipeId == recipeId)
                {
                    recipe = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Linear lookup by treatment id. The first non-null match wins.
        /// </summary>
        private bool TryGetMedicalTreatment(string treatmentId, out ExtractionMedicalTreatmentDefinition treatment)
        {
            treatment = null;
            if (string.IsNullOrEmpty(treatmentId) || config == null)
            {
                return false;
            }

            foreach (var candidate in config.MedicalTreatmentDefinitions)
            {
                if (candidate != null && candidate.TreatmentId == treatmentId)
                {
                    treatment = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Rebuilds the in-memory raid state from the saved profile. The local fields are reset
        /// first, so every early return leaves a cleared runtime. With no active raid, any leftover
        /// saved inventory or elapsed time is cleared, with a commit only if there was something to
        /// clear. With an active raid, the saved inventory is reused when it agrees with ownership.
        /// Otherwise it is rebuilt, saved and committed. CurrentInventory is set only when that
        /// path completes.
        /// </summary>
        private void RestoreActiveRaidRuntimeState()
        {
            CurrentInventory = null;
            activeRaidElapsedSeconds = 0f;
            lastPersistedActiveRaidElapsedSecond = 0;
            lastEvaluatedRaidRuleUnixSecond = long.MinValue;
            if (store == null || config == null)
            {
                return;
            }

            var hasMutation = TryBeginProfileMutation(out var mutation, out var profile);
            if (!hasMutation)
            {
                return;
            }

            // A null profile also returns here without a commit.
            if (profile?.ActiveRaid == null)
            {
                if (profile != null && (profile.ActiveRaidInventory != null || profile.ActiveRaidElapsedSeconds != 0f))
                {
                    profile.ActiveRaidInventory = null;
                    profile.ActiveRaidElapsedSeconds = 0f;
                    // The commit result is ignored, because the local state was already cleared
                    // above.
                    TryCommitProfile(mutation);
                }

                return;
            }

            // Negative saved times clamp to 0. A saved 12.9 seconds restores as 12.9, and the last
            // persisted second truncates to 12.
            activeRaidElapsedSeconds = profile.ActiveRaidElapsedSeconds > 0f ? profile.ActiveRaidElapsedSeconds : 0f;
            lastPersistedActiveRaidElapsedSecond = (int)activeRaidElapsedSeconds;
            if (profile.ActiveRaidInventory != null)
            {
                // This is recorded before the grids are filled in. After
                // EnsureActiveRaidInventoryInitialized both grids are non-null, so the check would
                // no longer tell.
                var legacyActiveRaidInventory = profile.ActiveRaidInventory.RaidBackpack == null ||
                                                profile.ActiveRaidInventory.SecureContainer == null;
                EnsureActiveRaidInventoryInitialized(profile.ActiveRaidInventory);
                if (ActiveRaidInventoryCoversOwnership(profile, profile.ActiveRaidInventory))
                {
                    // A commit is needed only when grids were just created. If that commit fails,
                    // CurrentInventory stays null.
                    if (legacyActiveRaidInventory && !TryCommitProfile(mutation))
                    {
                        return;
                    }

                    CurrentInventory = profile.ActiveRaidInventory;
                    return;
                }
            }

            // This is reached when there is no saved inventory or it disagrees with ownership. The
            // rebuilt grids replace it.
            if (!TryRebuildActiveRaidInventory(profile, out var inventory))
            {
                return;
            }

            // The rebuilt inventory is written into the profile before the commit, and it becomes
            // current only if the commit succeeds.
            SaveActiveRaidRuntimeState(profile, inventory);
            if (TryCommitProfile(mutation))
            {
                CurrentInventory = inventory;
            }
        }

        /// <summary>
        /// Checks in both directions. Every ownership entry for the raid backpack or raid secure
        /// container must have a placement in the matching grid. Every placement in each grid must
        /// refer to a known item owned by that container. Any missing piece returns false.
        /// </summary>
        private static bool ActiveRaidInventoryCoversOwnership(
            ExtractionProfileSaveData profile,
            ExtractionRaidInventoryState inventory)
        {
            if (profile?.Ownership?.Entries == null ||
                profile.Items == null ||
                inventory?.RaidBackpack == null ||
                inventory.SecureContainer == null)
            {
                return false;
            }

            foreach (var entry in profile.Ownership.Entries)
            {
                if (entry == null)
                {
                    continue;
                }

                if (entry.Container == ExtractionInventoryContainerType.RaidBackpack &&
                    !inventory.RaidBackpack.TryGetPlacement(entry.ItemInstanceId, out _))
                {
                    return false;
                }

                if (entry.Container == ExtractionInventoryContainerType.RaidSecureContainer &&
                    !inventory.SecureContainer.TryGetPlacement(entry.ItemInstanceId, out _))
                {
                    return false;
                }
            }

            return ActiveRaidGridMatchesOwnership(
                       profile,
                       inventory.RaidBackpack,
                       ExtractionInventoryContainerType.RaidBackpack) &&
                   ActiveRaidGridMatchesOwnership(
                       profile,
                       inventory.SecureContainer,
                       ExtractionInventoryContainerType.RaidSecureContainer);
        }

        /// <summary>
        /// Each placement must have a non-empty id that appears only once, exists in profile.Items,
        /// and is owned by expectedContainer. An empty grid passes.
        /// </summary>
        private static bool ActiveRaidGridMatchesOwnership(
            ExtractionProfileSaveData profile,
            ExtractionItemGrid grid,
            ExtractionInventoryContainerType expectedContainer)
        {
            if (profile?.Ownership == null || profile.Items == null || grid?.Placements == null)
            {
                return false;
            }

            // The set catches duplicates. If the same id appears in two placements, the second Add
            // returns false and the grid is rejected.
            var seen = new HashSet<string>();
            foreach (var placement in grid.Placements)
            {
                if (placement == null ||
                    string.IsNullOrEmpty(placement.ItemInstanceId) ||
                    !seen.Add(placement.ItemInstanceId) ||
                    !profile.Items.TryGet(placement.ItemInstanceId, out _) ||
                    !profile.Ownership.TryGetContainer(placement.ItemInstanceId, out var container) ||
                    container != expectedContainer)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Creates only the grids that are missing, sized from config, and leaves existing grids
        /// and their placements alone.
        /// </summary>
        private void EnsureActiveRaidInventoryInitialized(ExtractionRaidInventoryState inventory)
        {
            if (inventory == null || config == null)
            {
                return;
            }

            if (inventory.RaidBackpack == null)
            {
                inventory.RaidBackpack = new ExtractionItemGrid(config.RaidBackpackWidth, config.RaidBackpackHeight);
            }

            if (inventory.SecureContainer == null)
            {
                inventory.SecureContainer = new ExtractionItemGrid(config.SecureContainerWidth, config.SecureContainerHeight);
            }
        }

        /// <summary>
        /// Builds new empty grids at config sizes and places each owned raid item at its first free
        /// cell. Saved positions are not used. The whole rebuild fails on the first item that
        /// cannot be found or does not fit.
        /// </summary>
        private bool TryRebuildActiveRaidInventory(
            ExtractionProfileSaveData profile,
            out ExtractionRaidInventoryState inventory)
        {
            inventory = null;
            if (profile?.ActiveRaid == null || config == null)
            {
                return false;
            }

            var rebuilt = new ExtractionRaidInventoryState(
                config.RaidBackpackWidth,
                config.RaidBackpackHeight,
                config.SecureContainerWidth,
                config.SecureContainerHeight);
            foreach (var entry in profile.Ownership.Entries)
            {
                if (entry == null)
                {
                    continue;
                }

                if (entry.Container == ExtractionInventoryContainerType.RaidBackpack &&
                    !TryPlaceItemInGrid(profile, entry.ItemInstanceId, rebuilt.RaidBackpack))
                {
                    return false;
                }

                if (entry.Container == ExtractionInventoryContainerType.RaidSecureContainer &&
                    !TryPlaceItemInGrid(profile, entry.ItemInstanceId, rebuilt.SecureContainer))
                {
                    return false;
                }
            }

            inventory = rebuilt;
            return true;
        }

        /// <summary>
        /// Writes the runtime raid state into the profile without committing it. With no active
        /// raid, both saved fields are cleared. Otherwise the elapsed time is clamped at 0, and the
        /// inventory argument is used if given, else CurrentInventory.
        /// </summary>
        private void SaveActiveRaidRuntimeState(
            ExtractionProfileSaveData profile,
            ExtractionRaidInventoryState inventory = null)
        {
            if (profile == null)
            {
                return;
            }

            if (profile.ActiveRaid == null)
            {
                profile.ActiveRaidElapsedSeconds = 0f;
                profile.ActiveRaidInventory = null;
                return;
            }

            profile.ActiveRaidElapsedSeconds = activeRaidElapsedSeconds > 0f ? activeRaidElapsedSeconds : 0f;
            profile.ActiveRaidInventory = inventory ?? CurrentInventory;
        }

        /// <summary>
        /// Resets only the in-memory fields to the same values RestoreActiveRaidRuntimeState starts
        /// from. The profile is not touched.
        /// </summary>
        private void ClearLocalActiveRaidRuntimeState()
        {
            CurrentInventory = null;
            activeRaidElapsedSeconds = 0f;
            lastPersistedActiveRaidElapsedSecond = 0;
            lastEvaluatedRaidRuleUnixSecond = long.MinValue;
        }

        /// <summary>
        /// Builds a raid start request from the profile. Carry items become loadout ids and
        /// SecureContainer items become secure ids, both in ownership order. Each equipment slot
        /// that holds an item is copied with its effect receipt id.
        /// </summary>
        private static ExtractionRaidStartRequest CreateStartRequestFromProfile(
            ExtractionProfileSaveData profile,
            string raidId,
            int seed,
            long startedAtUnixSeconds)
        {
            var request = new ExtractionRaidStartRequest(raidId, seed, startedAtUnixSeconds);
            request.UseUnifiedItemLocations = true;

            foreach (var entry in profile.Ownership.Entries)
            {
                if (entry.Container == ExtractionInventoryContainerType.Carry)
                {
                    request.LoadoutItemInstanceIds.Add(entry.ItemInstanceId);
                }

                if (entry.Container == ExtractionInventoryContainerType.SecureContainer)
                {
                    request.SecureItemInstanceIds.Add(entry.ItemInstanceId);
                }
            }

            if (profile.Equipment?.Slots != null)
            {
                foreach (var slot in profile.Equipment.Slots)
                {
                    if (slot != null && !string.IsNullOrEmpty(slot.ItemInstanceId))
                    {
                        request.EquipmentSlots.Add(new ExtractionEquipmentSlotState(
                            slot.SlotId,
                            slot.ItemInstanceId,
                            slot.EffectReceiptId));
                    }
                }
            }

            return request;
        }

        /// <summary>
        /// Copies carry items into the raid backpack, keeping their carry-grid position where
        /// possible. It stops at the first item that cannot be placed, and items placed before that
        /// stay in the target. An empty list returns true.
        /// </summary>
        private bool TryCopyCarryItemsToRaidInventory(
            ExtractionProfileSaveData profile,
            List<string> itemIds,
            ExtractionRaidInventoryState raidInventory)
        {
            foreach (var itemId in itemIds)
            {
                if (!TryPlaceItemFromGrid(profile, itemId, profile.CarryGrid, raidInventory.RaidBackpack))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Copies items from the profile's secure container into the raid secure container in the
        /// same way as the carry copy.
        /// </summary>
        private bool TryCopySecureItemsToRaidInventory(
            ExtractionProfileSaveData profile,
            List<string> itemIds,
            ExtractionRaidInventoryState raidInventory)
        {
            foreach (var itemId in itemIds)
            {
                if (!TryPlaceItemFromGrid(profile, itemId, profile.SecureContainer, raidInventory.SecureContainer))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Puts secure items back into target. It prefers each item's position in the current raid
        /// secure container. When there is no current inventory, or that placement fails, it falls
        /// back to the first free cell.
        /// </summary>
        private bool TryRestoreSecureItemsToProfile(
            ExtractionProfileSaveData profile,
            List<string> itemIds,
            ExtractionItemGrid target)
        {
            foreach (var itemId in itemIds)
            {
                if (CurrentInventory == null ||
                    !TryPlaceItemFromGrid(profile, itemId, CurrentInventory.SecureContainer, target))
                {
                    if (!TryPlaceItemInGrid(profile, itemId, target))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Places each item at its first free cell and stops at the first failure. Earlier
        /// placements are not undone.
        /// </summary>
        private bool TryRestoreItemsToGrid(
            ExtractionProfileSaveData profile,
            List<string> itemIds,
            ExtractionItemGrid target)
        {
            foreach (var itemId in itemIds)
            {
                if (!TryPlaceItemInGrid(profile, itemId, target))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Chooses which candidate items fit into the stash after a failed raid. The result is
        /// returned as a staged copy, and profile.Stash itself is never changed. If every candidate
        /// fits, all are kept and lostItemIds is left untouched. Otherwise items are tried from
        /// highest definition value down, and those that do not fit are appended to lostItemIds.
        /// </summary>
        private void StageFailureKeptItems(
            ExtractionProfileSaveData profile,
            List<string> candidateItemIds,
            List<string> lostItemIds,
            out List<string> keptItemIds,
            out ExtractionItemGrid stagedStash)
        {
            stagedStash = CloneGrid(profile.Stash);
            if (TryRestoreItemsToGrid(profile, candidateItemIds, stagedStash))
            {
                keptItemIds = candidateItemIds;
                return;
            }

            // A fresh clone is needed because the failed first attempt may have placed some items
            // already.
            stagedStash = CloneGrid(profile.Stash);
            var valuedItems = new List<(string ItemId, int Value, int Order)>();
            for (var order = 0; order < candidateItemIds.Count; order++)
            {
                var itemId = candidateItemIds[order];
                // Items without a known definition get value 0 and sort last. They also cannot be
                // placed, so they end up lost.
                var value = TryGetItemAndDefinition(profile, itemId, out _, out var definition) && definition != null
                    ? definition.Value
                    : 0;
                valuedItems.Add((itemId, value, order));
            }

            // List.Sort is not stable, so the original order breaks ties. With values A=5, B=20,
            // C=5 in that order, the try order is B, A, C.
            valuedItems.Sort((left, right) =>
            {
                var valueComparison = right.Value.CompareTo(left.Value);
                return valueComparison == 0 ? left.Order.CompareTo(right.Order) : valueComparison;
            });

            keptItemIds = new List<string>();
            foreach (var valuedItem in valuedItems)
            {
                if (TryPlaceItemInGrid(profile, valuedItem.ItemId, stagedStash))
                {
                    keptItemIds.Add(valuedItem.ItemId);
                }
                else
                {
                    lostItemIds.Add(valuedItem.ItemId);
                }
            }
        }

        /// <summary>
        /// Tries the item's exact position and rotation from the source grid first. If the source
        /// is null, the item is not in it, or that spot is taken in target, it falls back to the
        /// first free cell. An unknown item or definition returns false.
        /// </summary>
        private bool TryPlaceItemFromGrid(
            ExtractionProfileSaveData profile,
            string itemId,
            ExtractionItemGrid source,
            ExtractionItemGrid target)
        {
            if (!TryGetItemAndDefinition(profile, itemId, out var item, out var definition))
            {
                return false;
            }

            if (source != null &&
                source.TryGetPlacement(itemId, out var placement) &&
                target.TryPlace(item, definition, placement.X, placement.Y, placement.Rotated))
            {
                return true;
            }

            return TryPlaceItemInFirstAvailableSlot(item, definition, target);
        }

        /// <summary>
        /// Behaves the same as TryRestoreItemsToGrid: it stops at the first failure and keeps
        /// earlier placements.
        /// </summary>
        private bool TryPlaceItemsInGrid(
            ExtractionProfileSaveData profile,
            List<string> itemIds,
            ExtractionItemGrid target)
        {
            foreach (var itemId in itemIds)
            {
                if (!TryPlaceItemInGrid(profile, itemId, target))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Looks up the item and its definition, then places it at the first free cell of target.
        /// </summary>
        private bool TryPlaceItemInGrid(
            ExtractionProfileSaveData profile,
            string itemId,
            ExtractionItemGrid target)
        {
            if (!TryGetItemAndDefinition(profile, itemId, out var item, out var definition))
            {
                return false;
            }

            return TryPlaceItemInFirstAvailableSlot(item, definition, target);
        }

        /// <summary>
        /// Both outs are cleared first. The chain short-circuits, so definition is read only for an
        /// item that was found and only when a catalog exists.
        /// </summary>
        private bool TryGetItemAndDefinition(
            ExtractionProfileSaveData profile,
            string itemId,
            out ExtractionItemInstance item,
            out ExtractionItemDefinition definition)
        {
            item = null;
            definition = null;
            return profile != null &&
                   profile.Items.TryGet(itemId, out item) &&
                   itemCatalog != null &&
                   itemCatalog.TryGetItemDefinition(item.DefinitionId, out definition);
        }

        /// <summary>
        /// Returns true only for an item held in the raid backpack or the raid secure container
        /// whose definition allows emergency extraction. For a null profile, container stays Stash.
        /// </summary>
        private bool TryGetEmergencyItemContainer(
            ExtractionProfileSaveData profile,
            string itemId,
            out ExtractionInventoryContainerType container)
        {
            container = ExtractionInventoryContainerType.Stash;
            if (profile == null || !profile.Ownership.TryGetContainer(itemId, out container))
            {
                return false;
            }

            switch (container)
            {
                case ExtractionInventoryContainerType.RaidBackpack:
                case ExtractionInventoryContainerType.RaidSecureContainer:
                    return TryGetItemAndDefinition(profile, itemId, out _, out var definition) &&
                           definition.CanEmergencyExtract;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Passes when there is no point, or the point requires no flag. Otherwise the active raid
        /// must hold the flag.
        /// </summary>
        private static bool HasRequiredRaidFlag(ExtractionRaidSession activeRaid, ExtractionPointDefinition point)
        {
            return point == null || string.IsNullOrEmpty(point.RequiredRaidFlagId) || (activeRaid != null &&
                activeRaid.HasRaidFlag(point.RequiredRaidFlagId));
        }

        /// <summary>
        /// The emergency override opens any point only when the caller, the raid and the point all
        /// allow it. Otherwise the point's mode decides.
        /// </summary>
        private static bool IsExtractionPointModeAvailable(
            ExtractionRaidSession activeRaid,
            ExtractionPointDefinition point,
            long currentUnixSeconds,
            bool hasEmergencyOverride)
        {
            if (activeRaid == null || point == null || !point.IsValid)
            {
                return false;
            }

            if (hasEmergencyOverride &&
                activeRaid.AllowEmergencyExtraction &&
                point.AllowEmergencyExtractionOverride)
            {
                return true;
            }

            switch (point.Mode)
            {
                case ExtractionPointMode.Timed:
                case ExtractionPointMode.AllClearTimed:
                case ExtractionPointMode.RandomTimed:
                    return ExtractionRaidMechanicsService.IsExtractionPointWindowOpen(
                        activeRaid,
                        point,
                        currentUnixSeconds);
                case ExtractionPointMode.ClosedDoor:
                    // If Content or the gate list is null, the lifted comparison against null
                    // gives false, so the door stays shut.
                    return activeRaid.Content?.ActivatedGateIds?.Count >= point.RequiredGateCount;
                case ExtractionPointMode.Random:
                    return activeRaid.Content?.SelectedRandomExtractionPointId == point.PointId;
                default:
                    // Any mode not listed above is open only if it is Immediate.
                    return point.Mode == ExtractionPointMode.Immediate;
            }
        }

        /// <summary>
        /// An allowed emergency override skips both the flag requirement and the item requirement.
        /// Otherwise both must hold.
        /// </summary>
        private static bool SatisfiesExtractionPointRequirements(
            ExtractionProfileSaveData profile,
            ExtractionRaidSession activeRaid,
            ExtractionPointDefinition point,
            bool hasEmergencyOverride)
        {
            if (hasEmergencyOverride &&
                activeRaid != null &&
                activeRaid.AllowEmergencyExtraction &&
                point?.AllowEmergencyExtractionOverride == true)
            {
                return true;
            }

            return HasRequiredRaidFlag(activeRaid, point) &&
                   TryGetRequiredExtractionItem(profile, point, out _);
        }

        /// <summary>
        /// With no required item, this succeeds and leaves the id null. Otherwise it returns the
        /// first item of the required definition held in an active raid container, in ownership
        /// order. It only finds the item and does not consume it.
        /// </summary>
        private static bool TryGetRequiredExtractionItem(
            ExtractionProfileSaveData profile,
            ExtractionPointDefinition point,
            out string itemInstanceId)
        {
            itemInstanceId = null;
            if (point == null || string.IsNullOrEmpty(point.RequiredItemDefinitionId))
            {
                return true;
            }

            if (profile == null || profile.Items == null || profile.Ownership == null)
            {
                return false;
            }

            foreach (var entry in profile.Ownership.Entries)
            {
                if (entry != null &&
                    IsActiveRaidItemContainer(entry.Container) &&
                    profile.Items.TryGet(entry.ItemInstanceId, out var item) &&
                    item.DefinitionId == point.RequiredItemDefinitionId)
                {
                    itemInstanceId = entry.ItemInstanceId;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Equipment, raid backpack and raid secure container count as being carried in the raid.
        /// </summary>
        private static bool IsActiveRaidItemContainer(ExtractionInventoryContainerType container)
        {
            return container == ExtractionInventoryContainerType.Equipment ||
                   container == ExtractionInventoryContainerType.RaidBackpack ||
                   container == ExtractionInventoryContainerType.RaidSecureContainer;
        }

        /// <summary>
        /// Consumes the required quantity from raid-held items of at least the given rarity, in
        /// ownership order. The first pass only counts. Nothing changes unless enough is available,
        /// in which case the second pass takes from stacks in order. For example, a need of 5
        /// against stacks of 3 and 4 removes the first stack and leaves 2 in the second.
        /// </summary>
        private bool TryConsumeRaidItemsByRarity(
            ExtractionProfileSaveData profile,
            int requiredQuantity,
            ExtractionItemRarity requiredRarity)
        {
            if (profile?.Items == null ||
                profile.Ownership?.Entries == null ||
                requiredQuantity <= 0 ||
                itemCatalog == null)
            {
                return false;
            }

            var candidates = new List<ExtractionOwnershipEntry>();
            var availableQuantity = 0;
            foreach (var entry in profile.Ownership.Entries)
            {
                if (entry == null ||
                    !IsActiveRaidItemContainer(entry.Container) ||
                    !profile.Items.TryGet(entry.ItemInstanceId, out var item) ||
                    item == null ||
                    item.Quantity <= 0 ||
                    !itemCatalog.TryGetItemDefinition(item.DefinitionId, out var definition) ||
                    definition == null ||
                    definition.Rarity < requiredRarity)
                {
                    continue;
                }

                candidates.Add(entry);
                availableQuantity += item.Quantity;
                if (availableQuantity >= requiredQuantity)
                {
                    // Collecting stops once the quantity is met, so later items are not touched.
                    break;
                }
            }

            // Nothing has been changed yet, so failing here leaves the profile unchanged.
            if (availableQuantity < requiredQuantity)
            {
                return false;
            }

            var remaining = requiredQuantity;
            foreach (var entry in candidates)
            {
                if (remaining <= 0)
                {
                    break;
                }

                if (!profile.Items.TryGet(entry.ItemInstanceId, out var item) || item == null)
                {
                    return false;
                }

                // Each stack gives at most what is still needed, so remaining never goes below
                // zero.
                var consumedQuantity = Math.Min(remaining, item.Quantity);
                item.Quantity -= consumedQuantity;
                remaining -= consumedQuantity;

                // An emptied item is removed from its raid grid, its items entry and its
                // ownership. Equipment items have no grid here, so only the last two removals
                // apply to them.
                if (item.Quantity <= 0)
                {
                    if (entry.Container == ExtractionInventoryContainerType.RaidBackpack)
                    {
                        profile.ActiveRaidInventory?.RaidBackpack?.TryRemove(entry.ItemInstanceId);
                    }
                    else if (entry.Container == ExtractionInventoryContainerType.RaidSecureContainer)
                    {
                        profile.ActiveRaidInventory?.SecureContainer?.TryRemove(entry.ItemInstanceId);
                    }

                    profile.Items.TryRemove(entry.ItemInstanceId);
                    profile.Ownership.TryRemove(entry.ItemInstanceId);
                }
            }

            return remaining == 0;
        }

        /// <summary>
        /// Marks a spawned container active. If it belongs to a bonus group, that group id is added
        /// to the unlocked list once, without duplicates.
        /// </summary>
        private static bool TryActivateRaidContainerInSession(ExtractionRaidSession raid, string containerSpawnId)
        {
            raid?.EnsureInitialized();
            var manifest = raid?.Content?.LootManifest;
            if (manifest == null ||
                string.IsNullOrEmpty(containerSpawnId) ||
                !manifest.TryGetContainer(containerSpawnId, out var containerState) ||
                containerState == null)
            {
                return false;
            }

            containerState.Active = true;
            if (!string.IsNullOrEmpty(containerState.BonusGroupId) &&
                !raid.Content.UnlockedBonusContainerGroupIds.Contains(containerState.BonusGroupId))
            {
                raid.Content.UnlockedBonusContainerGroupIds.Add(containerState.BonusGroupId);
            }

            return true;
        }

        /// <summary>
        /// Removes the item from the items list and from ownership. Grid placements are not touched
        /// here.
        /// </summary>
        private static void ConsumeEmergencyItem(ExtractionProfileSaveData profile, string itemId)
        {
            profile.Items.TryRemove(itemId);
            profile.Ownership.TryRemove(itemId);
        }

        /// <summary>
        /// Removes the item from the items list and from ownership in the same way as
        /// ConsumeEmergencyItem, again without touching grids.
        /// </summary>
        private static void ConsumeRequiredExtractionItem(ExtractionProfileSaveData profile, string itemId)
        {
            profile.Items.TryRemove(itemId);
            profile.Ownership.TryRemove(itemId);
        }

        /// <summary>
        /// An item already on target counts as placed and is not moved. Otherwise cells are scanned
        /// top row first, left to right. Each cell is tried unrotated, then rotated when the
        /// definition allows, and the first fit wins.
        /// </summary>
        private static bool TryPlaceItemInFirstAvailableSlot(
            ExtractionItemInstance item,
            ExtractionItemDefinition definition,
            ExtractionItemGrid target)
        {
            if (item == null || definition == null || target == null)
            {
                return false;
            }

            if (target.TryGetPlacement(item.InstanceId, out _))
            {
                return true;
            }

            for (var y = 0; y < target.Height; y++)
            {
                for (var x = 0; x < target.Width; x++)
                {
                    if (target.TryPlace(item, definition, x, y, false))
                    {
                        return true;
                    }

                    if (definition.CanRotate && target.TryPlace(item, definition, x, y, true))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Makes a new grid of the same size with a new copy of each placement record. Changes to
        /// the clone's placement list therefore leave the source unchanged. A null source gives
        /// null.
        /// </summary>
        private static ExtractionItemGrid CloneGrid(ExtractionItemGrid source)
        {
            if (source == null)
            {
                return null;
            }

            var clone = new ExtractionItemGrid(source.Width, source.Height);
            foreach (var placement in source.Placements)
            {
                clone.Placements.Add(new ExtractionItemPlacement(
                    placement.ItemInstanceId,
                    placement.X,
                    placement.Y,
                    placement.Width,
                    placement.Height,
                    placement.Rotated));
            }

            return clone;
        }
    }
}
