namespace DALROVO.Extraction
{
    /// <summary>
    /// Where the profile text is kept. TryCommit writes only when the stored revision is still
    /// expectedRevision.
    /// </summary>
    public interface IExtractionProfileBlobStore
    {
        ExtractionProfileBlobLoadResult Load();

        ExtractionProfileBlobCommitResult TryCommit(string expectedRevision, string json);
    }
}
