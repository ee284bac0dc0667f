/*
 * Holds at most one process-wide competitive context for the current run, set by Activate and
 * removed by Clear. The context pairs the generation descriptor with its certified commit
 * manifest, ruleset manifest, board key and weekly rules. Create validates these parts and applies
 * workshop integrity state to the descriptor, while Downgrade and FailClosedOnCheckpointFailure
 * only move Eligibility away from Eligible and bump EligibilityRevision. TryAdoptCommit replaces
 * the commit only with a Complete, hash-verified manifest for the same descriptor. Upload callers
 * go through TryGetCurrentUpload, which runs TryGetUpload's ordered checks and returns the first
 * rejection found or a finished upload bundle.
 */
using System;
using DALROVO.Utilities.BlueprintV2;

namespace DALROVO
{
    /// <summary>
    /// Minimal cross-scene bridge for one complete hosted-mode run. Stores
    /// generation/commit references. The descriptor Eligibility is the sole
    /// live authority; RulesetManifest.Mode remains the effective leaderboard
    /// route. Upload eligibility is derived again at completion against
    /// durable integrity state.
    /// </summary>
    public sealed class CompetitiveRunContext
    {
        /// <summary>
        /// Static, so it outlives scene changes; null means no competitive run is active.
        /// </summary>
        public static CompetitiveRunContext Current { get; private set; }

        public RunGenerationDescriptor Generation { get; }
        /// <summary>
        /// Commit is the only reference that can change after construction, and TryAdoptCommit is
        /// the only method that changes it.
        /// </summary>
        public RunCommitManifest Commit { get; private set; }
        public CompetitiveRulesetManifest RulesetManifest { get; }
        public SelectedWeeklyRuleSet SelectedWeeklyRules { get; }
        public string BoardKey { get; }

        CompetitiveRunContext(
            RunGenerationDescriptor generation,
            RunCommitManifest commit,
            CompetitiveRulesetManifest rulesetManifest,
            string boardKey,
            SelectedWeeklyRuleSet selectedWeeklyRules)
        {
            Generation = generation;
            Commit = commit;
            RulesetManifest = rulesetManifest;
            BoardKey = boardKey;
            SelectedWeeklyRules = selectedWeeklyRules;
        }

        public static CompetitiveRunContext Create(
            RunGenerationDescriptor generation,
            RunCommitManifest commit,
            CompetitiveRulesetManifest rulesetManifest,
            string boardKey,
            SelectedWeeklyRuleSet selectedWeeklyRules)
        {
            // Throws instead of returning null, so callers must pass a descriptor with an
            // identity, a commit and a ruleset. The board key and weekly rules may be null; a null
            // or blank key is rejected later by TryGetUpload.
            if (generation?.Identity == null)
                throw new ArgumentException("Generation descriptor identity is required.", nameof(generation));
            if (commit == null)
                throw new ArgumentNullException(nameof(commit));
            if (rulesetManifest == null)
                throw new ArgumentNullException(nameof(rulesetManifest));
            WorkshopSessionIntegrity.ApplyToNewRun(generation);
            return new CompetitiveRunContext(generation, commit, rulesetManifest, boardKey,
                                             selectedWeeklyRules);
        }

        /// <summary>
        /// Replaces any existing context without checks; passing null has the same effect as Clear.
        /// </summary>
        public static void Activate(CompetitiveRunContext context)
        {
            Current = context;
        }

        public static void Clear()
        {
            Current = null;
        }

