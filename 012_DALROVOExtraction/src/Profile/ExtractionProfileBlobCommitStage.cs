namespace DALROVO.Extraction
{
    /// <summary>
    /// The steps of writing the profile file: make the folder, write a temporary file, read it
    /// back, replace the live file.
    /// </summary>
    public enum ExtractionProfileBlobCommitStage
    {
        PrepareDirectory,
        WriteTemporary,
        ReadbackTemporary,
        ReplaceFinal,
    }
}
