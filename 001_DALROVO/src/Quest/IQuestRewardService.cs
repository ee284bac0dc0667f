namespace TelnoLio.Quest
{
    /// <summary>Pays out one reward of a submitted quest and reports whether it was granted.</summary>
    public interface IQuestRewardService
    {
        bool Grant(QuestReward reward, QuestConfigSO quest);
    }
}
