/*
 * Runs the player's item, stash, raid-entry and settings actions against the saved extraction
 * profile, and answers read-only queries about it. Each changing action follows one pattern.
 * TryBeginProfileMutation yields a mutation handle and the profile. In raid scope a clone of the
 * raid inventory is taken. A service in the extraction layer changes the profile (and clone). The
 * change is then committed through TryCommitItemActionMutation or TryCommitProfile. Gameplay
 * events are raised only after a successful commit. Query methods load the profile from the store
 * directly without a mutation. Most methods return false early when the feature switch is off or
 * store, config or catalog is missing.
 */
using System.Collections.Generic;
using System;
using DALROVO;
using UnityEngine;
using UnityEngine.SceneManagement;
using Newtonsoft.Json;

namespace DALROVO.Extraction
{
    public partial class ExtractionRuntimeService
    {
        /// <summary>
        /// Unequips the item in slotId, from raid equipment or base equipment depending on the
        /// current scope, and reports the unequipped instance id. The receipt id built from
        /// operationId and the "equipment" tag is what lets the transaction service recognise a
        /// repeat of the same operation. An empty operationId is rejected before any work is done.
        /// </summary>
        public bool TryUnequipItem(string slotId, string operationId, out string itemInstanceId, out ExtractionEquipmentTransactionResult result)
        {
            itemInstanceId = null;
            // PreconditionFail stays the result only for the early exits below; once TryUnequip
            // runs, it overwrites both out values.
            result = ExtractionEquipmentTransactionResult.PreconditionFail;
            if (!TryBeginProfileMutation(out var mutation, out var profile) || string.IsNullOrEmpty(operationId))
            {
                return false;
            }

            // Scope decides everything that follows: which inventory is touched, the entry label
            // and the logical source container. In base scope raidInventory is null, and the
            // service and commit receive null.
            var isRaidScope = IsRaidItemActionScope(profile);
            // The service is given a clone of the active raid inventory, or of CurrentInventory
            // when the profile has none, and that same clone is what gets committed.
            var raidInventory = isRaidScope ? CloneRaidInventory(profile.ActiveRaidInventory ?? CurrentInventory) : null;
            var entry = isRaidScope ? "raid-equipment" : "base-equipment";
            var logicalSource = isRaidScope
                ? ExtractionInventoryContainerType.RaidBackpack
                : ExtractionInventoryContainerType.BaseEquipment;
            if (!ExtractionEquipmentTransactionService.TryUnequip(
                profile,
                raidInventory,
                itemCatalog,
                entry,
                slotId,
                logicalSource,
                ExtractionReceiptId.Create(operationId, "equipment"),
                out itemInstanceId,
                out result))
            {
                return false;
            }

            // Replay means the service recognised this receipt; success is returned without
            // committing again or raising another event.
            if (result == ExtractionEquipmentTransactionResult.Replay)
            {
                return true;
            }

            // The event is raised only after the commit succeeds, so listeners never see an
            // unequip that was not saved.
            if (TryCommitItemActionMutation(mutation, profile, raidInventory, isRaidScope, true))
            {
                // The item is looked up again after the commit; if it cannot be found, the commit
                // still counts as success but no event fires.
                if (profile.Items.TryGet(itemInstanceId, out var removedItem))
                {
                    ExtractionEvents.TriggerGameplayAction("item", "unequipped", removedItem.DefinitionId, 0);
                }
                return true;
            }

            // Only this path reports CommitFailed; every earlier false keeps the value the service
            // produced.
            result = ExtractionEquipmentTransactionResult.CommitFailed;
            return false;
        }

        /// <summary>
        /// Consumes the item, applies its use effect to the player singleton, then commits, undoing
        /// the effect through the rollback if the commit fails. The order matters: consumption is
        /// checked first, so an effect is never applied for an item that could not be consumed, and
        /// the rollback is only needed for the one step that can still fail after the effect
        /// landed.
        /// </summary>
        public bool TryUseItem(string itemInstanceId, string operationId, out ExtractionItemUseResult result)
        {
            result = ExtractionItemUseResult.PreconditionFail;
            if (!TryBeginProfileMutation(out var mutation, out var profile) || string.IsNullOrEmpty(operationId))
            {
                return false;
            }

            var isRaidScope = IsRaidItemActionScope(profile);
            var raidInventory = isRaidScope ? CloneRaidInventory(profile.ActiveRaidInventory ?? CurrentInventory) : null;
            // One receipt id, built from operationId with the "use" tag, is shared by the consume
            // step and the effect registry, tying both to the same operation.
            var consumeEntry = ExtractionReceiptId.Create(operationId, "use");
            // Three cases are rejected as NotUsable before consuming: an unknown instance, a
            // definition missing from the catalog, and items whose action policy names
            // "pob.key.unlock" as their use action.
            if (!profile.Items.TryGet(itemInstanceId, out var usedItem) ||
                !itemCatalog.TryGetItemDefinition(usedItem.DefinitionId, out var usedDefinition) ||
                ExtractionItemActionPolicyService.GetPolicy(usedDefinition)?.UseActionId == "pob.key.unlock")
            {
                result = ExtractionItemUseResult.NotUsable;
                return false;
            }
            if (!ExtractionItemUseService.TryConsumeForUse(
                profile,
                raidInventory,
                itemCatalog,
                itemInstanceId,
                consumeEntry,
                out var definitionId,
                out result))
            {
                return false;
            }

            // A replayed use returns success without reapplying the effect or committing.
            if (result == ExtractionItemUseResult.Replay)
            {
                return true;
            }

            // If the effect cannot be applied, the method returns false before the commit step,
            // and result keeps whatever TryConsumeForUse set.
            if (!ExtractionItemUseEffectRegistry.TryApply(definitionId, consumeEntry, PersistentSingleton<DALROVO.Player>.Instance, out var rollback))
            {
                return false;
            }

            if (!TryCommitItemActionMutation(mutation, profile, raidInventory, isRaidScope, true))
            {
                // The rollback delegate may be null, hence the null-conditional call; the result
                // becomes CommitFailed after undoing the effect.
                rollback?.Invoke();
                result = ExtractionItemUseResult.CommitFailed;
                return false;
            }
            ExtractionEvents.TriggerGameplayAction(
                "item",
                "used",
                usedItem.DefinitionId,
                1);
            return true;
        }

