/*
 * Builds localization keys for quest titles and objectives, e.g. quest id q1 gives Quest.q1.Title;
 * a missing id or input yields an empty string.
 */
using TelnoLio.Quest;

namespace DALROVO
{
    public static class QuestConfigExtensions
    {
        public static string GetQuestTitleKey(QuestConfigSO config)
        {
            if (config == null || string.IsNullOrEmpty(config.questId))
                return string.Empty;

            return "Quest." + config.questId + ".Title";
        }

        public static string GetConditionObjectiveKey(string questId, QuestCondition condition)
        {
            if (string.IsNullOrEmpty(questId) || condition == null)
                return string.Empty;

            return "Quest." + questId + ".Objective." + condition.GetProgressKey();
        }
    }
}
