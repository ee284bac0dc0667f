/*
 * Six mode types inside a region; Basic is 0.
 */
namespace DALROVO
{
    #region ModeType
    public enum ModeType
    {
        Basic,
        Endless,
        Tower,
        Tutorial,
        Training,
        WeeklyChallenge
    }
    #endregion
}
