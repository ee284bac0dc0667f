using System;

namespace DALROVO
{
    /// <summary>
    /// The older drone choice, saved under SaveUtilities.DroneSelectionKey before the stable
    /// profile; read only to migrate the choice.
    /// </summary>
    [Serializable]
    public class DroneLegacySelectionProfile
    {
        public string SelectedDroneId = "";

        public static DroneLegacySelectionProfile DefaultData()
        {
            return new DroneLegacySelectionProfile();
        }
    }
}