        /// <summary>
        /// Drops a carried item into the raid world under worldPickupId; allowed only in raid
        /// scope, so base scope fails with PreconditionFail.
        /// </summary>
        public bool TryDropRaidItem(string itemInstanceId, string worldPickupId, out ExtractionItemLifecycleResult result)
        {
            result = ExtractionItemLifecycleResult.PreconditionFail;
            if (!TryBeginProfileMutation(out var mutation, out var profile) || !IsRaidItemActionScope(profile))
            {
                return false;
            }

            // The definition id is read before the drop service runs, so the dropped event carries
            // the id as it was before the item moved; an unknown instance gives an empty string.
            var definitionId = profile.Items.TryGet(itemInstanceId, out var item) ? item.DefinitionId : string.Empty;
            var raidInventory = CloneRaidInventory(profile.ActiveRaidInventory ?? CurrentInventory);
            if (!ExtractionItemLifecycleService.TryDropInRaid(profile, raidInventory, itemCatalog, itemInstanceId, worldPickupId, out result))
            {
                return false;
            }

            if (TryCommitItemActionMutation(mutation, profile, raidInventory, true, true))
            {
                ExtractionEvents.TriggerGameplayAction("item", "dropped", definitionId, 1);
                return true;
            }

            result = ExtractionItemLifecycleResult.CommitFailed;
            return false;
        }

        /// <summary>
        /// Picks a dropped world item up into targetContainer during a raid. Outside raid scope it
        /// fails with PreconditionFail.
        /// </summary>
        public bool TryPickupDroppedItem(string itemInstanceId, ExtractionInventoryContainerType targetContainer, out ExtractionItemLifecycleResult result)
        {
            result = ExtractionItemLifecycleResult.PreconditionFail;
            if (!TryBeginProfileMutation(out var mutation, out var profile) || !IsRaidItemActionScope(profile))
            {
                return false;
            }

            var raidInventory = CloneRaidInventory(profile.ActiveRaidInventory ?? CurrentInventory);
            if (!ExtractionItemLifecycleService.TryPickupWorldItem(profile, raidInventory, itemCatalog, itemInstanceId, targetContainer, out result))
            {
                return false;
            }

            // The commit here passes false as its last flag, unlike drop, use and unequip which
            // pass true.
            if (TryCommitItemActionMutation(mutation, profile, raidInventory, true, false))
            {
                // The picked-up event needs the definition id, so it is raised only if the
                // instance resolves after the commit.
                if (profile.Items.TryGet(itemInstanceId, out var pickedItem))
                {
                    ExtractionEvents.TriggerItemPickedUp(
                        itemInstanceId,
                        pickedItem.DefinitionId);
                }
                return true;
            }

            result = ExtractionItemLifecycleResult.CommitFailed;
            return false;
        }

        /// <summary>
        /// Moves a carried item between raid containers; raid scope only.
        /// </summary>
        public bool TryMoveRaidCarriedItem(string itemInstanceId, ExtractionInventoryContainerType targetContainer, out ExtractionItemLifecycleResult result)
        {
            result = ExtractionItemLifecycleResult.PreconditionFail;
            if (!TryBeginProfileMutation(out var mutation, out var profile) || !IsRaidItemActionScope(profile))
            {
                return false;
            }

            var raidInventory = CloneRaidInventory(profile.ActiveRaidInventory ?? CurrentInventory);
            // Short-circuit: the commit runs only if the service succeeded. No event is raised,
            // and if the commit fails the result keeps the value the service set rather than
            // CommitFailed.
            return ExtractionItemLifecycleService.TryMoveRaidCarriedItem(profile, raidInventory, itemCatalog, itemInstanceId, targetContainer, out result) &&
                TryCommitItemActionMutation(mutation, profile, raidInventory, true, false);
        }

        /// <summary>
        /// Moves a stored item between base containers. Raid scope rejects it, and the service runs
        /// inside the guard so a service failure returns its own result.
        /// </summary>
        public bool TryMoveBaseStoredItem(string itemInstanceId, ExtractionInventoryContainerType targetContainer, out ExtractionItemLifecycleResult result)
        {
            result = ExtractionItemLifecycleResult.PreconditionFail;
            if (!TryBeginProfileMutation(out var mutation, out var profile) ||
                IsRaidItemActionScope(profile) ||
                !ExtractionItemLifecycleService.TryMoveBaseStoredItem(profile, itemCatalog, itemInstanceId, targetContainer, out result))
            {
                return false;
            }

            // Base-scope commits pass a null raid inventory and false for the raid flag.
            return TryCommitItemActionMutation(mutation, profile, null, false, false);
        }

