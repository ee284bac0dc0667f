namespace TelnoLio.Quest
{
    /// <summary>
    /// A quest's place in its lifecycle. Inactive is 0: not accepted yet. Successful means every
    /// condition is met and the quest waits to be submitted; TheEnd means it was submitted. The
    /// other names are the spellings the game uses for the same states.
    /// </summary>
    public enum QuestState
    {
        Inactive,
        Active,
        Successful,
        TheEnd,

        Locked = Inactive,
        NotStarted = Inactive,
        Completed = Successful,
        ReadyToTurnIn = Successful,
        Submitted = TheEnd
    }
}
