using System;
using System.Collections.Generic;

namespace DALROVO
{
    /// <summary>
    /// The persistent drone profile, saved under SaveUtilities.DroneStableSaveKey: the selected
    /// drone, owned drones, part inventory, per-drone part and talent picks, blueprints,
    /// manufacturing slots and discovered fusion recipes. Older saves may load with collections
    /// null; DroneSelectionManager fills them in.
    /// </summary>
    [Serializable]
    public class DroneStableSaveData
    {
        /// <summary>
        /// "" means no choice was saved (fallback); DroneSelectionManager.NoDroneSelectionId means
        /// no drone by choice.
        /// </summary>
        public string SelectedDroneId = "";
        public List<DroneInstanceSaveData> OwnedDrones = new List<DroneInstanceSaveData>();
        public List<DronePartInstanceSaveData> PartInventory = new List<DronePartInstanceSaveData>();
        /// <summary>drone id → slot id → part instance id.</summary>
        public Dictionary<string, Dictionary<string, string>> SelectedPartsByDroneAndSlot = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>drone id → tier id → talent id.</summary>
        public Dictionary<string, Dictionary<string, string>> SelectedTalentsByDroneAndTier = new Dictionary<string, Dictionary<string, string>>();
        public List<DroneBlueprintSaveData> Blueprints = new List<DroneBlueprintSaveData>();
        public List<DroneIncubationSlotSaveData> IncubationSlots = new List<DroneIncubationSlotSaveData>();
        public List<string> DiscoveredFusionRecipes = new List<string>();

        public static DroneStableSaveData DefaultData()
        {
            return new DroneStableSaveData();
        }
    }
}
