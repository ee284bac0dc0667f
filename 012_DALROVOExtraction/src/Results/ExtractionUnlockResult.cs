namespace DALROVO.Extraction
{
    /// <summary>
    /// How unlocking a map or lock ended.
    /// </summary>
    public enum ExtractionUnlockResult
    {
        Unlocked,
        AlreadyUnlocked,
        Confirmed,
        LockedButVisible,
        Failed,
    }
}
