namespace DALROVO
{
    /// <summary>
    /// All covers every quest, and Configured lists quests that are defined whether or not they are
    /// active.
    /// </summary>
    public enum POBQuestSnapshotFilter
    {
        Active,
        Completed,
        Configured,
        All,
    }
}
