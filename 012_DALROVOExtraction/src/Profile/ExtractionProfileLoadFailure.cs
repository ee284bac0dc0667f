namespace DALROVO.Extraction
{
    /// <summary>
    /// Why a profile could not be loaded.
    /// </summary>
    public enum ExtractionProfileLoadFailure
    {
        None,
        ReadFailed,
        Unreadable,
        Corrupted,
        UnsupportedSchema,
    }
}