        /// <summary>
        /// Destroys an item at base. An unconfirmed request starts as ConfirmationRequired so early
        /// guard failures report that; once the service runs, its result replaces it.
        /// </summary>
        public bool TryDestroyBaseItem(string itemInstanceId, bool confirmed, out ExtractionItemLifecycleResult result)
        {
            result = confirmed ? ExtractionItemLifecycleResult.PreconditionFail : ExtractionItemLifecycleResult.ConfirmationRequired;
            if (!TryBeginProfileMutation(out var mutation, out var profile) ||
                IsRaidItemActionScope(profile) ||
                !ExtractionItemLifecycleService.TryDestroyAtBase(profile, itemCatalog, itemInstanceId, confirmed, out result))
            {
                return false;
            }

            // The definition id is read after the destroy service ran but before the commit; if
            // the item can no longer be found the event carries an empty string.
            var definitionId = profile.Items.TryGet(itemInstanceId, out var item) ? item.DefinitionId : string.Empty;
            if (TryCommitItemActionMutation(mutation, profile, null, false, true))
            {
                ExtractionEvents.TriggerGameplayAction("item", "destroyed", definitionId, 1);
                return true;
            }

            result = ExtractionItemLifecycleResult.CommitFailed;
            return false;
        }

        /// <summary>
        /// Hands an item in to taskId in either scope, using a raid inventory clone only during a
        /// raid. No gameplay event is raised for a submission.
        /// </summary>
        public bool TrySubmitTaskItem(string itemInstanceId, string taskId, out ExtractionItemLifecycleResult result)
        {
            result = ExtractionItemLifecycleResult.PreconditionFail;
            if (!TryBeginProfileMutation(out var mutation, out var profile))
            {
                return false;
            }

            var isRaidScope = IsRaidItemActionScope(profile);
            var raidInventory = isRaidScope ? CloneRaidInventory(profile.ActiveRaidInventory ?? CurrentInventory) : null;
            if (!ExtractionItemLifecycleService.TrySubmitToTask(profile, raidInventory, itemCatalog, itemInstanceId, taskId, out result))
            {
                return false;
            }

            if (TryCommitItemActionMutation(mutation, profile, raidInventory, isRaidScope, true))
            {
                return true;
            }

            result = ExtractionItemLifecycleResult.CommitFailed;
            return false;
        }

        /// <summary>
        /// Enhance and forge pass no affix id and index -1 and are always treated as confirmed;
        /// TryApplyWeaponGrowth picks the behaviour from the action value.
        /// </summary>
        public bool TryEnhanceWeapon(string itemInstanceId, string operationId, out ExtractionWeaponGrowthResult result)
        {
            return TryApplyWeaponGrowth(
                itemInstanceId,
                operationId,
                null,
                -1,
                confirmed: true,
                WeaponGrowthAction.Enhance,
                out result);
        }

        public bool TryForgeWeapon(string itemInstanceId, string operationId, out ExtractionWeaponGrowthResult result)
        {
            return TryApplyWeaponGrowth(
                itemInstanceId,
                operationId,
                null,
                -1,
                confirmed: true,
                WeaponGrowthAction.Forge,
                out result);
        }

        /// <summary>
        /// Only affix replacement forwards a caller-chosen confirmation flag, affix index and affix
        /// id.
        /// </summary>
        public bool TryReplaceWeaponAffix(string itemInstanceId, int affixIndex, string affixId, bool confirmed, string operationId, out ExtractionWeaponGrowthResult result)
        {
            return TryApplyWeaponGrowth(
                itemInstanceId,
                operationId,
                affixId,
                affixIndex,
                confirmed,
                WeaponGrowthAction.Affix,
                out result);
        }

        /// <summary>
        /// Fills results with the distinct affix ids the weapon's growth definition offers, in
        /// definition order. Example: affixes A, null, B, A give [A, B] and true.
        /// </summary>
        public bool TryGetWeaponAffixOptions(string itemInstanceId, List<string> results)
        {
            if (results == null)
            {
                return false;
            }
            // The list is cleared as soon as it is known non-null, so every later false leaves it
            // empty rather than holding stale ids.
            results.Clear();

            if (!ExtractionFeatureSwitch.Enabled ||
                store == null ||
                string.IsNullOrEmpty(itemInstanceId))
            {
                return false;
            }

            var profile = store.LoadProfile();
            if (profile == null ||
                !profile.Items.TryGet(itemInstanceId, out var item) ||
                !TryGetWeaponGrowthDefinition(item.DefinitionId, out var definition) ||
                definition.Affixes == null)
            {
                return false;
            }

            foreach (var affix in definition.Affixes)
            {
                if (affix != null &&
                    !string.IsNullOrEmpty(affix.AffixId) &&
                    !results.Contains(affix.AffixId))
                {
                    results.Add(affix.AffixId);
                }
            }
            // True only when at least one usable affix id was found; a definition whose affixes
            // are all null or empty returns false.
            return results.Count > 0;
        }

        /// <summary>
        /// Weight is computed from the profile snapshot across the raid backpack and raid equipment
        /// together. The live CurrentInventory backpack acts only as a gate: without it the call
        /// fails even if the profile has items.
        /// </summary>
        public bool TryGetRaidBackpackTotalWeight(out int totalWeight)
        {
            totalWeight = 0;
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null || itemCatalog == null ||
                CurrentInventory?.RaidBackpack == null)
            {
                return false;
            }

