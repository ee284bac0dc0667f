namespace DALROVO
{
    /// <summary>
    /// Installs the objective-signal sources and adapters for the quest runtime. It is reached by
    /// reflection from POBQuestSignalRuntimeFacade, so its methods stay public and static.
    /// </summary>
    internal static class POBQuestSignalInstaller
    {
        public static void Initialize()
        {
            // The adapters listen first, so no signal raised by a source is lost.
            POBObjectiveQuestAdapter.Initialize();
            POBObjectiveAchievementAdapter.Initialize();
            POBQuestDamageSignalBridge.Initialize();
            POBQuestPlayerStateSignalBridge.Initialize();
            POBQuestResourceSignalBridge.Initialize();
            POBQuestRunSignalBridge.Initialize();
        }

        public static void Dispose()
        {
            POBQuestRunSignalBridge.Dispose();
            POBQuestResourceSignalBridge.Dispose();
            POBQuestPlayerStateSignalBridge.Dispose();
            POBQuestDamageSignalBridge.Dispose();
            POBObjectiveAchievementAdapter.Dispose();
            POBObjectiveQuestAdapter.Dispose();
        }

        public static void BindPlayerRuntime(Player player)
        {
            POBQuestPlayerStateSignalBridge.BindPlayer(player);
            POBQuestResourceSignalBridge.BindPlayer(player);
        }

        /// <summary>Raises the event for the "Any" target; false when nothing was raised.</summary>
        public static bool EmitObjectiveAny(string eventName, int amount)
        {
            return POBQuestSignalBridge.TryEmitAutomatic(eventName, "Any", amount);
        }
    }
}
