namespace DALROVO.CoreSystem
{
    /// <summary>
    /// A relic added to or removed from an inventory, and why. A bare relic converts to a
    /// play-time change.
    /// </summary>
    public readonly struct RelicMutationContext
    {
        public RelicMutationContext(RelicDataSO relicData, RelicMutationReason reason = RelicMutationReason.Runtime)
        {
            RelicData = relicData;
            Reason = reason;
        }

        public RelicDataSO RelicData { get; }
        public RelicMutationReason Reason { get; }

        public bool IsRestore => Reason == RelicMutationReason.Restore;

        /// <summary>
        /// Restoring saved relics, and swapping one relic for another, may not be refused by the
        /// slot limit; only fresh pickups are.
        /// </summary>
        public bool IgnoresLimit => Reason is RelicMutationReason.Restore or RelicMutationReason.Replacement or RelicMutationReason.Upgrade;

        public static implicit operator RelicMutationContext(RelicDataSO relicData) => new(relicData);
    }
}
