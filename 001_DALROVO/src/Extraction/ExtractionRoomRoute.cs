/*
 * Serializable snapshot of a room name, a level and a room type, used as the saved location on
 * extraction routes. Two factory methods build base and raid snapshots fixed to Level_1, and two
 * checks test for exactly those shapes. For example, CreateBaseRoute("X") passes
 * IsValidExtractionBase and fails IsValidExtractionRaid, while CreateBaseRoute("") fails both.
 */
using System;
using DALROVO;
using UnityEngine;

namespace DALROVO.Extraction
{
    /// <summary>
    /// 撤离关卡的“当前房间 / 关卡 / 房间类型”快照。
    /// 用于记录玩家在撤离过程中当前所处的位置信息。
    /// </summary>
    [Serializable]
    public class ExtractionRoomRoute
    {
        /// <summary>当前房间场景名。</summary>
        public string RoomName;

        /// <summary>当前关卡枚举值。</summary>
        public DALROVO.LevelType Level;

        /// <summary>当前房间类型枚举值。</summary>
        public DALROVO.RoomType RoomType;

        /// <summary>
        /// 判断快照是否为合法的撤离基地路由。
        /// 要求 RoomName 非空、Level == Level_1 且 RoomType == ExtractionBase。
        /// </summary>
        public bool IsValidExtractionBase
        {
            get
            {
                return !string.IsNullOrEmpty(RoomName) &&
                       Level == LevelType.Level_1 &&
                       RoomType == RoomType.ExtractionBase;
            }
        }

        /// <summary>
        /// Same rule as IsValidExtractionBase but for RoomType.ExtractionRaid; a null or empty
        /// RoomName fails both checks whatever the level and type are.
        /// </summary>
        public bool IsValidExtractionRaid
        {
            get
            {
                return !string.IsNullOrEmpty(RoomName) &&
                       Level == LevelType.Level_1 &&
                       RoomType == RoomType.ExtractionRaid;
            }
        }

        /// <summary>
        /// Takes values as given with no checks, so a snapshot built here can fail both validity
        /// properties.
        /// </summary>
        public ExtractionRoomRoute(string roomName, LevelType level, RoomType roomType)
        {
            RoomName = roomName;
            Level = level;
            RoomType = roomType;
        }

        /// <summary>构造一个撤离基地房间的快照（ExtractionBase）。</summary>
        public static ExtractionRoomRoute CreateBaseRoute(string roomName)
        {
            return new ExtractionRoomRoute(roomName, LevelType.Level_1, RoomType.ExtractionBase);
        }

        /// <summary>构造一个撤离外出房间的快照（ExtractionRaid）。</summary>
        public static ExtractionRoomRoute CreateRaidRoute(string roomName)
        {
            return new ExtractionRoomRoute(roomName, LevelType.Level_1, RoomType.ExtractionRaid);
        }
    }
}
