/*
 * Equips and unequips drone part instances in a drone stable save profile, where selections map a
 * drone id to a map from slot id to part instance id. Each string-only method loads the profile,
 * applies the change through the overload that takes a profile, and saves it and refreshes the
 * runtime grant only on success. The profile overloads only change the object passed in, so
 * several changes can be made before a single save. Equipping requires a selectable drone, an
 * inventory instance whose part definition exists and is unlocked, no other slot holding that
 * instance, and the slot's allowed mods listing the part definition.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DALROVO
{
    public static class DronePartInventoryManager
    {
        /// <summary>
        /// A rejected equip returns before SaveProfile, so the stored profile is left as it was.
        /// </summary>
        public static bool TryEquipPart(string droneId, string slotId, string partInstanceId)
        {
            DroneConfig config = POBAssets.DroneConfig;
            DroneStableSaveData profile = DroneSelectionManager.LoadProfile();
            if (!TryEquipPart(profile, config, droneId, slotId, partInstanceId))
            {
                return false;
            }

            DroneSelectionManager.SaveProfile(profile);
            DroneSelectionManager.RefreshRuntimeGrantIfPlayerExists();
            return true;
        }

        public static bool TryEquipPart(DroneStableSaveData profile, DroneConfig config, string droneId, string slotId, string partInstanceId)
        {
            // Checks run from cheapest to most expensive, and any failure returns false without
            // changing the profile, apart from the empty collections EnsureCollections may add.
            if (profile == null || config == null || string.IsNullOrWhiteSpace(droneId) || string.IsNullOrWhiteSpace(slotId) || string.IsNullOrWhiteSpace(partInstanceId))
            {
                return false;
            }

            EnsureCollections(profile);
            if (!DroneSelectionManager.CanSelectDrone(config, droneId))
            {
                return false;
            }

            DronePartInstanceSaveData partInstance = FindPart(profile, partInstanceId);
            if (partInstance == null || !config.TryGetPart(partInstance.PartDataId, out DroneModDataSO partData) || !partData.IsUnlocked)
            {
                return false;
            }

            // Excluding this drone and slot lets a part be re-equipped into the slot it already
            // fills. The same instance held by any other slot of any drone is rejected.
            if (IsPartEquipped(profile, partInstanceId, droneId, slotId))
            {
                return false;
            }

            if (!IsAllowedInSlot(config, droneId, slotId, partInstance.PartDataId))
            {
                return false;
            }

            // Overwrites any instance the slot held before. The replaced instance becomes
            // unequipped but stays in PartInventory.
            GetOrCreateDroneSelections(profile, droneId)[slotId] = partInstanceId;
            return true;
        }

        public static bool TryUnequipPart(string droneId, string slotId)
        {
            DroneStableSaveData profile = DroneSelectionManager.LoadProfile();
            if (!TryUnequipPart(profile, droneId, slotId))
            {
                return false;
            }

            DroneSelectionManager.SaveProfile(profile);
            DroneSelectionManager.RefreshRuntimeGrantIfPlayerExists();
            return true;
        }

        public static bool TryUnequipPart(DroneStableSaveData profile, string droneId, string slotId)
        {
            if (profile == null || string.IsNullOrWhiteSpace(droneId) || string.IsNullOrWhiteSpace(slotId))
            {
                return false;
            }

            EnsureCollections(profile);
            if (!profile.SelectedPartsByDroneAndSlot.TryGetValue(droneId, out Dictionary<string, string> selections))
            {
                return false;
            }

            // Dictionary.Remove returns false when the slot had no selection, so unequipping an
            // empty slot reports failure and nothing is saved.
            return selections.Remove(slotId);
        }

        public static bool TryGetEquippedPart(
            DroneStableSaveData profile,
            string droneId,
            string slotId,
            out DronePartInstanceSaveData part)
        {
            part = null;
            if (profile == null || string.IsNullOrWhiteSpace(droneId) || string.IsNullOrWhiteSpace(slotId))
            {
                return false;
            }

            EnsureCollections(profile);
            if (!profile.SelectedPartsByDroneAndSlot.TryGetValue(droneId, out Dictionary<string, string> selections))
            {
                return false;
            }

            // The assignment inside the condition sets part only after the slot lookup succeeds. A
            // slot that points at an instance id no longer in inventory returns false with part
            // left null.
            return selections.TryGetValue(slotId, out string partInstanceId) &&
                   !string.IsNullOrWhiteSpace(partInstanceId) &&
                   (part = FindPart(profile, partInstanceId)) != null;
        }

        public static bool IsPartAllowedInSlot(
            DroneStableSaveData profile,
            DroneConfig config,
            string droneId,
            string slotId)
        {
            // Re-checks an equipped part against the current config, for example after a slot's
            // allowed mods change. Unlike TryEquipPart, it does not require the part definition to
            // be unlocked.
            return TryGetEquippedPart(profile, droneId, slotId, out DronePartInstanceSaveData part) &&
                   part != null &&
                   config != null &&
                   config.TryGetPart(part.PartDataId, out DroneModDataSO data) &&
                   data != null &&
                   IsAllowedInSlot(config, droneId, slotId, part.PartDataId);
        }

        public static IReadOnlyList<DronePartInstanceSaveData> GetAvailablePartsForSlot(
            DroneStableSaveData profile,
            DroneConfig config,
            string droneId,
            DroneModSlotData slot)
        {
            if (profile == null || config == null || string.IsNullOrWhiteSpace(droneId) || slot == null)
            {
                return Array.Empty<DronePartInstanceSaveData>();
            }

            EnsureCollections(profile);
            // The part already in this slot stays listed, while parts equipped in other slots are
            // dropped. Sorting puts the highest quality first, then orders by part data id and
            // then instance id using ordinal comparison. For qualities 5, 3 and 5, both fives come
            // first, ordered by their ids.
            return profile.PartInventory
                .Where(part => part != null &&
                               !IsPartEquipped(profile, part.PartInstanceId, droneId, slot.SlotId) &&
                               IsAllowedInSlot(config, droneId, slot.SlotId, part.PartDataId))
                .OrderByDescending(part => part.Quality)
                .ThenBy(part => part.PartDataId, StringComparer.Ordinal)
                .ThenBy(part => part.PartInstanceId, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Replaces null collections, as found in new or deserialized profiles, so the lookups that
        /// follow need no null checks. The change is persisted only if a caller saves the profile.
        /// </summary>
        private static void EnsureCollections(DroneStableSaveData profile)
        {
            if (profile.PartInventory == null)
            {
                profile.PartInventory = new List<DronePartInstanceSaveData>();
            }

            if (profile.SelectedPartsByDroneAndSlot == null)
            {
                profile.SelectedPartsByDroneAndSlot = new Dictionary<string, Dictionary<string, string>>();
            }
        }

        private static Dictionary<string, string> GetOrCreateDroneSelections(DroneStableSaveData profile, string droneId)
        {
            // Replaces a drone entry that is present but null, as well as a missing one.
            if (!profile.SelectedPartsByDroneAndSlot.TryGetValue(droneId, out Dictionary<string, string> selections) || selections == null)
            {
                selections = new Dictionary<string, string>();
                profile.SelectedPartsByDroneAndSlot[droneId] = selections;
            }

            return selections;
        }

        private static DronePartInstanceSaveData FindPart(DroneStableSaveData profile, string partInstanceId)
        {
            List<DronePartInstanceSaveData> inventory = profile.PartInventory;
            // Linear search that returns the first match, so duplicate instance ids resolve to the
            // earliest entry in inventory.
            return inventory?.FirstOrDefault(part => part != null && part.PartInstanceId == partInstanceId);
        }

        private static bool IsPartEquipped(DroneStableSaveData profile, string partInstanceId, string exceptDroneId = "", string exceptSlotId = "")
        {
            if (profile.SelectedPartsByDroneAndSlot == null || string.IsNullOrWhiteSpace(partInstanceId))
            {
                return false;
            }

            foreach (KeyValuePair<string, Dictionary<string, string>> droneSelections in profile.SelectedPartsByDroneAndSlot)
            {
                if (droneSelections.Value == null)
                {
                    continue;
                }

                foreach (KeyValuePair<string, string> slotSelection in droneSelections.Value)
                {
                    // Skips only the single slot whose drone id and slot id both match the except
                    // pair, so that slot's own selection does not count as equipped elsewhere.
                    if (droneSelections.Key == exceptDroneId && slotSelection.Key == exceptSlotId)
                    {
                        continue;
                    }

                    if (slotSelection.Value == partInstanceId)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static bool IsAllowedInSlot(DroneConfig config, string droneId, string slotId, string partDataId)
        {
            if (!config.TryGetDrone(droneId, out DroneDataSO drone) || drone.ModSlots == null)
            {
                return false;
            }

            foreach (DroneModSlotData slot in drone.ModSlots)
            {
                // Only the first slot with a matching id decides the result; later slots with the
                // same id are never read.
                if (slot == null || slot.SlotId != slotId || slot.AllowedMods == null)
                {
                    continue;
                }

                // The implicit bool test on each allowed mod drops null or destroyed Unity object
                // references before the id is compared.
                return slot.AllowedMods.Any(part => part && part.Id == partDataId);
            }

            return false;
        }
    }
}
