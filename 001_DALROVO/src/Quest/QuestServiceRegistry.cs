namespace TelnoLio.Quest
{
    /// <summary>
    /// The services the game registers with the quest system; a later registration replaces the
    /// earlier one.
    /// </summary>
    public static class QuestServiceRegistry
    {
        public static IQuestConfigSource ConfigSource { get; private set; }
        public static IQuestRewardService RewardService { get; private set; }
        public static IQuestLocalizationService LocalizationService { get; private set; }

        public static void SetConfigSource(IQuestConfigSource source) => ConfigSource = source;

        public static void SetRewardService(IQuestRewardService service) => RewardService = service;

        public static void SetLocalizationService(IQuestLocalizationService service) => LocalizationService = service;
    }
}
