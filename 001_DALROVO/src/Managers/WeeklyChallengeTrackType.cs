/*
 * Standard = 0 and Tower = 1, so Standard is the default track.
 */
namespace DALROVO.Managers
{
    public enum WeeklyChallengeTrackType
    {
        Standard,
        Tower
    }
}
