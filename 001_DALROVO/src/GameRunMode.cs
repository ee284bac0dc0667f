/*
 * Eight run modes; None is 0, so a default field reads None.
 */
namespace DALROVO
{
    public enum GameRunMode
    {
        None,
        Basic,
        Endless,
        Tower,
        Tutorial,
        Training,
        WeeklyChallenge,
        Extraction,
    }
}
