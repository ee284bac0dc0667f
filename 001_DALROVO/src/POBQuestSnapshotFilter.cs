namespace DALROVO
{
    /// <summary>
    /// All covers every quest, and Configured lists quests that are defined whether or not they are
    /// active. Available is the quest board's name for Active (quests accepted and not yet
    /// submitted), so Available | Active reads as Active.
    /// </summary>
    public enum POBQuestSnapshotFilter
    {
        Active,
        Completed,
        Configured,
        All,
        Available = Active,
    }
}
