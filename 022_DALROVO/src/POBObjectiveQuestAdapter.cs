/*
 * Forwards every signal from the objective hub to the quest runtime as a condition event, passing
 * its event name, target id and amount whatever the event name is. The initialized flag keeps
 * HandleSignal subscribed at most once.
 */
namespace DALROVO
{
    internal static class POBObjectiveQuestAdapter
    {
        private static bool initialized;

        public static void EnsureInitialized()
        {
            Initialize();
        }

        public static void Initialize()
        {
            if (initialized)
            {
                return;
            }

            initialized = true;
            POBObjectiveSignalHub.SignalEmitted += HandleSignal;
        }

        public static void Dispose()
        {
            if (!initialized)
            {
                return;
            }

            initialized = false;
            POBObjectiveSignalHub.SignalEmitted -= HandleSignal;
        }

        private static void HandleSignal(POBObjectiveSignal signal)
        {
            POBQuestRuntime.TryProcessConditionEvent(signal.EventName, signal.TargetId, signal.Amount);
        }
    }
}