        /// <summary>
        /// True only when the generation has the requested run mode and the ruleset routes to the
        /// matching board: Basic with SpeedRun, Endless with NewEndless, WeeklyChallenge with
        /// Weekly. Any other mode, including None, gives false.
        /// </summary>
        public bool IsForRunMode(GameRunMode runMode)
        {
            if (Generation?.Identity == null || RulesetManifest == null)
                return false;
            if (Generation.RunMode != runMode)
                return false;
            switch (runMode)
            {
                case GameRunMode.Basic:
                    return RulesetManifest.Mode == CompetitiveMode.SpeedRun;
                case GameRunMode.Endless:
                    return RulesetManifest.Mode == CompetitiveMode.NewEndless;
                case GameRunMode.WeeklyChallenge:
                    return RulesetManifest.Mode == CompetitiveMode.Weekly;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Refuses to set Eligible and refuses to change a run that is already ineligible. As a
        /// result the first downgrade reason sticks, and this method raises the revision at most
        /// once.
        /// </summary>
        public bool Downgrade(CompetitiveEligibility eligibility)
        {
            if (eligibility == CompetitiveEligibility.Eligible ||
                Generation.Eligibility != CompetitiveEligibility.Eligible)
                return false;
            Generation.Eligibility = eligibility;
            Generation.EligibilityRevision = checked(Generation.EligibilityRevision + 1);
            return true;
        }

        /// <summary>
        /// Moves both the active context's descriptor, when its RunId matches, and the passed
        /// descriptor to IntegrityFailure. When both are the same object, the second check finds it
        /// already ineligible, so the revision rises only once. When they are distinct objects,
        /// each is bumped. Returns true if either changed.
        /// </summary>
        internal static bool FailClosedOnCheckpointFailure(
            RunGenerationDescriptor descriptor)
        {
            bool downgraded = false;
            if (Current != null && descriptor != null
                && StringComparer.Ordinal.Equals(Current.Generation?.RunId,
                                                 descriptor.RunId))
                downgraded = Current.Downgrade(CompetitiveEligibility.IntegrityFailure);
            if (descriptor != null &&
                descriptor.Eligibility == CompetitiveEligibility.Eligible)
            {
                descriptor.Eligibility = CompetitiveEligibility.IntegrityFailure;
                descriptor.EligibilityRevision = checked(descriptor.EligibilityRevision + 1);
                downgraded = true;
            }
            return downgraded;
        }

        /// <summary>
        /// Keeps the previous Commit unless the new manifest is Complete, its descriptor matches
        /// Generation field by field, its RunId matches, and its stored hash equals a freshly
        /// computed RunCommitHasher hash. An exception from hashing counts as a rejection.
        /// </summary>
        internal bool TryAdoptCommit(RunCommitManifest manifest)
        {
            if (manifest == null
                || manifest.State != RunCommitState.Complete
                || !DescriptorsMatch(manifest.Descriptor, Generation)
                || !StringComparer.Ordinal.Equals(manifest.RunId, Generation.RunId)
                || string.IsNullOrEmpty(manifest.RunCommitHash))
                return false;
            try
            {
                if (!StringComparer.Ordinal.Equals(
                    RunCommitHasher.Compute(manifest),
                    manifest.RunCommitHash))
                    return false;
            }
            catch
            {
                return false;
            }
            Commit = manifest;
            return true;
        }

        /// <summary>
        /// Revalidates current finalised state and the revocation ledger before
        /// allowing a transport call.
        /// </summary>
        public bool TryGetUpload(
            out CompetitiveRunDescriptor descriptor,
            out CompetitiveUploadRejection rejection)
        {
            // Modding is checked first, so a modded session reports ModdedSession even when the
            // generation or its identity is missing.
            descriptor = null;
            if (WorkshopSessionIntegrity.IsModded
                || (Generation?.IsModded ?? false)
                || Generation?.Eligibility == CompetitiveEligibility.Modded)
            {
                rejection = CompetitiveUploadRejection.ModdedSession;
                return false;
            }
            if (Generation?.Identity == null)
            {
                rejection = CompetitiveUploadRejection.NoActiveContext;
                return false;
            }
            if (Generation.Eligibility != CompetitiveEligibility.Eligible)
            {
                rejection = CompetitiveUploadRejection.NotEligible;
                return false;
            }
            // The commit is hashed again on every call, so a manifest whose fields changed after
            // it was adopted is rejected here.
            if (!IsCommitValid())
            {
                rejection = CompetitiveUploadRejection.CommitInvalid;
                return false;
            }
            // The revocation ledger is queried at upload time for the current save slot, so a
            // revocation recorded after activation still blocks the upload.
            var ledger = RunIntegrityRevocationGate.Query(
                SaveUtilities.CurrentSlotIndex, Generation.RunId);
            if (!ledger.IsReadable)
            {
                rejection = CompetitiveUploadRejection.LedgerUnavailable;
                return false;
            }
            if (ledger.IsRevoked)
            {
                rejection = CompetitiveUploadRejection.Revoked;
                return false;
            }
            // The ruleset must still certify the content revision, and its algorithm version,
            // profile version and ruleset revision must equal the generation identity's.
            if (!RulesetManifest.ValidateContentRevision(
                    Generation.Identity.ContentRevision,
                    out _)
                || RulesetManifest.AlgorithmVersion !=
                   Generation.Identity.AlgorithmVersion
                || RulesetManifest.ProfileVersion !=
                   Generation.Identity.ProfileVersion
                || !StringComparer.Ordinal.Equals(RulesetManifest.RulesetRevision,
                   Generation.Identity.RulesetRevision))
            {
                rejection = CompetitiveUploadRejection.ManifestInvalid;
                return false;
            }
            // Weekly uploads need a non-empty selected rule set whose content equals the rule set
            // recorded in the commit.
            if (RulesetManifest.Mode == CompetitiveMode.Weekly
                && (SelectedWeeklyRules == null
                    || SelectedWeeklyRules.Entries.Count == 0
                    || Commit.SelectedWeeklyRules == null
                    || !SelectedWeeklyRuleSet.ContentEquals(
                        SelectedWeeklyRules, Commit.SelectedWeeklyRules)))
            {
                rejection = CompetitiveUploadRejection.RuleSetInvalid;
                return false;
            }
            // The key must be non-blank and at most 127 characters; a 128-character key, for
            // example, is rejected.
            if (string.IsNullOrWhiteSpace(BoardKey)
                || BoardKey.Length > 127)
            {
                rejection = CompetitiveUploadRejection.BoardKeyInvalid;
                return false;
            }
            descriptor = new CompetitiveRunDescriptor
            {
                BoardKey = BoardKey,
                Generation = Generation,
                Commit = Commit,
                RulesetManifest = RulesetManifest,
                SelectedWeeklyRules = SelectedWeeklyRules,
            };
            rejection = CompetitiveUploadRejection.None;
            return true;
        }
        /// <summary>
        /// Static convenience path. Uses the currently active context
        /// and returns a descriptor only after all upload invariants pass.
        /// </summary>
        public static bool TryGetCurrentUpload(
            out CompetitiveRunDescriptor descriptor,
            out CompetitiveUploadRejection rejection)
        {
            if (Current == null)
            {
                descriptor = null;
                rejection = CompetitiveUploadRejection.NoActiveContext;
                return false;
            }
            return Current.TryGetUpload(out descriptor, out rejection);
        }

        /// <summary>
        /// Explicit-mode upload accessor: delegates to
        /// <see cref="TryGetUpload(out CompetitiveRunDescriptor, out CompetitiveUploadRejection)"/>
        /// only after <see cref="IsForRunMode(GameRunMode)"/> confirms the
        /// requested mode matches the active context. Returns
        /// <see cref="CompetitiveUploadRejection.ModeMismatch"/> otherwise.
        /// </summary>
        public static bool TryGetCurrentUpload(
            CompetitiveMode expectedMode,
            out CompetitiveRunDescriptor descriptor,
            out CompetitiveUploadRejection rejection)
        {
            if (Current == null)
            {
                descriptor = null;
                rejection = CompetitiveUploadRejection.NoActiveContext;
                return false;
            }
            // Unknown modes map to None, which IsForRunMode rejects, so they report ModeMismatch.
            var requestedRunMode = expectedMode switch
            {
                CompetitiveMode.SpeedRun => GameRunMode.Basic,
                CompetitiveMode.NewEndless => GameRunMode.Endless,
                CompetitiveMode.Weekly => GameRunMode.WeeklyChallenge,
                _ => GameRunMode.None,
            };
            if (!Current.IsForRunMode(requestedRunMode))
            {
                // These fallbacks keep the warning readable when the generation or the ruleset is
                // null.
                var activeGenerationMode = Current.Generation?.RunMode.ToString()
                    ?? "<null>";
                var activeRulesetMode = Current.RulesetManifest != null
                    ? Current.RulesetManifest.Mode.ToString()
                    : "<null>";
                var activeRunId = Current.Generation?.RunId ?? "<null>";
                UnityEngine.Debug.LogWarning(
                    $"[CompetitiveRun] Upload context mode mismatch: " +
                    $"expected={expectedMode}, " +
                    $"actualRunMode={activeGenerationMode}, " +
                    $"actualCompetitiveMode={activeRulesetMode}, " +
                    $"RunId='{activeRunId}'.");
                descriptor = null;
                rejection = CompetitiveUploadRejection.ModeMismatch;
                return false;
            }
            return Current.TryGetUpload(out descriptor, out rejection);
        }

        /// <summary>
        /// Reads Commit without a null check, relying on Create having required one; TryAdoptCommit
        /// only ever replaces it with a non-null manifest. It applies the same checks as
        /// TryAdoptCommit to the commit already held.
        /// </summary>
        bool IsCommitValid()
        {
            if (Commit.State != RunCommitState.Complete
                || !DescriptorsMatch(Commit.Descriptor, Generation)
                || !StringComparer.Ordinal.Equals(Commit.RunId, Generation.RunId)
                || string.IsNullOrEmpty(Commit.RunCommitHash))
                return false;
            try
            {
                return StringComparer.Ordinal.Equals(
                    RunCommitHasher.Compute(Commit),
                    Commit.RunCommitHash);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Null descriptors or identities never match, not even two nulls. Every listed field must
        /// be equal, with strings compared ordinally, and this includes CompetitiveBoardKey,
        /// Eligibility and EligibilityRevision. A descriptor downgraded after a commit therefore no
        /// longer matches that commit's descriptor.
        /// </summary>
        internal static bool DescriptorsMatch(
            RunGenerationDescriptor left,
            RunGenerationDescriptor right)
        {
            if (left?.Identity == null || right?.Identity == null)
                return false;
            var a = left.Identity;
            var b = right.Identity;
            return StringComparer.Ordinal.Equals(left.RunId, right.RunId)
                && left.RunMode == right.RunMode
                && left.RawSeed == right.RawSeed
                && left.MaxSteps == right.MaxSteps
                && StringComparer.Ordinal.Equals(
                    left.CompetitiveBoardKey, right.CompetitiveBoardKey)
                && left.Migration == right.Migration
                && left.Eligibility == right.Eligibility
                && left.EligibilityRevision == right.EligibilityRevision
                && StringComparer.Ordinal.Equals(a.AlgorithmId, b.AlgorithmId)
                && a.AlgorithmVersion == b.AlgorithmVersion
                && StringComparer.Ordinal.Equals(a.ContentSetId, b.ContentSetId)
                && StringComparer.Ordinal.Equals(a.ContentRevision, b.ContentRevision)
                && StringComparer.Ordinal.Equals(a.ProfileId, b.ProfileId)
                && a.ProfileVersion == b.ProfileVersion
                && StringComparer.Ordinal.Equals(a.RulesetRevision, b.RulesetRevision);
        }
    }
}
