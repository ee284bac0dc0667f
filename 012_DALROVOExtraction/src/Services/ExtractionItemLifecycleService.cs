/*
 * Each public method first calls TryGet, which initializes the profile and loads the item, its
 * definition and its owning container. The method then checks the source and target kinds with
 * IsRaidCarried, IsSecure and IsTerminal, changes grid cells, and finally moves ownership. The
 * result starts as PreconditionFail and becomes Committed only on success. Raid placement goes
 * through TryPlaceInRaid, which places first and removes the placement again if the ownership move
 * fails. Drops and pickups also keep the active raid's WorldPickupItemInstanceIds list in step
 * with the ownership change.
 */
using System;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Moves an item through its life: dropped into the raid world and picked up again, moved
    /// between the raid's carried grids or between the base stores (to the first free cell), or
    /// ending at the base (destroyed, after confirmation) or in a task. An item that ends stays in
    /// the registry, owned at its terminal place. Raid moves work on the staged raid inventory.
    /// </summary>
    public static class ExtractionItemLifecycleService
    {
        public static bool TryDropInRaid(ExtractionProfileSaveData profile, ExtractionRaidInventoryState raidInventory, IExtractionItemCatalog catalog, string itemInstanceId, string worldPickupId, out ExtractionItemLifecycleResult result)
        {
            result = ExtractionItemLifecycleResult.PreconditionFail;
            // Only items owned by the raid backpack or one of the secure kinds can be dropped, and
            // the action policy may still forbid it.
            if (raidInventory == null || string.IsNullOrEmpty(worldPickupId) ||
                !TryGet(profile, catalog, itemInstanceId, out ExtractionItemInstance item, out ExtractionItemDefinition definition, out ExtractionInventoryContainerType from) ||
                !IsRaidCarried(from) || !ExtractionItemActionPolicyService.CanDrop(definition, item))
            {
                return false;
            }

            // The item is removed from the raid-aware grid for its container and also from the
            // raid's secure grid, since secured items are owned under a container name that may
            // not match their grid.
            ExtractionProfileGrids.Find(profile, from, raidInventory)?.TryRemove(itemInstanceId);
            raidInventory.SecureContainer?.TryRemove(itemInstanceId);
            // The world pickup id becomes the ownership location id; the subtype is null.
            if (!profile.Ownership.TryMove(itemInstanceId, from, ExtractionInventoryContainerType.WorldPickupInstance, null, worldPickupId))
            {
                return false;
            }

            // The raid is initialized first so that the pickup list exists before the id is added.
            profile.ActiveRaid?.EnsureInitialized();
            profile.ActiveRaid?.Content.WorldPickupItemInstanceIds.Add(itemInstanceId);
            result = ExtractionItemLifecycleResult.Committed;
            return true;
        }

        public static bool TryPickupWorldItem(ExtractionProfileSaveData profile, ExtractionRaidInventoryState raidInventory, IExtractionItemCatalog catalog, string itemInstanceId, ExtractionInventoryContainerType targetContainer, out ExtractionItemLifecycleResult result)
        {
            result = ExtractionItemLifecycleResult.PreconditionFail;
            // Only items owned as world pickups that ExtractionRaidWorldItemService counts as part
            // of the current raid can be picked up; TryPlaceInRaid does both the placement and the
            // ownership move.
            if (raidInventory == null ||
                !TryGet(profile, catalog, itemInstanceId, out ExtractionItemInstance item, out ExtractionItemDefinition definition, out ExtractionInventoryContainerType from) ||
                from != ExtractionInventoryContainerType.WorldPickupInstance ||
                !ExtractionRaidWorldItemService.IsCurrentRaidItem(profile, itemInstanceId) ||
                !TryPlaceInRaid(profile, raidInventory, item, definition, from, targetContainer))
            {
                return false;
            }

            // The id leaves the world pickup list only after the item has been placed and owned.
            profile.ActiveRaid.Content.WorldPickupItemInstanceIds.Remove(itemInstanceId);
            result = ExtractionItemLifecycleResult.Committed;
            return true;
        }

        public static bool TryMoveRaidCarriedItem(ExtractionProfileSaveData profile, ExtractionRaidInventoryState raidInventory, IExtractionItemCatalog catalog, string itemInstanceId, ExtractionInventoryContainerType targetContainer, out ExtractionItemLifecycleResult result)
        {
            result = ExtractionItemLifecycleResult.PreconditionFail;
            if (raidInventory == null ||
                !TryGet(profile, catalog, itemInstanceId, out ExtractionItemInstance item, out ExtractionItemDefinition definition, out ExtractionInventoryContainerType from) ||
                !IsRaidCarried(from) || from == targetContainer)
            {
                return false;
            }

            // The old placement is read before removal so it can be restored.
            ExtractionItemGrid source = RaidGrid(raidInventory, from);
            ExtractionItemPlacement old = null;
            if (source != null && source.TryGetPlacement(itemInstanceId, out old))
            {
                source.TryRemove(itemInstanceId);
            }

            if (!TryPlaceInRaid(profile, raidInventory, item, definition, from, targetContainer))
            {
                if (old != null)
                {
                    // The saved placement is added straight back to the source grid, restoring the
                    // exact cell without checking the fit again.
                    source.Placements.Add(old);
                }

                return false;
            }

            result = ExtractionItemLifecycleResult.Committed;
            return true;
        }

        public static bool TryMoveBaseStoredItem(ExtractionProfileSaveData profile, IExtractionItemCatalog catalog, string itemInstanceId, ExtractionInventoryContainerType targetContainer, out ExtractionItemLifecycleResult result)
        {
            result = ExtractionItemLifecycleResult.PreconditionFail;
            // Base moves need a profile grid for both containers, allow secure targets only if the
            // policy permits, and pick the first free cell before anything changes.
            if (!TryGet(profile, catalog, itemInstanceId, out ExtractionItemInstance item, out ExtractionItemDefinition definition, out ExtractionInventoryContainerType from) ||
                from == targetContainer || ExtractionProfileGrids.Find(profile, from) == null ||
                !(ExtractionProfileGrids.Find(profile, targetContainer) is ExtractionItemGrid target) ||
                (IsSecure(targetContainer) && !ExtractionItemActionPolicyService.CanPlaceInSecure(definition)) ||
                !target.TryFindFreeSlotWithRotation(definition.Width, definition.Height, definition.CanRotate, out int x, out int y, out bool rotated))
            {
                return false;
            }

            // ExtractionProfileInventoryService.TryMoveItem performs the grid and ownership move
            // to the chosen cell.
            if (!ExtractionProfileInventoryService.TryMoveItem(profile, itemInstanceId, from, targetContainer, definition, x, y, rotated))
            {
                return false;
            }

            result = ExtractionItemLifecycleResult.Committed;
            return true;
        }

        public static bool TryDestroyAtBase(ExtractionProfileSaveData profile, IExtractionItemCatalog catalog, string itemInstanceId, bool confirmed, out ExtractionItemLifecycleResult result)
        {
            // Without confirmation the result is ConfirmationRequired and nothing changes.
            result = confirmed ? ExtractionItemLifecycleResult.PreconditionFail : ExtractionItemLifecycleResult.ConfirmationRequired;
            // An item already at a terminal place cannot be destroyed again.
            if (!confirmed || !TryGet(profile, catalog, itemInstanceId, out _, out _, out ExtractionInventoryContainerType from) || IsTerminal(from))
            {
                return false;
            }

            ExtractionProfileGrids.Find(profile, from)?.TryRemove(itemInstanceId);
            // The item is owned as Destroyed but stays in the item registry.
            if (!profile.Ownership.TryMove(itemInstanceId, from, ExtractionInventoryContainerType.Destroyed))
            {
                return false;
            }

            result = ExtractionItemLifecycleResult.Committed;
            return true;
        }

        public static bool TrySubmitToTask(ExtractionProfileSaveData profile, ExtractionRaidInventoryState raidInventory, IExtractionItemCatalog catalog, string itemInstanceId, string taskId, out ExtractionItemLifecycleResult result)
        {
            result = ExtractionItemLifecycleResult.PreconditionFail;
            // Terminal items and items lying in the raid world cannot be submitted; any other
            // owned item can, at the base or in a raid.
            if (string.IsNullOrEmpty(taskId) || !TryGet(profile, catalog, itemInstanceId, out _, out _, out ExtractionInventoryContainerType from) ||
                IsTerminal(from) || from == ExtractionInventoryContainerType.WorldPickupInstance)
            {
                return false;
            }

            // Same two-step grid removal as a drop; the raid inventory may be null here, and then
            // only the grid Find returns is cleared.
            ExtractionProfileGrids.Find(profile, from, raidInventory)?.TryRemove(itemInstanceId);
            raidInventory?.SecureContainer?.TryRemove(itemInstanceId);
            // The item ends as Consumed, with subtype "task" and the task id as its location.
            if (!profile.Ownership.TryMove(itemInstanceId, from, ExtractionInventoryContainerType.Consumed, "task", taskId))
            {
                return false;
            }

            result = ExtractionItemLifecycleResult.Committed;
            return true;
        }

        private static bool TryGet(ExtractionProfileSaveData profile, IExtractionItemCatalog catalog, string itemInstanceId, out ExtractionItemInstance item, out ExtractionItemDefinition definition, out ExtractionInventoryContainerType container)
        {
            item = null;
            definition = null;
            container = default;
            if (profile == null || catalog == null)
            {
                return false;
            }

            // The item, its owning container and its definition must all be found.
            profile.EnsureInitialized();
            return profile.Items.TryGet(itemInstanceId, out item) &&
                   profile.Ownership.TryGetContainer(itemInstanceId, out container) &&
                   catalog.TryGetItemDefinition(item.DefinitionId, out definition);
        }

        private static bool TryPlaceInRaid(ExtractionProfileSaveData profile, ExtractionRaidInventoryState raidInventory, ExtractionItemInstance item, ExtractionItemDefinition definition, ExtractionInventoryContainerType from, ExtractionInventoryContainerType target)
        {
            ExtractionItemGrid grid = RaidGrid(raidInventory, target);
            // A target without a raid grid, a secure target the policy forbids, or a grid with no
            // free cell fails before anything changes.
            if (grid == null || (IsSecure(target) && !ExtractionItemActionPolicyService.CanPlaceInSecure(definition)) ||
                !grid.TryFindFreeSlotWithRotation(definition.Width, definition.Height, definition.CanRotate, out int x, out int y, out bool rotated) ||
                !grid.TryPlace(item, definition, x, y, rotated))
            {
                return false;
            }

            // Secured items stay owned as the secure container in a raid, as the raid start leaves
            // them and as settlement looks for them.
            if (profile.Ownership.TryMove(item.InstanceId, from, IsSecure(target) ? ExtractionInventoryContainerType.SecureContainer : target))
            {
                return true;
            }

            // The placement is removed again so the grid does not hold an item that ownership does
            // not place there.
            grid.TryRemove(item.InstanceId);
            return false;
        }

        private static ExtractionItemGrid RaidGrid(ExtractionRaidInventoryState raidInventory, ExtractionInventoryContainerType container)
        {
            // All three secure kinds, BaseSecureContainer included, map to the raid's secure grid.
            // The raid inventory must not be null, which every caller checks first.
            return IsSecure(container) ? raidInventory.SecureContainer
                : container == ExtractionInventoryContainerType.RaidBackpack ? raidInventory.RaidBackpack
                : null;
        }

        private static bool IsRaidCarried(ExtractionInventoryContainerType container)
        {
            // Because IsSecure includes BaseSecureContainer, an item owned there also counts as
            // raid carried.
            return container == ExtractionInventoryContainerType.RaidBackpack || IsSecure(container);
        }

        private static bool IsSecure(ExtractionInventoryContainerType container)
        {
            return container == ExtractionInventoryContainerType.SecureContainer ||
                   container == ExtractionInventoryContainerType.RaidSecureContainer ||
                   container == ExtractionInventoryContainerType.BaseSecureContainer;
        }

        private static bool IsTerminal(ExtractionInventoryContainerType container)
        {
            // These four kinds are terminal: items owned there are finished and can no longer be
            // destroyed or submitted.
            return container == ExtractionInventoryContainerType.Sold ||
                   container == ExtractionInventoryContainerType.Consumed ||
                   container == ExtractionInventoryContainerType.Destroyed ||
                   container == ExtractionInventoryContainerType.SettlementDestroyed;
        }
    }
}
