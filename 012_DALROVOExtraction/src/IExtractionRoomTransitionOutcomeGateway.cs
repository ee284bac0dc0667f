/*
 * Internal gateway that sets or clears a single handler for the next raid's RoomTransitionOutcome.
 */
namespace DALROVO.Extraction
{
    internal interface IExtractionRoomTransitionOutcomeGateway
    {
        void SetNextRaidTransitionOutcomeHandler(System.Action<DALROVO.RoomTransitionOutcome> handler);
        void ClearNextRaidTransitionOutcomeHandler();
    }
}
