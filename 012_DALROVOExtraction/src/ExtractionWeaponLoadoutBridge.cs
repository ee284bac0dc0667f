/*
 * Gives the player a temporary starter weapon for a raid and takes it back later, keeping the
 * state of one grant in static fields. A grant either defers to the equipment effect registry when
 * a weapon slot is equipped, or, in the demo runtime only, equips the active map's starter weapon.
 * In that second case it clones whatever weapon of the same type it displaces and subscribes to
 * that weapon type's removal event on the player core. While subscribed, a removal sends the
 * weapon's item into the raid backpack. Reclaim unsubscribes first, then removes the weapon,
 * restores the snapshot and clears the state, which allows the next grant.
 */
using System;
using System.Collections.Generic;
using DALROVO.CoreSystem;
using DALROVO.Weapons;
using UnityEngine;

namespace DALROVO.Extraction
{
    /// <summary>
    /// 将 POB-local 本局起手武器快照与当前 POB 近战武器进行隔离授予、归还和回源回收。
    /// </summary>
    public static class ExtractionWeaponLoadoutBridge
    {
        /// <summary>
        /// One adapter instance is shared by every return-to-backpack pickup request.
        /// </summary>
        private static readonly ExtractionCatalogPickupAdapter PickupAdapter = new ExtractionCatalogPickupAdapter();

        /// <summary>
        /// These four fields describe the single outstanding grant. hasGrantedWeapon gates both a
        /// new grant and a reclaim.
        /// </summary>
        private static bool hasGrantedWeapon;
        private static WeaponType grantedWeaponType;
        private static string grantedDefinitionId;
        private static WeaponStatus previousWeaponStatus;

        internal static bool HasGrantedWeaponForTests => hasGrantedWeapon;

        /// <summary>
        /// When set, ResolveCore calls this instead of reading Player.Instance.
        /// </summary>
        internal static Func<Core> ResolveCoreForTests;

        /// <summary>
        /// SubsystemRegistration runs when play mode starts, before any scene loads. Static grant
        /// state from a previous play session therefore does not survive when domain reload is
        /// turned off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticState()
        {
            ClearGrantedWeaponState();
        }

        internal static void ClearForTests()
        {
            ClearGrantedWeaponState();
            ResolveCoreForTests = null;
        }

        public static bool TryGrantRaidStarterWeapon(ExtractionRuntimeService service)
        {
            // A second grant is refused until TryReclaimGrantedWeapon clears the flag.
            if (hasGrantedWeapon)
                return false;
            if (!ExtractionFeatureSwitch.Enabled || service == null)
                return false;

            // If any weapon slot holds resolved equipment, the effect registry configures
            // the player — never overlay/replace it with the demo starter weapon.
            var equipmentViews = new List<ExtractionEquipmentSlotView>();
            // The "weapon" prefix matches both weapon slot ids, weapon-primary and
            // weapon-secondary. This path records no grant state, so a later reclaim returns
            // without doing anything.
            if (service.TryGetEquipmentViews(equipmentViews)
                && equipmentViews.Exists(slot => slot.SlotId.StartsWith("weapon", StringComparison.OrdinalIgnoreCase)))
            {
                return ExtractionEquipmentEffectRegistry.TryApplyCurrentEquipment(null);
            }

            if (!ExtractionRuntimeContext.IsDemoRuntime)
                return false;

            if (!service.TryGetActiveRaidMap(out var map) || map == null)
                return false;

            var definitionId = map.StarterWeaponDefinitionId;
            if (string.IsNullOrEmpty(definitionId))
                return false;

            if (!TryResolveWeaponData(definitionId, out var weaponData))
            {
                Debug.LogWarning($"[Extraction] Starter weapon '{definitionId}' could not be resolved to a loaded WeaponDataSO.");
                return false;
            }

            Core core = ResolveCore();
            WeaponInventory inventory = TryGetWeaponInventory(core);
            if (inventory == null)
                return false;

            // The weapon already held in the same WeaponType slot is cloned so reclaim can put it
            // back. The snapshot stays null when that slot was empty.
            inventory.CurrentStatus.TryGetValue(weaponData.WeaponType, out var existingRuntime);
            previousWeaponStatus = existingRuntime?.Clone();

            var status = new WeaponStatus();
            status.SetData(weaponData);
            inventory.EquipTemporaryWeapon(status);

            grantedWeaponType = weaponData.WeaponType;
            grantedDefinitionId = map.StarterWeaponDefinitionId;
            hasGrantedWeapon = true;

            // The subscription is keyed on this core and weapon type, so only removals of that
            // type from this player's inventory reach the handler.
            SubjectEvent<AfterRemoveWeaponEvent, (Core, WeaponType), WeaponStatus>
                .Register((core, grantedWeaponType), HandleGrantedWeaponRemoved);

            return true;
        }

