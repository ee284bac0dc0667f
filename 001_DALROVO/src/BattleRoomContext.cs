/*
 * Groups a room's name, type, count-time flag, exit position, step, instance id and transition
 * version into one read-only value describing a battle room.
 */
namespace DALROVO
{
    public readonly struct BattleRoomContext
    {
        public string RoomName { get; }
        public RoomType RoomType { get; }
        public bool IsCountTimeRoom { get; }
        public UnityEngine.Vector3 ExitPosition { get; }
        public DALROVO.Utilities.RoomStep Step { get; }
        public int RoomInstanceId { get; }
        public int RoomTransitionVersion { get; }
        /// <summary>
        /// The instance id and transition version default to 0 when omitted, so a context built
        /// without them carries 0 for both.
        /// </summary>
        public BattleRoomContext(string roomName, RoomType roomType, bool isCountTimeRoom, UnityEngine.Vector3 exitPosition, DALROVO.Utilities.RoomStep step, int roomInstanceId = 0, int roomTransitionVersion = 0)
        {
            RoomName = roomName;
            RoomType = roomType;
            IsCountTimeRoom = isCountTimeRoom;
            ExitPosition = exitPosition;
            Step = step;
            RoomInstanceId = roomInstanceId;
            RoomTransitionVersion = roomTransitionVersion;
        }

        /// <summary>
        /// A context is valid only when its room name is non-empty; default(BattleRoomContext)
        /// leaves RoomName null and so reports false, as does an empty name.
        /// </summary>
        public bool IsValid => !string.IsNullOrEmpty(RoomName);
    }
}
