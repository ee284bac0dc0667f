namespace DALROVO.POBUtilities
{
    /// <summary>
    /// Diagnostic-only labels for the Endless reload path selected by menu Continue.
    /// These values never grant rewards, persist data, or alter Continue behavior.
    /// </summary>
    public enum EndlessResumeKind
    {
        /// <summary>
        /// Explicit values keep logged labels stable.
        /// </summary>
        NormalContinue = 0,
        ResumeNewEndlessCheckpoint = 1,
        RepairNewEndlessCheckpoint = 2,
        CompanionNotReconstructable = 3,
        FallbackToBase = 4
    }
}
