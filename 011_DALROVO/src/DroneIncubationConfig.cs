namespace DALROVO
{
    /// <summary>
    /// Fixed settings of drone part manufacturing (incubation).
    /// </summary>
    public static class DroneIncubationConfig
    {
        /// <summary>The one slot the incubation panel works with.</summary>
        public const string ManufacturingSlotId = "slot_0";
    }
}
