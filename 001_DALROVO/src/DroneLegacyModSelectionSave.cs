/*
 * A serializable record of three strings: drone, slot and mod ids.
 */
using System;

namespace DALROVO
{
    [Serializable]
    public struct DroneLegacyModSelectionSave
    {
        public string DroneId;
        public string SlotId;
        public string ModId;
    }
}
