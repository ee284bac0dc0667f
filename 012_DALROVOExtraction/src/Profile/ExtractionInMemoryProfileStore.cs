/*
 * Keeps the whole profile as JSON text plus a counter. Every load deserializes the text again, and
 * every commit checks the draft's base revision against the current one before replacing the text.
 * The LoadProfile and SaveProfile pair remembers the last load so a save can form its draft from
 * it.
 */
using System.Globalization;

namespace DALROVO.Extraction
{
    /// <summary>
    /// A profile store that keeps the profile in memory only (demo and fallback runs). It stores
    /// the serialized text, so loads and drafts are independent copies, and each commit bumps the
    /// revision so a stale draft is refused like a file store would.
    /// </summary>
    public sealed class ExtractionInMemoryProfileStore : IExtractionProfileStore
    {
        private string json;
        private int revision;
        private ExtractionProfileLoadResult lastLegacyLoad;

        /// <summary>
        /// The revision reads as the Missing marker until the first commit stores text. After the
        /// first commit the counter is 1, so it reads "1".
        /// </summary>
        private string Revision => json == null ? ExtractionProfileRevision.Missing : revision.ToString(CultureInfo.InvariantCulture);

        public ExtractionProfileLoadResult Load()
        {
            ExtractionProfileSaveData profile = json == null
                ? ExtractionProfileSaveData.CreateEmpty()
                : ExtractionProfileSerialization.FromJson(json);
            // No stored text yields a new empty profile under the Missing revision.
            return ExtractionProfileLoadResult.Loaded(profile, Revision, savesReadOnly: false);
        }

        public ExtractionProfileCommitResult Commit(ExtractionProfileDraft draft)
        {
            if (draft?.Profile == null)
            {
                // Failures return a fresh load, so the caller has the current profile and revision
                // to retry with.
                return ExtractionProfileCommitResult.Failed(ExtractionProfileCommitFailure.InvalidDraft, "Profile draft is required.", Load());
            }

            if (draft.BaseRevision != Revision)
            {
                return ExtractionProfileCommitResult.Failed(ExtractionProfileCommitFailure.RevisionConflict, "The profile changed after it was loaded.", Load());
            }

            // The profile is initialized before it is serialized, so later loads read the
            // initialized form.
            draft.Profile.EnsureInitialized();
            json = ExtractionProfileSerialization.ToJson(draft.Profile);
            revision++;
            return ExtractionProfileCommitResult.Succeeded(Load());
        }

        public ExtractionProfileSaveData LoadProfile()
        {
            lastLegacyLoad = Load();
            return lastLegacyLoad.Profile;
        }

        public ExtractionProfileCommitResult SaveProfile(ExtractionProfileSaveData profile)
        {
            // With no earlier load, a load is made now, so the save is based on the current
            // revision.
            lastLegacyLoad ??= Load();
            if (!lastLegacyLoad.TryCreateDraft(profile, out ExtractionProfileDraft draft))
            {
                return ExtractionProfileCommitResult.Failed(ExtractionProfileCommitFailure.InvalidDraft, "Profile is required.", lastLegacyLoad);
            }

            ExtractionProfileCommitResult result = Commit(draft);
            if (result.Success)
            {
                // A successful save replaces the remembered load, so the next SaveProfile builds
                // on the new revision instead of conflicting with its own save.
                lastLegacyLoad = result.Snapshot;
            }

            return result;
        }
    }
}