        public static void TryReclaimGrantedWeapon()
        {
            if (!hasGrantedWeapon)
                return;

            Core core = ResolveCore();
            WeaponInventory inventory = TryGetWeaponInventory(core);

            // The handler is unregistered before the removal below, which raises the event and
            // would send the weapon being taken back to the raid backpack. With no core it cannot
            // be unregistered here, but the state is still cleared.
            if (core != null)
            {
                // Unregistering needs the same (core, type) key that was used to register.
                SubjectEvent<AfterRemoveWeaponEvent, (Core, WeaponType), WeaponStatus>
                    .Unregister((core, grantedWeaponType), HandleGrantedWeaponRemoved);
            }

            // Always detach slot-runtime registration (prunes the live attack target).
            inventory?.TryRemoveWeapon(grantedWeaponType);
            // Restore the previous weapon only when there was one; do NOT synthesize an
            // empty placeholder, or a WeaponStatus with WeaponData==null flows through
            // WeaponSlotRuntime.Equip into combat attack lookups → NRE.
            if (previousWeaponStatus != null)
                inventory?.RestoreTemporaryWeapon(previousWeaponStatus);

            ClearGrantedWeaponState();
        }

        private static WeaponInventory TryGetWeaponInventory(Core core)
        {
            if (core == null)
                return null;
            var playerInventory = core.GetCoreComponent<PlayerInventory>();
            return playerInventory != null ? playerInventory.WeaponInventory : null;
        }

        /// <summary>
        /// Every early return leaves the removed weapon out of the backpack, and the failing cases
        /// log a warning. Exceptions are caught and logged so they do not propagate out of the
        /// event callback.
        /// </summary>
        private static void HandleGrantedWeaponRemoved(WeaponStatus removedStatus)
        {
            try
            {
                if (removedStatus?.WeaponData == null)
                    return;

                if (!ExtractionRuntimeContext.TryGetService(out var service) || service == null)
                    return;
                if (service.CurrentInventory?.RaidBackpack == null)
                    return;

                // The cast expects WeaponData to be a POBItemDataSO. Any other type throws, and
                // the catch below logs it.
                var definitionId = ((POBItemDataSO)removedStatus.WeaponData).ID;
                if (!service.TryGetItemDefinition(definitionId, out var definition) || definition == null)
                {
                    Debug.LogWarning($"[Extraction] Weapon '{definitionId}' has no matching ExtractionItemDefinition; it will be lost instead of returned to the RaidBackpack.");
                    return;
                }

                // The item definition's width, height and CanRotate flag choose the slot, and the
                // result may be a rotated placement.
                if (!TryFindFreeSlotWithRotation(service.CurrentInventory.RaidBackpack, definition, out int x, out int y, out bool rotated))
                {
                    Debug.LogWarning("[Extraction] RaidBackpack has no free slot for the returned weapon; it will be lost.");
                    return;
                }

                if (!service.TryGetActiveRaidId(out var raidId))
                    return;
                // The receipt id is built from a fixed operation tag, the raid id and the
                // definition id. The request asks for a quantity of 1.
                var request = new ExtractionPickupAdapterRequest(
                    ExtractionReceiptId.Create(
                        ExtractionOperationId.Create("raid.starter-weapon.return", raidId, definitionId),
                        "item-instance"),
                    definitionId,
                    1,
                    false,
                    "WeaponLoadout",
                    definitionId);
                if (!service.TryPickupAdaptedItem(request, PickupAdapter, ExtractionPickupTarget.RaidBackpack, x, y, rotated))
                {
                    Debug.LogWarning($"[Extraction] Failed to return weapon '{definitionId}' to the RaidBackpack; it will be lost.");
                }
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        private static bool TryFindFreeSlotWithRotation(
            ExtractionItemGrid grid,
            ExtractionItemDefinition definition,
            out int x,
            out int y,
            out bool rotated)
        {
            return grid.TryFindFreeSlotWithRotation(definition.Width, definition.Height, definition.CanRotate, out x, out y, out rotated);
        }

        private static bool TryResolveWeaponData(string definitionId, out WeaponDataSO weaponData)
        {
            // The loaded-data provider is tried first, then the weapon config table. The trailing
            // `&& weaponData` uses Unity's object truth test, so a destroyed asset counts as not
            // found.
            if (WeaponDataProvider.TryGetLoaded(definitionId, out weaponData) && weaponData)
                return true;

            var config = POBAssets.WeaponConfig;
            if (config != null && config.AllWeaponData.TryGetValue(definitionId, out weaponData) && weaponData)
                return true;

            weaponData = null;
            return false;
        }

        private static Core ResolveCore()
        {
            if (ResolveCoreForTests != null)
                return ResolveCoreForTests();
            // Uses Unity's object truth test, so a destroyed player instance yields no core.
            if (!Player.Instance)
                return null;
            return Player.Instance.Core;
        }

        private static void ClearGrantedWeaponState()
        {
            hasGrantedWeapon = false;
            // Resets the type to the enum's zero value; the value has no meaning while
            // hasGrantedWeapon is false.
            grantedWeaponType = 0;
            grantedDefinitionId = null;
            previousWeaponStatus = null;
        }
    }
}
