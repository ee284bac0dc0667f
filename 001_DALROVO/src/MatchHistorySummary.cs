/*
 * Aggregate run counters. ClearRate counts clears plus tower runs over all matches: 3+1 out of 10
 * gives 0.4, and 0 matches gives 0.
 */
namespace DALROVO
{
    public class MatchHistorySummary
    {
        public int TotalMatches;
        public int TotalClears;
        public int TotalTower;
        public int TotalEndless;
        public int TotalDeaths;
        public int TotalKills;
        public float TotalPlayTime;
        
        public float ClearRate => TotalMatches > 0 ? (float)(TotalClears + TotalTower) / TotalMatches : 0f;
    }
}
