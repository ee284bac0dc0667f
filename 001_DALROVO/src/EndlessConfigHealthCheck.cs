/*
 * Validates a loaded EndlessConfig, collecting hard failures as reason strings and logging soft
 * warnings through Debug.LogWarning. Validate checks the cycle-end room name against the current
 * LevelConfig, then range-checks the battle, boss and spawn-chance settings, and returns true only
 * when no reason was added. The room-type check accepts a CycleEndRoom, or a StartRoom that
 * LevelConfig lists as the start room of Level_1 through Level_6; any other room type only
 * produces a warning. FormatReasons turns the reason list into an indented text block.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// EndlessConfig 健康检查：做硬校验 + 软警告。
    /// 硬校验失败返回 false。
    /// </summary>
    public static class EndlessConfigHealthCheck
    {
        /// <param name="reasons">所有硬失败的问题描述（软警告只写日志）</param>
        /// <returns>true = 通过；false = 有硬失败</returns>
        public static bool Validate(EndlessConfig config, out List<string> reasons)
        {
            // The list is created before any check, so callers get a non-null list even on the
            // null-config path.
            reasons = new List<string>();

            if (config == null)
            {
                reasons.Add("EndlessConfig 资产未加载（null）");
                return false;
            }

            // --- 硬校验 ---
            if (string.IsNullOrEmpty(config.CycleEndRoomName))
            {
                reasons.Add("CycleEndRoomName 为空");
            }
            else
            {
                // If LevelConfig is not loaded, or its room collections are null, the room-name
                // checks are skipped rather than counted as failures.
                var cfg = ConfigLoadSingleton<LevelConfig>.Current;
                if (cfg != null && cfg.AllRooms != null && !cfg.AllRooms.Contains(config.CycleEndRoomName))
                {
                    reasons.Add($"CycleEndRoomName='{config.CycleEndRoomName}' 不存在于 LevelConfig.AllRooms");
                }
                if (cfg != null && cfg.RoomNameToType != null &&
                    cfg.RoomNameToType.TryGetValue(config.CycleEndRoomName, out var roomType) &&
                    !IsAllowedCycleRestRoomType(config.CycleEndRoomName, roomType))
                {
                    // 软警告而非硬失败：可能存在自定义场景策划有意指向其它节点
                    Debug.LogWarning($"[Endless][HealthCheck] CycleEndRoomName='{config.CycleEndRoomName}' 的 RoomType={roomType}，" +
                                     "既不是 CycleEndRoom，也不是配置的关卡起始休整房。请检查 EndlessConfig.CycleEndRoomName 是否指向正确房间。");
                }
            }

            if (config.BattlesBetween < 1)
            {
                reasons.Add($"BattlesBetween={config.BattlesBetween}，必须 >= 1");
            }

            if (config.InsertSequence == null || config.InsertSequence.Count == 0)
            {
                reasons.Add("InsertSequence 为空");
            }

            if (config.MaxExtraBosses < 0)
            {
                reasons.Add($"MaxExtraBosses={config.MaxExtraBosses}，必须 >= 0");
            }

            if (config.ExtraBossStartCycle < 0)
            {
                reasons.Add($"ExtraBossStartCycle={config.ExtraBossStartCycle}，必须 >= 0");
            }

            if (config.ExtraSpawnBaseChance < 0f || config.ExtraSpawnBaseChance > 1f)
            {
                reasons.Add($"ExtraSpawnBaseChance={config.ExtraSpawnBaseChance}，必须在 [0,1]");
            }

            if (config.ExtraSpawnMaxChance < 0f || config.ExtraSpawnMaxChance > 1f)
            {
                reasons.Add($"ExtraSpawnMaxChance={config.ExtraSpawnMaxChance}，必须在 [0,1]");
            }

            // The two chances are each range-checked and then compared. For example, base 0.3 with
            // max 0.2 passes both range checks but fails this ordering check.
            if (config.ExtraSpawnMaxChance < config.ExtraSpawnBaseChance)
            {
                reasons.Add("ExtraSpawnMaxChance < ExtraSpawnBaseChance，硬上限低于基础概率");
            }

            // Checks do not stop at the first failure, so a single call can report several
            // reasons.
            return reasons.Count == 0;
        }

        private static bool IsAllowedCycleRestRoomType(string roomName, RoomType roomType)
        {
            if (roomType == RoomType.CycleEndRoom)
            {
                return true;
            }

            // 复用游戏原版开始房作为循环休息节点；不能把它算作选到非休整房。
            return roomType == RoomType.StartRoom && IsConfiguredGameplayStartRoom(roomName);
        }

        private static bool IsConfiguredGameplayStartRoom(string roomName)
        {
            if (string.IsNullOrEmpty(roomName))
            {
                return false;
            }

            var startRooms = ConfigLoadSingleton<LevelConfig>.Current?.StartRooms;
            if (startRooms == null)
            {
                return false;
            }

            foreach (var level in startRooms)
            {
                // A start room counts only when it is mapped to a key from Level_1 through Level_6
                // in LevelType order; the same room under any other key is not accepted.
                if (level.Key >= LevelType.Level_1 && level.Key <= LevelType.Level_6 &&
                    level.Value == roomName)
                {
                    return true;
                }
            }

            return false;
        }

        public static string FormatReasons(IReadOnlyList<string> reasons)
        {
            if (reasons == null || reasons.Count == 0)
            {
                // A null or empty list yields placeholder text rather than an empty string.
                return "(无)";
            }

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < reasons.Count; i++)
            {
                // Each reason becomes its own line, prefixed with two spaces and a dash. For
                // example, reasons a and b give "  - a" and "  - b", and the text ends with a
                // newline.
                sb.Append("  - ").AppendLine(reasons[i]);
            }

            return sb.ToString();
        }
    }
}
