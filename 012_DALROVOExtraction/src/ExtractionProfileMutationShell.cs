/*
 * Wraps profile persistence in three layers. A cache remembers the last successful load of a
 * JSON-backed store. A shell turns a load into an editable draft and commits it. A coordinator
 * runs operations through the profile's operation journal so a repeated call with the same id is
 * replayed instead of applied twice. The coordinator opens a fresh draft on every call and lets
 * TryPrepare classify the operation; it commits only after the journal entry is updated, and any
 * earlier failure ends the call with nothing committed to the store.
 */
using DALROVO;
using UnityEngine;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Serves repeated loads from memory until a commit fails or replaces the cached result.
    /// </summary>
    internal sealed class ExtractionRuntimeProfileStoreCache : IExtractionProfileStore
    {
        private readonly IExtractionProfileStore inner;
        private ExtractionProfileLoadResult cachedLoad;
        private ExtractionProfileSaveData cachedProfile;
        private bool hasCachedLoad;
        private ExtractionProfileLoadResult lastLegacyLoad;

        internal ExtractionRuntimeProfileStoreCache(IExtractionProfileStore inner)
        {
            this.inner = inner;
        }

        /// <summary>
        /// Only ExtractionJsonProfileStore is wrapped; null, an existing cache and any other store
        /// come back unchanged, so wrapping twice never stacks caches.
        /// </summary>
        internal static IExtractionProfileStore WrapIfNeeded(
            IExtractionProfileStore store)
        {
            if (store == null || store is ExtractionRuntimeProfileStoreCache)
            {
                return store;
            }

            return store is ExtractionJsonProfileStore
                ? new ExtractionRuntimeProfileStoreCache(store)
                : store;
        }

        /// <summary>
        /// Only successful loads are cached, so a failed or null load is retried against the inner
        /// store on the next call. A cached load is returned as the same object each time.
        /// </summary>
        public ExtractionProfileLoadResult Load()
        {
            if (this.hasCachedLoad)
            {
                return this.cachedLoad;
            }

            var loaded = this.inner.Load();
            if (loaded != null && loaded.Success)
            {
                this.SetCache(loaded);
            }

            return loaded;
        }

        /// <summary>
        /// Reference equality decides the source: when Load returned the cached object, the profile
        /// captured at cache time is used instead of loaded.Profile. Returns false whenever no
        /// profile is available.
        /// </summary>
        internal bool TryGetProfileSnapshot(
            out ExtractionProfileLoadResult loaded,
            out ExtractionProfileSaveData profile)
        {
            loaded = this.Load();
            if (this.hasCachedLoad && loaded == this.cachedLoad)
            {
                profile = this.cachedProfile;
                return profile != null;
            }

            profile = loaded?.Profile;
            return profile != null;
        }

        /// <summary>
        /// Every commit goes through UpdateAfterCommit, so a commit without a successful snapshot
        /// clears the cache.
        /// </summary>
        public ExtractionProfileCommitResult Commit(
            ExtractionProfileDraft draft)
        {
            var result = this.inner.Commit(draft);
            this.UpdateAfterCommit(result);
            return result;
        }

        /// <summary>
        /// Remembers the load it returned so a later SaveProfile builds its draft from that same
        /// base.
        /// </summary>
        public ExtractionProfileSaveData LoadProfile()
        {
            this.lastLegacyLoad = this.Load();
            return this.lastLegacyLoad?.Profile;
        }

        public ExtractionProfileCommitResult SaveProfile(
            ExtractionProfileSaveData profile)
        {
            // A save without an earlier LoadProfile loads now and drafts against that result.
            if (this.lastLegacyLoad == null)
            {
                this.lastLegacyLoad = this.Load();
            }

            if (this.lastLegacyLoad == null
                || !this.lastLegacyLoad.TryCreateDraft(profile, out var draft))
            {
                return ExtractionProfileCommitResult.Failed(
                    ExtractionProfileCommitFailure.LoadFailed,
                    this.lastLegacyLoad?.Message
                        ?? "Profile load returned no result.",
                    this.lastLegacyLoad);
            }

            var commitResult = this.Commit(draft);
            // Only a successful commit advances the base; after a failure the next save drafts
            // against the older load again.
            if (commitResult != null && commitResult.Success)
            {
                this.lastLegacyLoad = commitResult.Snapshot;
            }

            return commitResult;
        }

        private void UpdateAfterCommit(ExtractionProfileCommitResult result)
        {
            // A successful snapshot becomes the new cache. Anything else, including a null result,
            // clears it so the next Load reads the inner store.
            if (result?.Snapshot != null && result.Snapshot.Success)
            {
                this.SetCache(result.Snapshot);
                return;
            }

            this.cachedLoad = null;
            this.cachedProfile = null;
            this.hasCachedLoad = false;
        }

        /// <summary>
        /// Expects a non-null result; both callers pass only results already checked for Success.
        /// </summary>
        private void SetCache(ExtractionProfileLoadResult loaded)
        {
            this.cachedLoad = loaded;
            this.cachedProfile = loaded.Profile;
            this.hasCachedLoad = true;
        }
    }

    /// <summary>
    /// Holds the draft between TryBegin and TryCommit; Profile reads through to the draft, so
    /// changes made on it are what gets committed.
    /// </summary>
    internal sealed class ExtractionProfileMutation
    {
        internal ExtractionProfileMutation(
            ExtractionProfileDraft draft)
        {
            this.Draft = draft;
        }

        internal ExtractionProfileDraft Draft { get; }

        public ExtractionProfileSaveData Profile => this.Draft.Profile;
    }

    internal sealed class ExtractionProfileCommitShell
    {
        private readonly IExtractionProfileStore store;

        public ExtractionProfileCommitShell(
            IExtractionProfileStore store)
        {
            this.store = store;
        }

        /// <summary>
        /// Loads and creates a draft. A missing store and a load that cannot produce a draft are
        /// both logged and return false with mutation null.
        /// </summary>
        public bool TryBegin(out ExtractionProfileMutation mutation)
        {
            mutation = null;
            if (this.store == null)
            {
                Debug.LogError("[Extraction] 无法开始 Profile 事务：store 不可用。");
                return false;
            }

            var loaded = this.store.Load();
            if (loaded == null || !loaded.TryCreateDraft(out var draft))
            {
                var detail = loaded?.Message ?? "Profile load returned no result.";
                Debug.LogError("[Extraction] 无法开始 Profile 事务：" + detail);
                return false;
            }

            mutation = new ExtractionProfileMutation(draft);
            return true;
        }

        /// <summary>
        /// On return, result is never null: a missing store or draft yields InvalidMutation, a null
        /// store answer becomes PersistFailed, and every failure is logged.
        /// </summary>
        public bool TryCommit(
            ExtractionProfileMutation mutation,
            out ExtractionProfileCommitResult result)
        {
            if (this.store == null || mutation?.Draft == null)
            {
                result = ExtractionProfileCommitResult.Failed(
                    ExtractionProfileCommitFailure.InvalidMutation,
                    "Profile mutation is required.",
                    null);
                LogFailure(result);
                return false;
            }

            result = this.store.Commit(mutation.Draft);
            if (result != null && result.Success)
            {
                return true;
            }

            if (result == null)
            {
                result = ExtractionProfileCommitResult.Failed(
                    ExtractionProfileCommitFailure.PersistFailed,
                    "Profile store returned no commit result.",
                    null);
            }

            LogFailure(result);
            return false;
        }

        private static void LogFailure(ExtractionProfileCommitResult result)
        {
            Debug.LogError($"[Extraction] Profile 事务提交失败（{result.Failure}）：{result.Message}");
        }
    }

    internal sealed class ExtractionProfileOperationCoordinator
    {
        private readonly ExtractionProfileCommitShell commits;

        internal ExtractionProfileOperationCoordinator(
            IExtractionProfileStore store)
        {
            this.commits = new ExtractionProfileCommitShell(store);
        }

        /// <summary>
        /// outcome is DomainCommitted even when the method returns false, so callers must check the
        /// return value first.
        /// </summary>
        internal bool TryCommitOperation(
            string operationId,
            string operationType,
            string payloadHash,
            System.Func<ExtractionProfileSaveData, bool> applyDomain,
            out ExtractionProfileOperationOutcome outcome)
        {
            outcome = ExtractionProfileOperationOutcome.DomainCommitted;
            if (applyDomain == null
                || !this.commits.TryBegin(out var mutation))
            {
                return false;
            }

            // TryPrepare looks up the operation in the draft's journal and chooses a replay
            // action; a refusal ends the call with nothing committed.
            if (!ExtractionOperationJournalService.TryPrepare(
                    mutation.Profile.OperationJournal,
                    operationId,
                    operationType,
                    payloadHash,
                    out var entry,
                    out var replayAction))
            {
                return false;
            }

            switch (replayAction)
            {
                // Applies the domain change to the draft, marks the entry committed and persists
                // both in one commit. If any step fails, the store is not written.
                case ExtractionOperationReplayAction.Execute:
                    if (!applyDomain(mutation.Profile)
                        || !ExtractionOperationJournalService.TryMarkCommitted(entry)
                        || !this.commits.TryCommit(
                            mutation,
                            out _))
                    {
                        return false;
                    }

                    outcome = ExtractionProfileOperationOutcome.DomainCommitted;
                    return true;
                // No domain change is applied and nothing is written; the caller is told
                // presentation is still pending.
                case ExtractionOperationReplayAction.ResumePresentation:
                    outcome = ExtractionProfileOperationOutcome.PresentationPending;
                    return true;
                case ExtractionOperationReplayAction.ReturnTerminal:
                    return TryResolveTerminalOutcome(entry, out outcome);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Marks an existing journal entry completed without any domain change; Execute and unknown
        /// actions return false.
        /// </summary>
        internal bool TryCompleteOperation(
            string operationId,
            string operationType,
            string payloadHash,
            out ExtractionProfileOperationOutcome outcome)
        {
            outcome = ExtractionProfileOperationOutcome.DomainCommitted;
            if (!this.commits.TryBegin(out var mutation))
            {
                return false;
            }

            var entryCount = mutation.Profile.OperationJournal.Entries.Count;
            if (!ExtractionOperationJournalService.TryPrepare(
                    mutation.Profile.OperationJournal,
                    operationId,
                    operationType,
                    payloadHash,
                    out var entry,
                    out var replayAction))
            {
                return false;
            }

            // If TryPrepare had to add an entry, the operation was unknown and the call fails
            // without committing: 3 entries before and 4 after returns false.
            if (mutation.Profile.OperationJournal.Entries.Count
                != entryCount)
            {
                return false;
            }

            switch (replayAction)
            {
                case ExtractionOperationReplayAction.ResumePresentation:
                    if (!ExtractionOperationJournalService.TryMarkCompleted(entry)
                        || !this.commits.TryCommit(mutation, out _))
                    {
                        return false;
                    }

                    outcome = ExtractionProfileOperationOutcome.Completed;
                    return true;
                case ExtractionOperationReplayAction.ReturnTerminal:
                    return TryResolveTerminalOutcome(entry, out outcome);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Maps a finished entry to its outcome: Completed gives AlreadyCompleted and RolledBack
        /// gives AlreadyCompensated. Any other or unreadable state returns false.
        /// </summary>
        private static bool TryResolveTerminalOutcome(
            ExtractionOperationJournalEntry entry,
            out ExtractionProfileOperationOutcome outcome)
        {
            outcome = ExtractionProfileOperationOutcome.DomainCommitted;
            if (entry == null || !entry.TryGetState(out var state))
            {
                return false;
            }

            switch (state)
            {
                case ExtractionOperationState.Completed:
                    outcome = ExtractionProfileOperationOutcome.AlreadyCompleted;
                    return true;
                case ExtractionOperationState.RolledBack:
                    outcome = ExtractionProfileOperationOutcome.AlreadyCompensated;
                    return true;
                default:
                    return false;
            }
        }
    }
}
