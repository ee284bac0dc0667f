using System;

namespace DALROVO
{
    /// <summary>
    /// One owned drone in the stable profile: a unique instance id and the DroneDataSO id it was
    /// built from.
    /// </summary>
    [Serializable]
    public class DroneInstanceSaveData
    {
        public string InstanceId = "";
        public string BaseDroneId = "";

        /// <summary>
        /// A fresh, unmodified instance of the drone; its instance id is the drone id itself, so
        /// repeated calls describe the same base build.
        /// </summary>
        public static DroneInstanceSaveData CreateBaseState(string droneId)
        {
            return new DroneInstanceSaveData
            {
                InstanceId = droneId ?? "",
                BaseDroneId = droneId ?? ""
            };
        }
    }
}
