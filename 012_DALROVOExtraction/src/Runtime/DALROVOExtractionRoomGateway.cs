using System;
using DALROVO;

namespace DALROVO.Extraction
{
    /// <summary>
    /// The production room gateway: enters the extraction base and raid rooms through the scene
    /// manager. A run analytics entry can be prepared for the next raid entry, and a handler can
    /// wait for that raid transition's outcome; both are used once and then dropped.
    /// </summary>
    public sealed class DALROVOExtractionRoomGateway : IExtractionRoomGateway, IExtractionRoomTransitionOutcomeGateway
    {
        private POBRunEntryAnalyticsContext preparedRunEntry;
        private Action<RoomTransitionOutcome> nextRaidTransitionOutcomeHandler;

        public bool CanEnterExtractionBase(ExtractionRoomRoute route)
        {
            return route != null && route.IsValidExtractionBase &&
                   POBSceneManager.Instance != null &&
                   POBSceneManager.Instance.CanChangeToExtractionBase(route.RoomName);
        }

        public bool TryEnterExtractionBase(ExtractionRoomRoute route)
        {
            return CanEnterExtractionBase(route) &&
                   POBSceneManager.Instance.TryChangeToExtractionBase(route.RoomName);
        }

        public bool TryEnterExtractionRaid(ExtractionRoomRoute route)
        {
            POBRunEntryAnalyticsContext runEntry = preparedRunEntry;
            Action<RoomTransitionOutcome> outcomeHandler = nextRaidTransitionOutcomeHandler;
            preparedRunEntry = null;
            nextRaidTransitionOutcomeHandler = null;
            return route != null && route.IsValidExtractionRaid &&
                   POBSceneManager.Instance != null &&
                   POBSceneManager.Instance.TryChangeToExtractionRaid(route.RoomName, runEntry, outcomeHandler);
        }

        public void PrepareRunAnalyticsEntry(POBRunEntryAnalyticsContext context)
        {
            preparedRunEntry = context;
        }

        public void ClearPreparedRunAnalyticsEntry()
        {
            preparedRunEntry = null;
        }

        void IExtractionRoomTransitionOutcomeGateway.SetNextRaidTransitionOutcomeHandler(Action<RoomTransitionOutcome> handler)
        {
            nextRaidTransitionOutcomeHandler = handler;
        }

        void IExtractionRoomTransitionOutcomeGateway.ClearNextRaidTransitionOutcomeHandler()
        {
            nextRaidTransitionOutcomeHandler = null;
        }
    }
}
