/*
 * Uses the total room count as the endless leaderboard score.
 */
namespace DALROVO.POBUtilities
{
    public static class EndlessLeaderboardScore
    {
        public static int CurrentScore => POBSceneManager.TotalRoomCount;
    }
}