            var profile = LoadProfileSnapshot();
            if (profile?.Items == null)
            {
                return false;
            }

            totalWeight = ExtractionItemLocationService.CalculateWeight(
                profile,
                itemCatalog,
                ExtractionInventoryContainerType.RaidBackpack,
                ExtractionInventoryContainerType.RaidEquipment);
            return true;
        }

        /// <summary>
        /// Resolves the encumbrance tier for the current carried weight against the configured
        /// tiers and capacity. The result is whatever TrySelectTier returns.
        /// </summary>
        public bool TryGetEncumbranceTier(out ExtractionEncumbranceTierDefinition tier)
        {
            tier = null;
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (config == null)
            {
                return false;
            }

            if (!TryGetRaidBackpackTotalWeight(out var totalWeight))
            {
                return false;
            }

            return ExtractionEncumbranceService.TrySelectTier(
                config.EncumbranceTiers,
                totalWeight,
                config.EncumbranceCapacity,
                out tier);
        }

        /// <summary>
        /// Unlike TryGetEncumbranceTier, this requires a positive capacity and returns true even
        /// when no tier is selected, so a HUD can still show weight and capacity with a null tier.
        /// </summary>
        public bool TryGetEncumbranceHudView(out int totalWeight, out int capacity, out ExtractionEncumbranceTierDefinition tier)
        {
            totalWeight = 0;
            capacity = 0;
            tier = null;
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (config == null || config.EncumbranceCapacity <= 0)
            {
                return false;
            }

            if (!TryGetRaidBackpackTotalWeight(out totalWeight))
            {
                return false;
            }

            capacity = config.EncumbranceCapacity;
            // The tier selection result is ignored on purpose of this method's contract: only
            // weight and capacity decide the return value.
            ExtractionEncumbranceService.TrySelectTier(
                config.EncumbranceTiers,
                totalWeight,
                capacity,
                out tier);
            return true;
        }

        /// <summary>
        /// Builds a read-only view of a grid with one entry per non-null placement. The second
        /// constructor argument is the definition id from the profile item and the third its
        /// quantity. A placement whose instance is not in profile.Items gets an empty id and
        /// quantity 0. A null grid yields a 0 by 0 view with no placements. Profile itself must be
        /// non-null.
        /// </summary>
        private static ExtractionItemGridView BuildGridView(ExtractionProfileSaveData profile, ExtractionItemGrid grid)
        {
            var placements = new List<ExtractionItemGridPlacementView>();
            if (grid?.Placements != null)
            {
                foreach (var placement in grid.Placements)
                {
                    if (placement != null)
                    {
                        var itemInstanceId = string.Empty;
                        var quantity = 0;
                        if (profile.Items != null && profile.Items.TryGet(placement.ItemInstanceId, out var itemInstance) && itemInstance != null)
                        {
                            itemInstanceId = itemInstance.DefinitionId;
                            quantity = itemInstance.Quantity;
                        }
                        placements.Add(new ExtractionItemGridPlacementView(placement.ItemInstanceId, itemInstanceId, quantity, placement.X, placement.Y, placement.Width, placement.Height, placement.Rotated));
                    }
                }
            }
            var width = grid != null ? grid.Width : 0;
            var height = grid != null ? grid.Height : 0;
            return new ExtractionItemGridView(width, height, placements);
        }

        /// <summary>
        /// Moves a stash item to (targetX, targetY), swapping with one occupying item if present.
        /// All placement work is done on a cloned grid that replaces profile.Stash only when every
        /// step succeeds. Any failure returns false with the live stash untouched. Example: a 2x1
        /// item at (0,0) moved to (3,0), with a 1x1 item at (4,0), finds that item as occupant. The
        /// 1x1 item is then placed at (0,0) with the moved item's old rotation.
        /// </summary>
        public bool TryRearrangeStashItem(string itemInstanceId, int targetX, int targetY, bool rotated)
        {
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null || itemCatalog == null)
            {
                return false;
            }

            if (!TryBeginProfileMutation(out var mutation, out var profile))
            {
                return false;
            }

            if (!profile.Items.TryGet(itemInstanceId, out var item))
            {
                return false;
            }

            if (!itemCatalog.TryGetItemDefinition(item.DefinitionId, out var definition))
            {
                return false;
            }

            // The current placement is kept because its origin and rotation become the occupant's
            // destination in a swap.
            if (!profile.Stash.TryGetPlacement(itemInstanceId, out var currentPlacement))
            {
                return false;
            }

            var grid = CloneGrid(profile.Stash);
            // The return value is ignored; only the out placement matters, null when nothing sits
            // at the target origin.
            grid.TryGetPlacementAt(targetX, targetY, out var occupyingPlacement);
            // When the target origin is empty or lies on the moved item itself, the occupant may
            // still cover other cells of the target footprint.
            if (occupyingPlacement == null || occupyingPlacement.ItemInstanceId == itemInstanceId)
            {
                // Rotation swaps the footprint's width and height, e.g. a 1x3 definition rotated
                // covers 3 columns by 1 row.
                var footprintWidth = rotated ? definition.Height : definition.Width;
                var footprintHeight = rotated ? definition.Width : definition.Height;
                foreach (var placement in grid.Placements)
                {
                    // Half-open rectangle overlap on both axes; items that merely touch edges
                    // (targetX + width == placement.X) do not count. Only the first overlapping
                    // other item is chosen.
                    if (placement != null &&
                        placement.ItemInstanceId != itemInstanceId &&
                        targetX + footprintWidth > placement.X &&
                        placement.X + placement.Width > targetX &&
                        targetY + footprintHeight > placement.Y &&
                        placement.Y + placement.Height > targetY)
                    {
                        occupyingPlacement = placement;
                        break;
                    }
                }
            }
            // The moved item finding itself at the target origin is not an occupant, so moving an
            // item onto part of its own footprint is a plain move.
            var hasOccupant = occupyingPlacement != null && occupyingPlacement.ItemInstanceId != itemInstanceId;
            // The moved item is removed first so its old cells do not block its new footprint or
            // the occupant's placement at the old origin.
            if (!grid.TryRemove(itemInstanceId))
            {
                return false;
            }

