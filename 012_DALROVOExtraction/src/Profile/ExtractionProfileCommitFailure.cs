namespace DALROVO.Extraction
{
    /// <summary>
    /// Why a profile commit was refused or failed, by the step that failed.
    /// </summary>
    public enum ExtractionProfileCommitFailure
    {
        None,
        InvalidDraft,
        InvalidMutation,
        LoadFailed,
        NotWritable,
        SerializationFailed,
        RevisionConflict,
        PrepareFailed,
        WriteTemporaryFailed,
        ReadbackFailed,
        ReplaceFailed,
        WriteFailed,
        PersistFailed,
    }
}
