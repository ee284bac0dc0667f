/*
 * Serializable store of progress kept across runs: lifetime counters, records, round counters and
 * unlocked content. Every collection and counter starts empty or at zero, so a fresh instance can
 * be updated without null checks.
 */
using System;
using System.Collections.Generic;
using TelnoLio;

namespace DALROVO
{
    #region --- 进度数据结构 ---

    [Serializable]
    public class ProgressSaveData
    {
        // 普通成就标记
        public HashSet<string> UnlockRooms = new();
        public int DeathTimes = 0;
        public int HighestTotalRooms = 0;
        public Dictionary<ResourceType, int> DecreaseResources = new();

        public int FinishTimes = 0;
        public Dictionary<ResourceType, int> RoundResourceReduce = new();
        public HashSet<string> UsedDoors = new();
        public int TotalKills = 0;
        public int HighestTotalRoomProgress = 0;
        /// <summary>
        /// Has no initializer, so a new record holds the enum's zero value.
        /// </summary>
        public LevelType HighestLevelType;
        public int RoundKills = 0;
        public int ShopRobberyClaimedCoinSpend = 0;
        public int RoundPluginsAcquired = 0; // 本局获得的插件数量
        public int TotalPerfectDodges = 0; // 总完美闪避次数
        public float TotalPlayTime = 0f; // 总游戏时间（秒）

        // 每种敌人的击杀次数（key 为 EntityType 的字符串形式）
        public Dictionary<string, int> EntityKills = new();
        /// <summary>
        /// Kept as sets, so adding an unlocked id twice stores it only once.
        /// </summary>
        public HashSet<string> UnlockedAchievements = new();
        public HashSet<string> UnlockedCgs = new();
    }

    #endregion
}
