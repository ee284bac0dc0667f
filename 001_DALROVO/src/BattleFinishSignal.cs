/*
 * Bundles the reason a battle room finished with that room's name, instance id, transition version
 * and remaining spawn and blocking-entity counts into one read-only value that can be passed
 * around as a single signal.
 */
namespace DALROVO
{
    /// <summary>
    /// Immutable signal describing why a battle room finished.
    /// </summary>
    public readonly struct BattleFinishSignal
    {
        /// <summary>
        /// Copies each argument as given without range or null checks, so negative counts or a null
        /// room name are kept unchanged.
        /// </summary>
        public BattleFinishSignal(BattleFinishReason reason, string roomName, int roomInstanceId, int roomTransitionVersion, int remainingSpawnCount, int remainingBlockingEntityCount)
        {
            Reason = reason;
            RoomName = roomName;
            RoomInstanceId = roomInstanceId;
            RoomTransitionVersion = roomTransitionVersion;
            RemainingSpawnCount = remainingSpawnCount;
            RemainingBlockingEntityCount = remainingBlockingEntityCount;
        }

        public BattleFinishReason Reason { get; }
        public string RoomName { get; }
        public int RoomInstanceId { get; }
        public int RoomTransitionVersion { get; }
        public int RemainingSpawnCount { get; }
        public int RemainingBlockingEntityCount { get; }
    }
}
