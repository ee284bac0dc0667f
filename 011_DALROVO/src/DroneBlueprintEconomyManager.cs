using System;
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Grants part blueprints into the stable drone profile.
    /// </summary>
    public static class DroneBlueprintEconomyManager
    {
        /// <summary>
        /// Adds count new blueprints of the given data id and saves; returns the blueprints added,
        /// none when the id is unknown to the drone config or count is not positive.
        /// </summary>
        public static IReadOnlyList<DroneBlueprintSaveData> GrantBlueprintReward(
            string blueprintDataId, int count, DroneBlueprintRewardSource source)
        {
            DroneConfig config = POBAssets.DroneConfig;
            if (count <= 0 || config == null || !config.TryGetBlueprint(blueprintDataId, out DroneBlueprintDataSO data))
                return Array.Empty<DroneBlueprintSaveData>();

            DroneStableSaveData profile = DroneSelectionManager.LoadProfile();
            var granted = new List<DroneBlueprintSaveData>(count);
            for (int i = 0; i < count; i++)
            {
                var blueprint = new DroneBlueprintSaveData
                {
                    BlueprintId = Guid.NewGuid().ToString("N"),
                    BlueprintDataId = data.Id
                };
                profile.Blueprints.Add(blueprint);
                granted.Add(blueprint);
            }

            DroneSelectionManager.SaveProfile(profile);
            Debug.Log($"[Drone Manufacturing] {source} granted {granted.Count} x {data.Id}");
            return granted;
        }
    }
}
