/*
 * Forwards endless-mode achievement events to POBAchievements, but only when the new endless
 * system switch is on and the current run mode is Endless. A completed cycle unlocks the finish
 * achievement and then records progress from the endless leaderboard's current score.
 */
namespace DALROVO
{
    internal static class EndlessAchievementBridge
    {
        internal static void RecordNewEndlessProgress(int totalRoomCount)
        {
            // Zero or negative room counts are dropped, so progress is never recorded as zero.
            if (!IsNewEndlessRun || totalRoomCount <= 0)
            {
                return;
            }

            POBAchievements.RecordEndlessProgress(totalRoomCount);
        }

        internal static void UnlockNewEndlessFinish()
        {
            if (!IsNewEndlessRun)
            {
                return;
            }

            POBAchievements.Unlock(SpecialAchievementType.EndlessFinish);
        }

        internal static void RecordNewEndlessCycleCompleted(int completedCycleIndex)
        {
            if (completedCycleIndex < 0)
            {
                return;
            }

            UnlockNewEndlessFinish();

            // The cycle index is not recorded itself; RecordNewEndlessProgress still applies the
            // run-type and positive-count checks to this score.
            int roomCount = DALROVO.POBUtilities.EndlessLeaderboardScore.CurrentScore;

            RecordNewEndlessProgress(roomCount);
        }

        private static bool IsNewEndlessRun =>
            DALROVO.POBUtilities.EndlessSystemSwitch.UseNewSystem
            && POBSceneManager.CurrentRunMode == GameRunMode.Endless;
    }
}
