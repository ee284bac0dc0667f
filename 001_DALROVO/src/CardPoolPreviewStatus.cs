/*
 * Five preview statuses numbered 0 to 4; Available is the default.
 */
namespace DALROVO
{
    public enum CardPoolPreviewStatus
    {
        Available,
        Owned,
        SeriesBanned,
        LockedSeries,
        CardPoolBlocked,
    }
}
