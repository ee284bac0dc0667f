/*
 * Holds one battle's timings and kill count, formatting each time as zero-padded minutes and
 * seconds.
 */
using UnityEngine;

namespace DALROVO
{
    public struct BattleResultSnapshot
    {
        public float BattleTime;
        public float TotalTime;
        public int RoundKills;
        public bool IsValid;

        public string BattleTimeString => FormatTime(BattleTime);
        public string TotalTimeString => FormatTime(TotalTime);

        /// <summary>
        /// Example: 125.7 gives 2 minutes and 5 seconds, shown as 02:05.
        /// </summary>
        private static string FormatTime(float time)
        {
            int min = Mathf.FloorToInt(time / 60);
            int sec = Mathf.FloorToInt(time % 60);
            return $"{min:D2}:{sec:D2}";
        }
    }
}
