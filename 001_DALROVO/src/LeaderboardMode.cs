/*
 * Six leaderboard modes numbered 0 to 5 in declaration order.
 */
namespace DALROVO
{
    public enum LeaderboardMode
    {
        SpeedRun,
        Endless,
        Tower,
        WeeklyChallenge,
        Legacy,
        WeeklyTower,
    }
}
