/*
 * Each method gets the quest config and, for conditions and rewards, the one item whose text it
 * returns.
 */
namespace TelnoLio.Quest
{
    /// <summary>Resolves the display texts of a quest.</summary>
    public interface IQuestLocalizationService
    {
        string GetQuestTitle(QuestConfigSO quest);
        string GetQuestDescription(QuestConfigSO quest);
        string GetConditionText(QuestConfigSO quest, QuestCondition condition);
        string GetRewardText(QuestConfigSO quest, QuestReward reward);
    }
}
