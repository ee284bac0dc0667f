/*
 * Why a search failed; None makes PlatformSearchResult.Success true.
 */
namespace TelnoLio.Pathfinding2D
{
    public enum PlatformSearchFailureReason
    {
        None,
        InvalidRequest,
        NoPath,
        DeadlineExceeded,
    }
}
