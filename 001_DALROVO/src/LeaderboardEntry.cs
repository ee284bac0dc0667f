/*
 * Plain data holder for one leaderboard row: rank, user name and score.
 */
namespace DALROVO
{
    public class LeaderboardEntry
    {
        public int Rank { get; set; }
        public string Username { get; set; }
        public int Score { get; set; }
    }
}
