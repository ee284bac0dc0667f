namespace DALROVO
{
    /// <summary>
    /// A manufacturing slot read at one moment: valid only when the slot holds a blueprint the
    /// profile owns; default means an empty or unknown slot.
    /// </summary>
    public readonly struct DroneIncubationSlotView
    {
        public readonly DroneIncubationSlotSaveData Slot;
        public readonly DroneBlueprintSaveData Blueprint;
        /// <summary>0..1.</summary>
        public readonly float Progress;
        public readonly float RemainingSeconds;

        public DroneIncubationSlotView(DroneIncubationSlotSaveData slot, DroneBlueprintSaveData blueprint, float progress, float remainingSeconds)
        {
            Slot = slot;
            Blueprint = blueprint;
            Progress = progress;
            RemainingSeconds = remainingSeconds;
        }

        public bool IsValid => Slot != null && Blueprint != null;
        public bool IsComplete => IsValid && Progress >= 1f;
    }
}
