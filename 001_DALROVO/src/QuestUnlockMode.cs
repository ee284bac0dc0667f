namespace DALROVO
{
    
    /// <summary>
    /// AlwaysUnlocked is 0, so quests default to available.
    /// </summary>
    public enum QuestUnlockMode
    {
        /// <summary>
        /// 永久可用
        /// </summary>
        AlwaysUnlocked,
        /// <summary>
        /// 任务解锁
        /// </summary>
        QuestState,
        /// <summary>
        /// 天赋拥有
        /// </summary>
        TalentOwned,
        /// <summary>
        /// 在制作中
        /// </summary>
        InProduction,
    }

}
