/*
 * Builds the Steam leaderboard keys for endless, speed-run, tower and weekly boards from a season
 * number, difficulty, date or floor. A season number of 0 or less drops the "S{n}_" prefix. The
 * overloads that take board revision and profile version, and the weekly-tower builder, pass the
 * key through Validate, which throws rather than returning a bad key.
 */
using System;
using System.Text;

namespace DALROVO.POBUtilities
{
    /// <summary>
    /// 排行榜名称构建工具类
    /// 统一管理所有排行榜名称的构建逻辑，确保上传和查看使用相同的名称
    /// </summary>
    public static class LeaderboardNameBuilder
    {
        /// <summary>
        /// This constant is both the highest allowed character code and the byte ceiling. Because
        /// only ASCII passes the first check, bytes equal characters, so a key may hold at most 127
        /// characters.
        /// </summary>
        public const int SteamNameMaxUtf8Bytes = 127;

        /// <summary>
        /// 构建无尽模式排行榜名称
        /// 格式: "S{赛季号}_{难度类型}" 或 "{难度类型}" (赛季号<=0时)
        /// </summary>
        /// <param name="season">当前赛季配置</param>
        /// <param name="difficulty">难度类型</param>
        /// <returns>排行榜名称</returns>
        public static string Endless(SeasonConfig season, DifficultyType difficulty)
        {
            // Difficulty is rendered by its enum name, so season 3 gives "S3_" followed by that
            // name.
            if (season.SeasonNumber <= 0)
            {
                return $"{difficulty}";
            }
            return $"S{season.SeasonNumber}_{difficulty}";
        }

        /// <summary>
        /// 构建无尽模式 V2 排行榜基础名称。
        /// 格式: "S{赛季号}_EndlessV2" 或 "EndlessV2" (赛季号<=0时)
        /// </summary>
        public static string NewEndless(SeasonConfig season)
        {
            // For example, season 0 gives "EndlessV2" and season 2 gives "S2_EndlessV2".
            return season.SeasonNumber <= 0
                ? "EndlessV2"
                : $"S{season.SeasonNumber}_EndlessV2";
        }

        /// <summary>
        /// 构建并校验无尽模式 V2 排行榜名称。
        /// </summary>
        public static string NewEndless(SeasonConfig season, int boardRevision, int profileVersion)
        {
            // Validate throws InvalidOperationException for an empty key, a non-ASCII key or a key
            // over the length limit.
            return Validate(NewEndless(season));
        }

        public static string NewEndlessForSeason(SeasonConfig season, int boardRevision, int profileVersion)
        {
            return NewEndless(season, boardRevision, profileVersion);
        }

        /// <summary>
        /// 构建速通模式排行榜名称
        /// 格式: "S{赛季号}_{难度类型}SpeedRun" 或 "{难度类型}SpeedRun" (赛季号<=0时)
        /// </summary>
        /// <param name="season">当前赛季配置</param>
        /// <param name="difficulty">难度类型</param>
        /// <returns>排行榜名称</returns>
        public static string SpeedRun(SeasonConfig season, DifficultyType difficulty)
        {
            if (season.SeasonNumber <= 0)
            {
                return $"{difficulty}SpeedRun";
            }
            return $"S{season.SeasonNumber}_{difficulty}SpeedRun";
        }

        /// <summary>
        /// 构建并校验速通模式排行榜名称
        /// </summary>
        /// <param name="season">当前赛季配置</param>
        /// <param name="difficulty">难度类型</param>
        /// <param name="boardRevision">排行榜读取版本</param>
        /// <param name="profileVersion">判分版本</param>
        /// <returns>校验后的排行榜名称</returns>
        public static string SpeedRun(SeasonConfig season, DifficultyType difficulty, int boardRevision, int profileVersion)
        {
            // This produces the same string as the two-argument overload, but it is checked before
            // it is returned.
            return Validate(SpeedRun(season, difficulty));
        }

        /// <summary>
        /// 构建肉鸽模式排行榜名称
        /// 格式: "S{赛季号}_{难度等级}Tower" 或 "{难度等级}Tower" (赛季号<=0时)
        /// </summary>
        /// <param name="season">当前赛季配置</param>
        /// <param name="level">肉鸽难度等级</param>
        /// <returns>排行榜名称</returns>
        public static string Tower(SeasonConfig season, TowerLevelType level)
        {
            if (season.SeasonNumber <= 0)
            {
                return $"{level}Tower";
            }
            return $"S{season.SeasonNumber}_{level}Tower";
        }

        /// <summary>
        /// 构建每周挑战排行榜名称
        /// 格式: "Weekly_{周的开始日期}" (如: "Weekly_20260103")
        /// </summary>
        /// <param name="dateStr">日期字符串 (格式: yyyyMMdd)</param>
        /// <returns>排行榜名称</returns>
        public static string Weekly(string dateStr)
        {
            return $"Weekly_{dateStr}";
        }

        /// <summary>构建并校验每周挑战排行榜名称，以周期开始日期命名。</summary>
        public static string Weekly(DateTime cycleStartUtc, int boardRevision, int profileVersion)
        {
            // Invariant formatting keeps the yyyyMMdd digits independent of the current culture,
            // so uploading and viewing build an identical key.
            return Validate(FormattableString.Invariant($"Weekly_{cycleStartUtc:yyyyMMdd}"));
        }

        /// <summary>
        /// Weekly Tower 10 层排行榜名称，每层一个榜。
        /// 与普通 Weekly_yyyyMMdd 榜分离；启用日期之前或层数超出 1..10 时返回空字符串。
        /// </summary>
        public static string WeeklyTower(DateTime cycleStartUtc, int floorNumber)
        {
            // Floors outside 1..10, or a cycle starting before the activation instant, return
            // string.Empty instead of calling Validate, which would throw on it. Callers have to
            // test for the empty result.
            if (cycleStartUtc < WeeklyTowerActivationUtc || floorNumber < 1 || floorNumber > 10)
            {
                return string.Empty;
            }
            // The :00 format zero-pads the floor, so floor 3 becomes "_03" and floor 10 becomes
            // "_10".
            return Validate(FormattableString.Invariant(
                $"WeeklyTower_{cycleStartUtc:yyyyMMdd}_{floorNumber:00}"));
        }

        /// <summary>
        /// DateTime comparison ignores Kind, so a non-UTC cycle start is compared as if it were
        /// UTC.
        /// </summary>
        public static readonly DateTime WeeklyTowerActivationUtc =
            new DateTime(2026, 9, 9, 0, 0, 0, DateTimeKind.Utc);

        private static string Validate(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new InvalidOperationException("Leaderboard key is empty.");
            }
            for (var index = 0; index < value.Length; index++)
            {
                // Each UTF-16 char is compared with 127, so any non-ASCII character, including a
                // surrogate half, is rejected before bytes are counted.
                if (value[index] > SteamNameMaxUtf8Bytes)
                {
                    throw new InvalidOperationException("Leaderboard keys must contain ASCII only.");
                }
            }
            // After the ASCII pass this is effectively a length check, e.g. a key of 128
            // characters is rejected.
            if (Encoding.UTF8.GetByteCount(value) > SteamNameMaxUtf8Bytes)
            {
                throw new InvalidOperationException("Leaderboard key exceeds Steam's UTF-8 byte limit.");
            }
            return value;
        }
    }
}
