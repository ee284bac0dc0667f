/*
 * Keeps the last valid hub room under a permanent save key and turns it into a level save for
 * restoring the player in the hub. Arrivals are loaded, updated, stored and flushed in one call.
 * TryBuildLevelSave reads the stored room back and returns a save only when the room passes the
 * same validity check used when recording. A null data object is treated as an empty record
 * throughout, and a null validity callback accepts any non-empty room name.
 */
using System;
using System.Collections.Generic;

namespace DALROVO
{
    /// <summary>Records hub position and builds the existing level save it can hand to logout.</summary>
    public static class HubNavigationService
    {
        #region 常量 / Constants

        public const string SaveKey = "HubNavigation";

        #endregion

        #region 加载 / Loading

        public static HubNavigationSaveData Load()
        {
            // Normalize turns a null load result into an empty record, so callers never receive
            // null.
            return Normalize(SaveUtilities.LoadPermKey(
                SaveKey,
                new HubNavigationSaveData()));
        }

        public static HubNavigationSaveData RecordArrival(HubNavigationSaveData data,
            string roomName, Func<string, bool> isValidRoom)
        {
            data = Normalize(data);
            // A rejected name leaves the previously recorded room in place rather than clearing
            // it.
            if (!IsUsableRoom(roomName, isValidRoom))
            {
                return data;
            }

            data.currentRoomName = roomName;
            return data;
        }

        public static void RecordArrivalAndFlush(string roomName,
            Func<string, bool> isValidRoom)
        {
            HubNavigationSaveData data = RecordArrival(
                Load(),
                roomName,
                isValidRoom);
            // The loaded record is written back and flushed even when the room was rejected.
            SaveUtilities.AddPermKey(SaveKey, data);
            SaveUtilities.FlushDirtyOnly();
        }

        #endregion

        #region 恢复 / Restore

        public static bool TryBuildLevelSave(Func<string, bool> isValidRoom,
            out LevelSaveData save)
        {
            return TryBuildLevelSave(Load(), isValidRoom, out save);
        }

        public static bool TryBuildLevelSave(HubNavigationSaveData data,
            Func<string, bool> isValidRoom, out LevelSaveData save)
        {
            data = Normalize(data);
            // The stored room is checked again here, so a room that was valid when recorded but is
            // rejected now yields false with a null save.
            if (!IsUsableRoom(data.currentRoomName, isValidRoom))
            {
                save = null;
                return false;
            }

            save = CreateHubLevelSave(data.currentRoomName);
            return true;
        }

        public static LevelSaveData CreateHubLevelSave(string roomName)
        {
            // Only the room name varies; every other field is a fixed value, and the dictionaries
            // are empty rather than null.
            return new LevelSaveData
            {
                saveSeed = null,
                saveLevel = 2,
                saveLevelRoomCount = 0,
                saveTotalRoomCount = 0,
                saveRoomName = roomName,
                saveRunMode = GameRunMode.None,
                saveSelectedDoors = new Dictionary<int, DALROVO.Utilities.DoorInfo>(),
                saveVariantChoices = new Dictionary<int, string>(),
                endlessCycleCount = 0
            };
        }

        public static void ClearAndFlush()
        {
            // An empty record makes later TryBuildLevelSave calls return false until a new arrival
            // is recorded.
            SaveUtilities.AddPermKey(SaveKey, new HubNavigationSaveData());
            SaveUtilities.FlushDirtyOnly();
        }

        #endregion

        #region 调试 / Debugging

        public static string FormatDebugState(HubNavigationSaveData data)
        {
            data = Normalize(data);
            string roomName = string.IsNullOrEmpty(data.currentRoomName)
                ? "<empty>"
                : data.currentRoomName;
            return "HubNavigation current=" + roomName
                ;
        }

        #endregion

        #region 内部工具 / Internal Helpers

        private static HubNavigationSaveData Normalize(HubNavigationSaveData data)
        {
            if (data == null)
            {
                data = new HubNavigationSaveData();
            }
            return data;
        }

        private static bool IsUsableRoom(string roomName, Func<string, bool> isValidRoom)
        {
            // Null or empty names are rejected before the callback is ever invoked.
            return !string.IsNullOrEmpty(roomName)
                && (isValidRoom == null || isValidRoom(roomName));
        }

        #endregion
    }
}
