using System;

namespace DALROVO
{
    /// <summary>
    /// One manufacturing slot that holds a blueprint: when manufacturing started (UTC ticks) and
    /// the seconds of acceleration granted since.
    /// </summary>
    [Serializable]
    public class DroneIncubationSlotSaveData
    {
        public string SlotId = "";
        public string BlueprintId = "";
        public long StartedAtUtcTicks;
        public int AccelerationSeconds;
    }
}
