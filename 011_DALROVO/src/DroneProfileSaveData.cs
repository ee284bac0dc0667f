/*
 * Two read-only pairings of a saved drone instance with its drone asset. IsValid needs both parts,
 * and the string accessors return empty text instead of throwing when a part is missing.
 */
using UnityEngine;

namespace DALROVO
{
    public readonly struct DroneInstanceView
    {
        public readonly DroneInstanceSaveData Instance;
        public readonly DroneDataSO Drone;

        public DroneInstanceView(DroneInstanceSaveData instance, DroneDataSO drone)
        {
            Instance = instance;
            Drone = drone;
        }

        public bool IsValid => Instance != null && Drone != null;
        public string InstanceId => Instance?.InstanceId ?? "";
        public string BaseDroneId => Instance?.BaseDroneId ?? "";
        public string DisplayName => Drone == null ? "" : Drone.DisplayName;
    }

    /// <summary>
    /// A default-constructed value has both fields null, so default(DroneSelectedBuild) reads as
    /// invalid; DroneSelectionManager returns it to mean no drone is in effect.
    /// </summary>
    public readonly struct DroneSelectedBuild
    {
        public readonly DroneInstanceSaveData Instance;
        public readonly DroneDataSO Drone;

        public DroneSelectedBuild(DroneInstanceSaveData instance, DroneDataSO drone)
        {
            Instance = instance;
            Drone = drone;
        }

        public bool IsValid => Instance != null && Drone != null;
        public string InstanceId => Instance?.InstanceId ?? "";
    }

}
