namespace DALROVO
{
    /// <summary>
    /// Raises the objective signals that the game produces by itself (kills, dodges, resources),
    /// making sure the quest adapter listens before the first one is sent.
    /// </summary>
    internal static class POBQuestSignalBridge
    {
        public static bool TryEmitAutomatic(string eventName, string targetId, int amount = 1)
        {
            POBObjectiveQuestAdapter.EnsureInitialized();
            return POBObjectiveSignalHub.Emit(eventName, targetId, amount);
        }
    }
}
