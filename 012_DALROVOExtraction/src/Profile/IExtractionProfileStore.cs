namespace DALROVO.Extraction
{
    /// <summary>
    /// Loads the profile and commits drafts of it. LoadProfile and SaveProfile are the older
    /// single-call forms.
    /// </summary>
    public interface IExtractionProfileStore
    {
        ExtractionProfileLoadResult Load();

        ExtractionProfileCommitResult Commit(ExtractionProfileDraft draft);

        ExtractionProfileSaveData LoadProfile();

        ExtractionProfileCommitResult SaveProfile(ExtractionProfileSaveData profile);
    }
}
