/*
 * Equipment changes use the raid inventory's equipment state when a raid is active and a raid
 * inventory is given, and the profile's state otherwise. TryEquip checks the item and its slot
 * type, clears an occupied slot by sending its item back through TryReturn, then moves ownership
 * and adds a slot record. TryUnequip clears a slot the same way and records its own receipt on the
 * profile. TryReturn places an item in the first free cell of the destination grid when there is
 * one, and removes that placement again if the ownership move fails. TryResolveTargetGrid,
 * TryResolveRuntimeSlotTarget and BuildTemporarySlotId are not called by the other methods here.
 */
using System;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Equips and unequips items: in a raid the raid inventory's equipment, at the base the
    /// profile's. Equipping checks the item's slot type, returns a displaced item to where the new
    /// one came from, and records the effect receipt; unequipping frees the slot and puts the
    /// item in the given place (the raid backpack's first free cell in a raid, the stash at the
    /// base). Receipts make replays harmless.
    /// </summary>
    public static class ExtractionEquipmentTransactionService
    {
        /// <summary>
        /// Prefix for the ids built by BuildTemporarySlotId.
        /// </summary>
        private const string TemporarySlotPrefix = "equip-lift:";

        /// <summary>
        /// Resolves the grid for a container: the raid grid when raid is true, the profile grid
        /// otherwise.
        /// </summary>
        public static bool TryResolveTargetGrid(ExtractionProfileSaveData profile, bool raid, ExtractionInventoryContainerType container, out ExtractionItemGrid grid)
        {
            grid = null;
            if (profile == null)
            {
                return false;
            }

            // Equipment containers have no grid, so this returns true with grid still null;
            // callers must treat a null grid as success here.
            if (IsEquipment(container))
            {
                return true;
            }

            grid = raid ? RaidGrid(profile.ActiveRaidInventory, container) : ExtractionProfileGrids.Find(profile, container);
            return grid != null;
        }

        public static bool TryResolveRuntimeSlotTarget(string slotId, ExtractionEquipmentSlotType slotType, out string runtimeSlotId)
        {
            // The slot id passes through unchanged only when it is not blank and the slot type is
            // not None; for example a valid id with type None gives null and false.
            runtimeSlotId = string.IsNullOrWhiteSpace(slotId) || slotType == ExtractionEquipmentSlotType.None ? null : slotId;
            return runtimeSlotId != null;
        }

        public static string BuildTemporarySlotId(string operationId, string itemInstanceId)
        {
            // For example, operation "op1" and item "item7" give "equip-lift:op1:item7".
            return TemporarySlotPrefix + operationId + ":" + itemInstanceId;
        }

        public static bool TryEquip(
            ExtractionProfileSaveData profile,
            ExtractionRaidInventoryState raidInventory,
            IExtractionItemCatalog catalog,
            string itemInstanceId,
            ExtractionInventoryContainerType originalContainer,
            string sourceScopeId,
            string slotId,
            ExtractionEquipmentSlotType slotType,
            string receiptId,
            out string displacedItemInstanceId,
            out ExtractionEquipmentTransactionResult result)
        {
            displacedItemInstanceId = null;
            result = ExtractionEquipmentTransactionResult.InPlace;
            // Raid mode needs both an active raid and a raid inventory; without the raid inventory
            // the profile's equipment is used even during a raid.
            bool raid = profile?.ActiveRaid != null && raidInventory != null;
            ExtractionEquipmentState equipment = raid ? raidInventory.Equipment : profile?.Equipment;
            // Equipment is null whenever the profile is null, so this first test also guards the
            // later uses of profile in the same condition.
            if (equipment == null || catalog == null || string.IsNullOrEmpty(receiptId) ||
                !profile.Items.TryGet(itemInstanceId, out ExtractionItemInstance item) ||
                !catalog.TryGetItemDefinition(item.DefinitionId, out ExtractionItemDefinition definition) ||
                !ExtractionItemActionPolicyService.CanEquip(definition) ||
                !SlotTypesMatch(ExtractionItemActionPolicyService.GetPolicy(definition).EquipmentSlotType, slotType))
            {
                return false;
            }

            // Only the first slot record with this id is used; null means the slot is empty.
            ExtractionEquipmentSlotState slot = equipment.Slots.Find(s => s != null && s.SlotId == slotId);
            // Equipping the item that already fills this slot succeeds with result InPlace and
            // records no receipt.
            if (slot?.ItemInstanceId == itemInstanceId)
            {
                return true;
            }

            ExtractionInventoryContainerType equippedContainer = raid ? ExtractionInventoryContainerType.ActiveRaidEquipment : ExtractionInventoryContainerType.BaseEquipment;
            if (slot != null && !string.IsNullOrEmpty(slot.ItemInstanceId))
            {
                // The displaced item goes back to the container the new item came from. If it
                // cannot be placed there, the equip fails before any slot or receipt changes.
                if (!TryReturn(profile, raidInventory, catalog, slot.ItemInstanceId, originalContainer, raid))
                {
                    return false;
                }

                displacedItemInstanceId = slot.ItemInstanceId;
                // The old slot's effect receipt and record are dropped, so the record added below
                // is the only one for this slot id.
                equipment.AppliedReceiptIds.Remove(slot.EffectReceiptId);
                equipment.Slots.Remove(slot);
            }

            // The item's current container is passed as the source of the ownership move. The slot
            // id becomes the location id and the source scope the subtype.
            profile.Ownership.TryGetContainer(itemInstanceId, out ExtractionInventoryContainerType current);
            if (!profile.Ownership.TryMove(itemInstanceId, current, equippedContainer, sourceScopeId, slotId))
            {
                return false;
            }

            // The receipt is stored both as the slot's effect receipt and in AppliedReceiptIds.
            // Both are removed together when the slot is later cleared.
            equipment.Slots.Add(new ExtractionEquipmentSlotState(slotId, itemInstanceId, receiptId));
            equipment.AppliedReceiptIds.Add(receiptId);
            result = ExtractionEquipmentTransactionResult.Committed;
            return true;
        }

        /// <summary>
        /// Unequip first checks whether the receipt was already used, then empties the slot through
        /// TryReturn.
        /// </summary>
        public static bool TryUnequip(
            ExtractionProfileSaveData profile,
            ExtractionRaidInventoryState raidInventory,
            IExtractionItemCatalog catalog,
            string locationSubtype,
            string slotId,
            ExtractionInventoryContainerType destination,
            string receiptId,
            out string itemInstanceId,
            out ExtractionEquipmentTransactionResult result)
        {
            itemInstanceId = null;
            result = ExtractionEquipmentTransactionResult.PreconditionFail;
            if (profile == null || catalog == null || string.IsNullOrEmpty(receiptId))
            {
                return false;
            }

            // The profile is initialized before ItemActionReceiptIds is read.
            profile.EnsureInitialized();
            // A receipt that was already recorded returns true with result Replay and changes
            // nothing.
            if (profile.ItemActionReceiptIds.Contains(receiptId))
            {
                result = ExtractionEquipmentTransactionResult.Replay;
                return true;
            }

            bool raid = profile.ActiveRaid != null && raidInventory != null;
            ExtractionEquipmentState equipment = raid ? raidInventory.Equipment : profile.Equipment;
            // A missing equipment state or an unknown slot id gives a null slot, so the call fails
            // with PreconditionFail.
            ExtractionEquipmentSlotState slot = equipment?.Slots.Find(s => s != null && s.SlotId == slotId);
            // At the base the caller names the equipment the item leaves; the item goes to the stash.
            if (slot == null || string.IsNullOrEmpty(slot.ItemInstanceId) ||
                !TryReturn(profile, raidInventory, catalog, slot.ItemInstanceId, IsEquipment(destination) ? ExtractionInventoryContainerType.Stash : destination, raid, locationSubtype))
            {
                return false;
            }

            // The item id is read before the slot record is removed.
            itemInstanceId = slot.ItemInstanceId;
            equipment.AppliedReceiptIds.Remove(slot.EffectReceiptId);
            equipment.Slots.Remove(slot);
            // The receipt is recorded only after the commit, so a failed unequip can be retried
            // with the same receipt.
            profile.ItemActionReceiptIds.Add(receiptId);
            result = ExtractionEquipmentTransactionResult.Committed;
            return true;
        }

        /// <summary>
        /// Moves an equipped item to a place: into the first free cell when that place has a grid.
        /// </summary>
        private static bool TryReturn(ExtractionProfileSaveData profile, ExtractionRaidInventoryState raidInventory, IExtractionItemCatalog catalog, string itemInstanceId, ExtractionInventoryContainerType destination, bool raid, string locationSubtype = null)
        {
            // The item, its definition and its current owning container must all be found before
            // anything moves.
            if (!profile.Items.TryGet(itemInstanceId, out ExtractionItemInstance item) ||
                !catalog.TryGetItemDefinition(item.DefinitionId, out ExtractionItemDefinition definition) ||
                !profile.Ownership.TryGetContainer(itemInstanceId, out ExtractionInventoryContainerType current))
            {
                return false;
            }

            // The destination has no grid if it is an equipment kind. In a raid it also has none
            // unless it is the backpack or a secure container, and then the item is moved by
            // ownership alone.
            ExtractionItemGrid grid = IsEquipment(destination) ? null : raid ? RaidGrid(raidInventory, destination) : ExtractionProfileGrids.Find(profile, destination);
            // Tries the item's own size and, if it can rotate, the rotated one. Fails without
            // changes when there is no room.
            if (grid != null &&
                !(grid.TryFindFreeSlotWithRotation(definition.Width, definition.Height, definition.CanRotate, out int x, out int y, out bool rotated) &&
                  grid.TryPlace(item, definition, x, y, rotated)))
            {
                return false;
            }

            // The location subtype is passed only when no grid took the item.
            if (profile.Ownership.TryMove(itemInstanceId, current, destination, grid == null ? locationSubtype : null))
            {
                return true;
            }

            // Removing the new placement keeps the grid in step with ownership after a failed
            // move.
            grid?.TryRemove(itemInstanceId);
            return false;
        }

        private static ExtractionItemGrid RaidGrid(ExtractionRaidInventoryState raidInventory, ExtractionInventoryContainerType container)
        {
            if (raidInventory == null)
            {
                return null;
            }

            // Both secure container kinds map to the raid inventory's single secure grid.
            return container == ExtractionInventoryContainerType.RaidBackpack ? raidInventory.RaidBackpack
                : container == ExtractionInventoryContainerType.SecureContainer || container == ExtractionInventoryContainerType.RaidSecureContainer ? raidInventory.SecureContainer
                : null;
        }

        /// <summary>
        /// These seven container kinds count as equipment; none of them is backed by a grid.
        /// </summary>
        private static bool IsEquipment(ExtractionInventoryContainerType container)
        {
            return container == ExtractionInventoryContainerType.Equipment ||
                   container == ExtractionInventoryContainerType.EquipmentSlot ||
                   container == ExtractionInventoryContainerType.BaseEquipment ||
                   container == ExtractionInventoryContainerType.BaseEquipmentSlot ||
                   container == ExtractionInventoryContainerType.Equipped ||
                   container == ExtractionInventoryContainerType.RaidEquipment ||
                   container == ExtractionInventoryContainerType.ActiveRaidEquipment;
        }

        /// <summary>
        /// A weapon slot takes weapons and primary weapons alike; other slots take their own type.
        /// </summary>
        private static bool SlotTypesMatch(ExtractionEquipmentSlotType itemSlot, ExtractionEquipmentSlotType slot)
        {
            bool weapons = (itemSlot == ExtractionEquipmentSlotType.Weapon || itemSlot == ExtractionEquipmentSlotType.PrimaryWeapon) &&
                           (slot == ExtractionEquipmentSlotType.Weapon || slot == ExtractionEquipmentSlotType.PrimaryWeapon);
            // None never matches, even against None, so an item or slot without a type cannot take
            // part in an equip.
            return weapons || (itemSlot == slot && slot != ExtractionEquipmentSlotType.None);
        }
    }
}
