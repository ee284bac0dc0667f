/*
 * Two bool-returning attempts to enter the extraction base or the raid for a route.
 */
namespace DALROVO.Extraction
{
    public interface IExtractionRoomGateway
    {
        bool TryEnterExtractionBase(ExtractionRoomRoute route);
        bool TryEnterExtractionRaid(ExtractionRoomRoute route);
    }
}
