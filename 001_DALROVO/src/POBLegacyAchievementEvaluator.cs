/*
 * Turns game facts into canonical achievement ids by adding them to a collection supplied by the
 * caller. The facts covered are rooms entered, bosses killed, difficulty cleared, tower level,
 * endless room count and keepsake count. Each Append method does nothing when the collection is
 * null, only ever adds, and can add several ids in one call. IsRoundCoinZero separately reports
 * whether a round's coin reduction is absent or not positive.
 */
using System.Collections.Generic;

namespace DALROVO
{
    public static class POBLegacyAchievementEvaluator
    {
        public static void AppendRoomEntered(RoomType roomType, ICollection<string> results)
        {
            if (results == null)
                return;

            // Room types other than these three add nothing.
            switch (roomType)
            {
                case RoomType.HotSpring:
                    results.Add("ACH_ENTER_HOTSPRING");
                    break;
                // Entering the cat bar adds two ids at once.
                case RoomType.CatBarRoom:
                    results.Add("ACH_ENTER_BAR");
                    results.Add("ACH_UNLOCK_CATBAR");
                    break;
                case RoomType.ParkourRoom:
                    results.Add("ACH_ENTER_PARKOUR");
                    break;
            }
        }

        public static void AppendBossKilled(string entityName, ICollection<string> results)
        {
            if (results == null)
                return;

            // An empty or unknown entity name adds nothing.
            if (POBAchievementCatalog.TryGetBossAchievementId(entityName, out var achievementId))
                results.Add(achievementId);
        }

        public static void AppendDifficultyClear(DifficultyType difficultyType, int extraDifficultyAmount, ICollection<string> results)
        {
            if (results == null)
                return;

            // Difficulty types without a case add no clear id but still go through the
            // extra-difficulty checks below.
            switch (difficultyType)
            {
                case DifficultyType.Normal:
                    results.Add("ACH_NORMAL_CLEAR");
                    break;
                case DifficultyType.PureBlood1:
                    results.Add("ACH_PB_1");
                    break;
                case DifficultyType.PureBlood2:
                    results.Add("ACH_PB_2");
                    break;
                case DifficultyType.PureBlood3:
                    results.Add("ACH_PB_3");
                    break;
                case DifficultyType.PureBlood4:
                    results.Add("ACH_PB_4");
                    break;
                case DifficultyType.PureBlood5:
                    results.Add("ACH_PB_5");
                    break;
                case DifficultyType.PureBlood6:
                    results.Add("ACH_PB_6");
                    break;
            }

            // Relies on enum order: any type whose value is at least PureBlood1 qualifies. The
            // thresholds are strict and cumulative; for example, PureBlood2 with 30 extra adds
            // ACH_PB_2, ACH_EXTRA_1 and ACH_EXTRA_2, while exactly 10 adds no extra id.
            if (difficultyType >= DifficultyType.PureBlood1 && extraDifficultyAmount > 10)
                results.Add("ACH_EXTRA_1");
            if (difficultyType >= DifficultyType.PureBlood1 && extraDifficultyAmount > 25)
                results.Add("ACH_EXTRA_2");
            if (difficultyType >= DifficultyType.PureBlood1 && extraDifficultyAmount > 40)
                results.Add("ACH_EXTRA_3");
        }

        public static void AppendTowerClear(int clearedLevel, ICollection<string> results)
        {
            // A cleared level of 0 or below adds nothing.
            if (results == null || clearedLevel < 1)
                return;

            results.Add("ACH_TOWER_CLEAR");
            // Level 12 adds both ACH_TOWER_CLEAR and ACH_TOWER_10; level 9 adds only
            // ACH_TOWER_CLEAR.
            if (clearedLevel >= 10)
                results.Add("ACH_TOWER_10");
        }

        public static void AppendEndlessProgress(int totalRoomCount, ICollection<string> results)
        {
            if (results == null)
                return;

            // The thresholds are cumulative; 120 rooms adds ACH_ENDLESS_1 and ACH_ENDLESS_2.
            if (totalRoomCount >= 50)
                results.Add("ACH_ENDLESS_1");
            if (totalRoomCount >= 100)
                results.Add("ACH_ENDLESS_2");
            if (totalRoomCount >= 200)
                results.Add("ACH_ENDLESS_3");
        }

        public static void AppendKeepsakeCount(int unlockedCount, ICollection<string> results)
        {
            if (results == null)
                return;

            // The thresholds are cumulative; 7 keepsakes adds ACH_KEEPSAKE_1 and ACH_KEEPSAKE_2.
            if (unlockedCount >= 3)
                results.Add("ACH_KEEPSAKE_1");
            if (unlockedCount >= 6)
                results.Add("ACH_KEEPSAKE_2");
            if (unlockedCount >= 10)
                results.Add("ACH_KEEPSAKE_3");
        }

        public static bool IsRoundCoinZero(IReadOnlyDictionary<ResourceType, int> roundResourceReduce)
        {
            // Returns true when there is no dictionary, no Coin key, or a Coin value of 0 or
            // below; a Coin value of 15 returns false.
            return roundResourceReduce == null
                   || !roundResourceReduce.TryGetValue(ResourceType.Coin, out var amount)
                   || amount <= 0;
        }
    }
}
