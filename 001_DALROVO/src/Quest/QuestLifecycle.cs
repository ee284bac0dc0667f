namespace TelnoLio.Quest
{
    /// <summary>
    /// None: the quest is done once it is submitted. Repeatable: it can be accepted again after
    /// submission. PerRun: its progress is cleared at the end of each run.
    /// </summary>
    public enum QuestLifecycle
    {
        None,
        Repeatable,
        PerRun
    }
}