            if (hasOccupant && !grid.TryRemove(occupyingPlacement.ItemInstanceId))
            {
                return false;
            }

            if (!grid.TryPlace(item, definition, targetX, targetY, rotated))
            {
                return false;
            }

            if (hasOccupant)
            {
                if (!profile.Items.TryGet(occupyingPlacement.ItemInstanceId, out var occupyingItem))
                {
                    return false;
                }
                if (!itemCatalog.TryGetItemDefinition(occupyingItem.DefinitionId, out var occupyingDefinition))
                {
                    return false;
                }
                // The occupant goes to the moved item's former origin and rotation; if it does not
                // fit there the whole rearrange fails.
                if (!grid.TryPlace(occupyingItem, occupyingDefinition, currentPlacement.X, currentPlacement.Y, currentPlacement.Rotated))
                {
                    return false;
                }
            }

            // Only now does the clone replace the stash, and the mutation is committed with the
            // profile as a whole.
            profile.Stash = grid;
            return TryCommitProfile(mutation);
        }

        /// <summary>
        /// Answers whether TryRearrangeStashItem-style placement could succeed, without a mutation:
        /// it reads the profile and works on a cloned grid. Returns true whenever the check could
        /// be made, with canPlace holding the answer.
        /// </summary>
        public bool TryPreviewStashPlacement(string itemInstanceId, int targetX, int targetY, bool rotated, out bool canPlace)
        {
            canPlace = false;
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null || itemCatalog == null)
            {
                return false;
            }

            var profile = store.Load()?.Profile;
            if (profile == null)
            {
                return false;
            }

            if (!profile.Items.TryGet(itemInstanceId, out var item))
            {
                return false;
            }

            if (!itemCatalog.TryGetItemDefinition(item.DefinitionId, out var definition))
            {
                return false;
            }

            var grid = CloneGrid(profile.Stash);
            // Removing the item from the clone stops its own cells from blocking a target that
            // overlaps its current position; the result is ignored.
            grid.TryRemove(itemInstanceId);
            var placedWidth = rotated ? definition.Height : definition.Width;
            var placedHeight = rotated ? definition.Width : definition.Height;
            var emptyValid = grid.CanPlace(targetX, targetY, placedWidth, placedHeight);
            // A blocked target still counts as placeable when exactly one other item covers it,
            // matching the swap allowed by the rearrange action.
            var singleOccupant = !emptyValid && IsSingleItemFootprint(grid, targetX, targetY, placedWidth, placedHeight);
            canPlace = emptyValid || singleOccupant;
            return true;
        }

        /// <summary>
        /// True only when the rectangle lies fully inside the grid and every placement it overlaps
        /// belongs to the same single instance. Example: a 2x2 footprint covering cells of items A
        /// and B returns false. Covering only A returns true. Covering nothing returns false, since
        /// occupantId stays null.
        /// </summary>
        private static bool IsSingleItemFootprint(ExtractionItemGrid grid, int x, int y, int width, int height)
        {
            if (x < 0 || y < 0 || width <= 0 || height <= 0 ||
                x + width > grid.Width || y + height > grid.Height)
            {
                return false;
            }

            string occupantId = null;
            foreach (var placement in grid.Placements)
            {
                var intersects = x + width > placement.X &&
                                 placement.X + placement.Width > x &&
                                 y + height > placement.Y &&
                                 placement.Y + placement.Height > y;
                if (!intersects)
                {
                    continue;
                }
                if (occupantId == null)
                {
                    occupantId = placement.ItemInstanceId;
                }
                else if (occupantId != placement.ItemInstanceId)
                {
                    return false;
                }
            }
            return occupantId != null;
        }

        /// <summary>
        /// Returns a grid view of the recovery holding area; the profile is initialised first so
        /// the holding grid exists before being read.
        /// </summary>
        public bool TryGetRecoveryHoldingGridView(out ExtractionItemGridView view)
        {
            view = null;
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null || config == null)
            {
                return false;
            }

            var profile = store.Load()?.Profile;
            if (profile == null)
            {
                return false;
            }

            profile.EnsureInitialized();
            view = BuildGridView(profile, profile.RecoveryHolding);
            return true;
        }

        /// <summary>
        /// Moves an item from recovery holding to the first free stash slot the stash finds,
        /// allowing rotation only if the definition permits it. The recovered event fires only
        /// after the commit succeeds.
        /// </summary>
        public bool TryPromoteHoldingItemToStash(string itemInstanceId)
        {
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null || itemCatalog == null)
            {
                return false;
            }

            if (!TryBeginProfileMutation(out var mutation, out var profile))
            {
                return false;
            }

            if (!profile.Items.TryGet(itemInstanceId, out var item))
            {
                return false;
            }

            if (!itemCatalog.TryGetItemDefinition(item.DefinitionId, out var definition))
            {
                return false;
            }

            // The item must currently sit in recovery holding; instances elsewhere are rejected
            // here rather than moved.
            if (!profile.RecoveryHolding.TryGetPlacement(itemInstanceId, out _))
            {
                return false;
            }

            if (!profile.Stash.TryFindFreeSlotWithRotation(definition.Width, definition.Height, definition.CanRotate, out var stashX, out var stashY, out var stashRotated))
            {
                return false;
            }

            if (!ExtractionProfileInventoryService.TryMoveItem(
                profile,
                itemInstanceId,
                ExtractionInventoryContainerType.RecoveryHolding,
                ExtractionInventoryContainerType.Stash,
                definition,
                stashX,
                stashY,
                stashRotated))
            {
                return false;
            }

            if (!TryCommitProfile(mutation))
            {
                return false;
            }

            ExtractionEvents.TriggerCorpseItemRecovered(itemInstanceId);
            return true;
        }

        /// <summary>
        /// Same as TryPromoteHoldingItemToStash but with caller-chosen stash coordinates and
        /// rotation, so the move service decides whether that spot is valid.
        /// </summary>
        public bool TryMoveHoldingItemToStash(string itemInstanceId, int targetX, int targetY, bool rotated)
        {
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null || itemCatalog == null)
            {
                return false;
            }

            if (!TryBeginProfileMutation(out var mutation, out var profile))
            {
                return false;
            }

            if (!profile.Items.TryGet(itemInstanceId, out var item))
            {
                return false;
            }

            if (!itemCatalog.TryGetItemDefinition(item.DefinitionId, out var definition))
            {
                return false;
            }

            if (!profile.RecoveryHolding.TryGetPlacement(itemInstanceId, out _))
            {
                return false;
            }

            if (!ExtractionProfileInventoryService.TryMoveItem(
                profile,
                itemInstanceId,
                ExtractionInventoryContainerType.RecoveryHolding,
                ExtractionInventoryContainerType.Stash,
                definition,
                targetX,
                targetY,
                rotated))
            {
                return false;
            }

            if (!TryCommitProfile(mutation))
            {
                return false;
            }

            ExtractionEvents.TriggerCorpseItemRecovered(itemInstanceId);
            return true;
        }

        public bool TryGetItemDefinition(string definitionId, out ExtractionItemDefinition definition)
        {
            definition = null;
            return itemCatalog != null && itemCatalog.TryGetItemDefinition(definitionId, out definition);
        }

        public bool TryGetLootTable(string tableId, out ExtractionLootTableDefinition table)
        {
            table = null;
            return config != null && config.TryGetLootTable(tableId, out table);
        }

        /// <summary>
        /// Returns the map definition of the profile's active raid; false when there is no active
        /// raid or the map id does not resolve to a non-null definition.
        /// </summary>
        public bool TryGetActiveRaidMap(out ExtractionMapDefinition map)
        {
            map = null;
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null || config == null)
            {
                return false;
            }

            var profile = store.LoadProfile();
            var raid = profile?.ActiveRaid;
            if (raid == null)
            {
                return false;
            }

            return config.TryGetMap(raid.MapId, out map) && map != null;
        }

        public bool TryGetActiveRaidSeed(out int seed)
        {
            seed = 0;
            if (!TryGetActiveRaid(out var raid))
            {
                return false;
            }

            seed = raid.Seed;
            return true;
        }

        public bool TryGetActiveRaidId(out string raidId)
        {
            raidId = null;
            if (!TryGetActiveRaid(out var raid))
            {
                return false;
            }

            raidId = raid.RaidId;
            // A raid whose id is empty counts as failure, though raidId is still set to that
            // value.
            return !string.IsNullOrEmpty(raidId);
        }

        /// <summary>
        /// Decides how to resume on load, checked in this order. With no active raid the kind is
        /// Base. If the raid's map is missing or invalid, it is FallbackToBase with
        /// ActiveRaidMapUnavailable. If CurrentInventory is null, it is FallbackToBase with
        /// ActiveRaidInventoryUnavailable. Otherwise it is ContinueActiveRaid with the map's raid
        /// room. Once the guards pass it always returns true; the decision carries the outcome.
        /// </summary>
        public bool TryGetResumeDecision(out ExtractionResumeDecision decision)
        {
            decision = null;
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null || config == null)
            {
                return false;
            }

            var raid = store.LoadProfile()?.ActiveRaid;
            if (raid == null)
            {
                decision = new ExtractionResumeDecision(
                    ExtractionResumeDecisionKind.Base,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    ExtractionResumeFallbackReason.None);
                return true;
            }

            if (!config.TryGetMap(raid.MapId, out var map) || map == null || !map.IsValid)
            {
                decision = new ExtractionResumeDecision(
                    ExtractionResumeDecisionKind.FallbackToBase,
                    raid.RaidId,
                    raid.MapId,
                    string.Empty,
                    ExtractionResumeFallbackReason.ActiveRaidMapUnavailable);
                return true;
            }

            if (CurrentInventory == null)
            {
                decision = new ExtractionResumeDecision(
                    ExtractionResumeDecisionKind.FallbackToBase,
                    raid.RaidId,
                    raid.MapId,
                    map.RaidRoomName,
                    ExtractionResumeFallbackReason.ActiveRaidInventoryUnavailable);
                return true;
            }

            decision = new ExtractionResumeDecision(
                ExtractionResumeDecisionKind.ContinueActiveRaid,
                raid.RaidId,
                raid.MapId,
                map.RaidRoomName,
                ExtractionResumeFallbackReason.None);
            return true;
        }

        /// <summary>
        /// Enters the active raid's room through the gateway when the resume decision allows
        /// continuing. On a failed entry the out decision is replaced by a FallbackToBase decision
        /// with RaidRouteUnavailable and false is returned.
        /// </summary>
        public bool TryContinueActiveRaidAndEnter(IExtractionRoomGateway gateway, out ExtractionResumeDecision decision)
        {
            decision = null;
            if (gateway == null)
            {
                return false;
            }

            if (!TryGetResumeDecision(out decision) || !decision.CanContinueActiveRaid)
            {
                return false;
            }

            // Run analytics are prepared only for the DALROVOExtractionRoomGateway type and only
            // when both seed and difficulty can be read; other gateways enter without it.
            if (gateway is DALROVOExtractionRoomGateway runEntryGateway &&
                TryGetActiveRaidSeed(out var activeSeed) &&
                TryGetDifficultySettings(out var difficulty))
            {
                runEntryGateway.PrepareRunAnalyticsEntry(POBRunEntryAnalyticsContext.ForExtraction(
                    POBRunEntryIntent.Continue,
                    decision.ActiveRaidId,
                    activeSeed,
                    difficulty.CorpseLossTier.ToString(),
                    difficulty.EnemyDamageTier.ToString(),
                    difficulty.RareLootDisabled));
            }

            var route = ExtractionRoomRoute.CreateRaidRoute(decision.RaidRoomName);
            // A null route or one that is not a valid extraction raid skips the gateway call and
            // falls through to the fallback path.
            if (route != null && route.IsValidExtractionRaid && gateway.TryEnterExtractionRaid(route))
            {
                return true;
            }

            if (gateway is DALROVOExtractionRoomGateway clearableGateway)
            {
                // The prepared analytics entry is cleared when entry fails, so it does not remain
                // attached to the gateway.
                clearableGateway.ClearPreparedRunAnalyticsEntry();
            }
            decision = new ExtractionResumeDecision(
                ExtractionResumeDecisionKind.FallbackToBase,
                decision.ActiveRaidId,
                decision.ActiveRaidMapId,
                decision.RaidRoomName,
                ExtractionResumeFallbackReason.RaidRouteUnavailable);
            Debug.LogWarning($"[Extraction] Active raid route is not configured: {route?.RoomName ?? decision.RaidRoomName}");
            return false;
        }

        /// <summary>
        /// Starts a raid on the fixed map id "starter-map"; everything else is shared with
        /// TryStartRaidForMapAndEnter.
        /// </summary>
        public bool TryStartStarterRaidAndEnter(
            IExtractionRoomGateway gateway,
            long currentUnixSeconds,
            out ExtractionRaidSession session)
        {
            return TryStartRaidForMapAndEnter(
                "starter-map",
                gateway,
                currentUnixSeconds,
                out session);
        }

        public bool TryStartRaidForMapAndEnter(
            string mapId,
            IExtractionRoomGateway gateway,
            long currentUnixSeconds,
            out ExtractionRaidSession session)
        {
            // The raid id is mapId, a dash and the given seconds, e.g. "m1" and 42 give "m1-42";
            // two starts for one map in the same second produce the same id.
            var raidId = string.Format("{0}-{1}", mapId, currentUnixSeconds);
            // The seed is derived from map id and raid id, so the same pair always yields the same
            // seed.
            var seed = CreateRaidSeed(mapId, raidId);
            return TryStartUnlockedRaidAndEnter(
                mapId,
                raidId,
                seed,
                currentUnixSeconds,
                gateway,
                out session);
        }

        /// <summary>
        /// Hashes a fixed key together with map and raid id into a 32-bit seed. Changing the key
        /// string or the argument order changes the seed for every existing raid id.
        /// </summary>
        internal static int CreateRaidSeed(string mapId, string raidId)
        {
            return ExtractionStableHash.ComputeInt32(
                "pob.extraction.raid-seed:v1",
                mapId,
                raidId);
        }

        public bool TryGetSelectableMapInfos(List<ExtractionMapSelectionInfo> results)
        {
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null || config == null || results == null)
            {
                return false;
            }

            var profile = store.LoadProfile();
            return ExtractionMapAccessService.TryGetSelectableMapInfos(profile, config, results);
        }

        /// <summary>
        /// Lists merchant offers for display. With saved offer state, pooled offers appear only if
        /// a state entry for them has stock left, listed first in state order. Offers not in any
        /// pool follow, once each. Without saved state every available offer is returned. Example:
        /// available A and B pooled and C unpooled, with state A stock 2 and B stock 0, gives [A,
        /// C].
        /// </summary>
        public bool TryGetAvailableMerchantOffers(
            IExtractionMetaProgressProvider metaProgress,
            List<ExtractionMerchantOfferDefinition> results)
        {
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null || config == null || itemCatalog == null || results == null)
            {
                return false;
            }

            var profile = store.LoadProfile();
            var definitions = new List<ExtractionMerchantOfferDefinition>();
            // The service fills a local list first, so results is only rewritten after
            // availability has been computed.
            if (!ExtractionMerchantOfferService.TryGetAvailableOffers(
                profile,
                config.MerchantOfferDefinitions,
                itemCatalog,
                metaProgress,
                definitions))
            {
                results?.Clear();
                return false;
            }

            results.Clear();
            if (profile.Merchant?.Offers?.Count > 0)
            {
                var sellableOfferIds = new HashSet<string>();
                foreach (var offerState in profile.Merchant.Offers)
                {
                    // States with zero or negative stock are skipped, which hides their pooled
                    // offers entirely.
                    if (offerState == null || offerState.RemainingStock <= 0)
                    {
                        continue;
                    }
                    foreach (var definition in definitions)
                    {
                        if (definition?.OfferId != offerState.OfferId)
                        {
                            continue;
                        }
                        results.Add(definition);
                        sellableOfferIds.Add(definition.OfferId);
                        break;
                    }
                }

                // Every offer id listed in any configured pool is gathered to tell pool-driven
                // offers from standing ones.
                var poolOfferIds = new HashSet<string>();
                foreach (var pool in config.MerchantOfferPools)
                {
                    if (pool?.OfferIds == null)
                    {
                        continue;
                    }
                    foreach (var offerId in pool.OfferIds)
                    {
                        poolOfferIds.Add(offerId);
                    }
                }
                foreach (var definition in definitions)
                {
                    // The Add call doubles as a duplicate check: an offer already added from the
                    // stock pass, or seen earlier in this loop, is skipped.
                    if (definition == null ||
                        poolOfferIds.Contains(definition.OfferId) ||
                        !sellableOfferIds.Add(definition.OfferId))
                    {
                        continue;
                    }
                    results.Add(definition);
                }
            }
            else
            {
                results.AddRange(definitions);
            }
            // True only when at least one offer ended up in results.
            return results.Count > 0;
        }

        public bool TryGetFacilityLevel(ExtractionFacilityType facilityType, out int level)
        {
            level = 0;
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null)
            {
                return false;
            }

            var profile = store.LoadProfile();
            if (profile == null)
            {
                return false;
            }

            // Initialisation runs before reading so facilities exist on older or freshly created
            // profiles; an unknown facility level comes from GetLevel.
            profile.EnsureInitialized();
            level = profile.Facilities.GetLevel(facilityType);
            return true;
        }

        public bool TryGetDifficultySettings(out ExtractionDifficultySettings settings)
        {
            settings = null;
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null)
            {
                return false;
            }

            var profile = store.LoadProfile();
            if (profile == null)
            {
                return false;
            }

            profile.EnsureInitialized();
            // The returned settings object is the profile's own instance from this load, not a
            // copy made here.
            settings = profile.DifficultySettings;
            return true;
        }

        public bool TrySetCorpseLossTier(ExtractionCorpseLossTier tier)
        {
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null)
            {
                return false;
            }

            if (!TryBeginProfileMutation(out var mutation, out var profile))
            {
                return false;
            }

            profile.EnsureInitialized();
            // Difficulty cannot change while a raid is active; the attempt returns false without
            // committing.
            if (profile.ActiveRaid != null)
            {
                return false;
            }

            profile.DifficultySettings.CorpseLossTier = tier;
            return TryCommitProfile(mutation);
        }

        public bool TrySetEnemyDamageTier(ExtractionEnemyDamageTier tier)
        {
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null)
            {
                return false;
            }

            if (!TryBeginProfileMutation(out var mutation, out var profile))
            {
                return false;
            }

            profile.EnsureInitialized();
            // Same rule as the corpse loss tier: changes are refused during an active raid.
            if (profile.ActiveRaid != null)
            {
                return false;
            }

            profile.DifficultySettings.EnemyDamageTier = tier;
            return TryCommitProfile(mutation);
        }

        public bool TrySetRareLootDisabled(bool disabled)
        {
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null)
            {
                return false;
            }

            if (!TryBeginProfileMutation(out var mutation, out var profile))
            {
                return false;
            }

            profile.EnsureInitialized();
            // Same rule as the other difficulty setters: refused during an active raid.
            if (profile.ActiveRaid != null)
            {
                return false;
            }

            profile.DifficultySettings.RareLootDisabled = disabled;
            return TryCommitProfile(mutation);
        }

        public bool TryGetEnemyDamageMultiplier(ExtractionEnemyDamageTier tier, out float multiplier)
        {
            // The multiplier defaults to 1 and keeps that value when the method returns false.
            multiplier = 1f;
            if (!ExtractionFeatureSwitch.Enabled || config == null)
            {
                return false;
            }

            // Only Half and Hard read configured multipliers; every other tier, including the
            // default one, uses 1.
            multiplier = tier switch
            {
                ExtractionEnemyDamageTier.Half => config.DifficultyEnemyDamageHalfMultiplier,
                ExtractionEnemyDamageTier.Hard => config.DifficultyEnemyDamageHardMultiplier,
                _ => 1f
            };
            return true;
        }

        public bool TryGetItemQuantity(string definitionId, List<ExtractionInventoryContainerType> containers, out int quantity)
        {
            quantity = 0;
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null)
            {
                return false;
            }

            var profile = store.LoadProfile();
            if (profile == null)
            {
                return false;
            }

            // Counting across the given containers is left to the cost service; this method only
            // supplies the loaded profile.
            quantity = ExtractionItemCostService.GetAvailableQuantity(profile, definitionId, containers);
            return true;
        }
    }
}
