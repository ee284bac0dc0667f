namespace DALROVO
{

    /// <summary>
    /// ResourceCost is 0, so a class tier with no unlock mode set uses the donation path.
    /// </summary>
    public enum ClassTierUnlockMode
    {
        /// <summary>
        /// 捐赠
        /// </summary>
        ResourceCost,

        /// <summary>
        /// 任务（新）
        /// </summary>
        QuestState,

        /// <summary>
        /// 始终可用
        /// </summary>
        InitUnlock,

        /// <summary>
        /// 在制作中
        /// </summary>
        InProduction,
    }
}
