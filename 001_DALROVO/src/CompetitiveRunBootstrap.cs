/*
 * Decides, when a Blueprint generation starts or is resumed, whether the run gets a live
 * competitive context. New runs go through TryActivate: the public overload resolves the ruleset
 * and leaderboard key through TryResolveCompetitiveRoute, and the internal overload checks the
 * content revision, writes a start checkpoint through RunCheckpointCommitCoordinator and only then
 * activates CompetitiveRunContext. Resumes go through TryRestore, which recovers the saved commit,
 * requires the save, the regenerated Blueprint and the commit manifest to agree, consults the
 * revocation gate and resolves the route again before activating. Run modes other than Basic,
 * Endless and WeeklyChallenge clear the context and succeed. Both paths can lower the descriptor's
 * Eligibility and bump EligibilityRevision, which changes what later descriptor comparisons
 * expect.
 */
using System;
using DALROVO.POBUtilities;
using DALROVO.Managers;
using DALROVO.Utilities.BlueprintV2;
using UnityEngine;

namespace DALROVO
{
    public static class CompetitiveRunBootstrap
    {
        /// <summary>
        /// Returns false with an error when the generation is missing or unsuccessful, when the
        /// route can't be resolved, or when the start commit fails. It returns true both when a
        /// context was activated and when the run continues without one.
        /// </summary>
        public static bool TryActivate(
            BlueprintGenerationResult generation,
            out string error)
        {
            error = null;
            var descriptor = generation?.Blueprint?.GenerationDescriptor;
            // The short-circuit reads generation.Success only after descriptor, and so generation,
            // is known to be non-null.
            if (descriptor?.Identity == null || !generation.Success)
            {
                error = "A successful Blueprint generation descriptor is required.";
                return false;
            }
            // Any other run mode has no competitive route. The previous context is cleared so a
            // stale one cannot carry into this run, and the call succeeds.
            if (descriptor.RunMode != GameRunMode.Basic
                && descriptor.RunMode != GameRunMode.Endless
                && descriptor.RunMode != GameRunMode.WeeklyChallenge)
            {
                CompetitiveRunContext.Clear();
                return true;
            }
            // The route is resolved before the internal overload runs, so a missing weekly or
            // season manager fails the start with its own error. For a debug weekly rule set,
            // resolving the route also downgrades the descriptor to NonCompetitiveMode.
            if (!TryResolveCompetitiveRoute(
                descriptor,
                generation.Blueprint.SelectedWeeklyRules,
                out var ruleset,
                out var boardKey,
                out error))
            {
                return false;
            }
            // Each new run gets a fresh default commit store for its start checkpoint.
            return TryActivate(
                generation,
                ruleset,
                boardKey,
                new SaveUtilities.Es3RunCommitStore(),
                out error);
        }

        /// <summary>
        /// Takes the ruleset, board key and commit store explicitly so a caller can supply them.
        /// The guard checks repeat the public overload's because this overload can be called
        /// directly.
        /// </summary>
        internal static bool TryActivate(
            BlueprintGenerationResult generation,
            CompetitiveRulesetManifest ruleset,
            string boardKey,
            IRunCommitStore commitStore,
            out string error)
        {
            error = null;
            var descriptor = generation?.Blueprint?.GenerationDescriptor;
            if (descriptor?.Identity == null || !generation.Success)
            {
                error = "A successful Blueprint generation descriptor is required.";
                return false;
            }
            if (descriptor.RunMode != GameRunMode.Basic
                && descriptor.RunMode != GameRunMode.Endless
                && descriptor.RunMode != GameRunMode.WeeklyChallenge)
            {
                CompetitiveRunContext.Clear();
                return true;
            }
            if (ruleset == null || commitStore == null)
            {
                error = "A competitive ruleset and run commit store are required.";
                return false;
            }

            // A content revision that the ruleset does not certify is fatal only for
            // WeeklyChallenge. Basic and Endless runs still start and are committed, but they lose
            // eligibility and their board key.
            if (!ruleset.ValidateContentRevision(
                descriptor.Identity.ContentRevision,
                out var validationFailure))
            {
                if (descriptor.RunMode == GameRunMode.WeeklyChallenge)
                {
                    error = $"{validationFailure} " +
                        $"Mode={descriptor.RunMode}, " +
                        $"ExpectedContentRevision={ruleset.ExpectedContentRevision ?? "<null>"}, " +
                        $"ActualContentRevision={descriptor.Identity.ContentRevision ?? "<null>"}.";
                    return false;
                }
                // Only an Eligible run is moved to RulesetMismatch, so an existing lower
                // eligibility reason is kept. The checked increment makes an overflow of the
                // revision counter throw instead of wrapping.
                if (descriptor.Eligibility == CompetitiveEligibility.Eligible)
                {
                    descriptor.Eligibility = CompetitiveEligibility.RulesetMismatch;
                    descriptor.EligibilityRevision = checked(
                        descriptor.EligibilityRevision + 1);
                }
                // The board key is cleared before the commit, so the committed descriptor records
                // no leaderboard for this run.
                descriptor.CompetitiveBoardKey = null;
                Debug.LogWarning(
                    "[CompetitiveRun] New run continued without competitive context because its content was not certified by the active manifest. " +
                    $"Mode={descriptor.RunMode}, Eligibility={descriptor.Eligibility}, " +
                    $"EligibilityRevision={descriptor.EligibilityRevision}, RunId={descriptor.RunId}, " +
                    $"ExpectedContentRevision={ruleset.ExpectedContentRevision ?? "<null>"}, " +
                    $"ActualContentRevision={descriptor.Identity.ContentRevision ?? "<null>"}, " +
                    $"Validation={validationFailure}");
            }
            else
            {
                // The resolved key is written into the descriptor before the commit, so the
                // manifest's descriptor carries it. On restore, TryResolveCompetitiveRoute reuses
                // a non-empty stored key instead of rebuilding one from the current season.
                descriptor.CompetitiveBoardKey = boardKey;
            }

            // The start checkpoint is commit sequence 1 with a single required Session replica.
            // Its id and storage key are derived from RunId: for example, RunId abc gives
            // checkpoint start:abc and key __RSTART__:abc:1.
            var payload = BuildStartReplicaPayload(generation);
            var commit = RunCheckpointCommitCoordinator.Commit(commitStore,
                new RunCommitRequest {
                    Descriptor = descriptor,
                    SelectedWeeklyRules = generation.Blueprint.SelectedWeeklyRules,
                    BlueprintHash = generation.BlueprintHash,
                    CheckpointId = "start:" + descriptor.RunId,
                    CommitSequence = 1L,
                    Replicas = new[] {
                        new RunCommitReplica {
                            Kind = RunReplicaKind.Session,
                            StorageKey = "__RSTART__:" + descriptor.RunId + ":1",
                            Payload = payload, Required = true
                        }
                    }
                });
            if (!commit.Success)
            {
                error = commit.Error;
                return false;
            }
            // The manifest is stored on the Blueprint before the eligibility check, so runs that
            // end up non-competitive also keep their start commit.
            generation.Blueprint.InitialCommitManifest = commit.Manifest;

            // Eligibility is read again after the mismatch and route checks, so a run downgraded
            // by either check clears any previous context instead of activating one.
            if (descriptor.Eligibility != CompetitiveEligibility.Eligible)
            {
                CompetitiveRunContext.Clear();
                return true;
            }

            // The descriptor identity and the commit manifest are both non-null at this point,
            // which Create requires. Create also applies workshop session integrity to the
            // descriptor before the context is built.
            CompetitiveRunContext.Activate(
                CompetitiveRunContext.Create(
                    descriptor,
                    commit.Manifest,
                    ruleset,
                    boardKey,
                    generation.Blueprint.SelectedWeeklyRules));
            return true;
        }

        /// <summary>
        /// Passing a null store makes the internal overload create the default store, which also
        /// selects the endless-specific recovery for Endless runs.
        /// </summary>
        public static bool TryRestore(
            BlueprintGenerationResult generation,
            LevelSaveData save,
            out string error)
        {
            return TryRestore(generation, save, null, out error);
        }

        /// <summary>
        /// Fails only when the save or its commit cannot be certified, or when the route or ruleset
        /// check fails. An ineligible non-weekly run, or a run whose ledger is unreadable or
        /// revoked, still resumes, but without competitive context.
        /// </summary>
        internal static bool TryRestore(
            BlueprintGenerationResult generation,
            LevelSaveData save,
            IRunCommitStore commitStore,
            out string error)
        {
            error = null;
            var descriptor = generation?.Blueprint?.GenerationDescriptor;
            // Unlike TryActivate, generation.Success is not checked here; only the descriptor
            // identity and the save are required.
            if (descriptor?.Identity == null || save == null)
            {
                error = "A regenerated Blueprint and LevelSave are required.";
                return false;
            }
            if (descriptor.RunMode != GameRunMode.Basic
                && descriptor.RunMode != GameRunMode.Endless
                && descriptor.RunMode != GameRunMode.WeeklyChallenge)
            {
                CompetitiveRunContext.Clear();
                return true;
            }

            var ownsDefaultStore = commitStore == null;
            if (ownsDefaultStore)
                commitStore = new SaveUtilities.Es3RunCommitStore();

            RunRecoveryResult recovery;
            // Endless runs that use the default store recover through the SaveUtilities endless
            // path. All other runs, and any caller-supplied store, use the coordinator with the
            // save header's sequence and hash, falling back to 0 and null when the header is
            // missing.
            if (descriptor.RunMode == GameRunMode.Endless && ownsDefaultStore)
            {
                if (!SaveUtilities.TryRecoverEndlessCommitForLevelSave(
                    save, out recovery, out _, out error))
                    return false;
            }
            else
            {
                recovery = RunCheckpointCommitCoordinator.Recover(
                    commitStore, descriptor.RunId,
                    save.runCommitHeader?.CommitSequence ?? 0L,
                    save.runCommitHeader?.RunCommitHash);
            }
            var manifest = recovery.Manifest;
            // Rejects a missing header, and any header whose sequence or ordinal hash differs from
            // the recovered manifest.
            if (manifest == null || save.runCommitHeader == null
                || save.runCommitHeader.CommitSequence != manifest.CommitSequence
                || !StringComparer.Ordinal.Equals(
                    save.runCommitHeader.RunCommitHash,
                    manifest.RunCommitHash))
            {
                error = "Saved run commit header does not match a valid Complete generation.";
                return false;
            }
            // The manifest descriptor must match both the regenerated descriptor and the saved one
            // field by field, including Eligibility and EligibilityRevision. The Blueprint, save
            // and hybrid hashes must all equal the manifest's, and the weekly rule set is compared
            // only for WeeklyChallenge runs.
            bool identical =
                CompetitiveRunContext.DescriptorsMatch(manifest.Descriptor, descriptor)
                && CompetitiveRunContext.DescriptorsMatch(
                    manifest.Descriptor,
                    save.generationDescriptor)
                && StringComparer.Ordinal.Equals(
                    generation.BlueprintHash,
                    manifest.BlueprintHash)
                && StringComparer.Ordinal.Equals(save.blueprintHash, manifest.BlueprintHash)
                && StringComparer.Ordinal.Equals(
                    save.hybridHash,
                    manifest.HybridHash)
                && (descriptor.RunMode != GameRunMode.WeeklyChallenge
                    || SelectedWeeklyRuleSet.ContentEquals(
                        save.selectedWeeklyRules,
                        manifest.SelectedWeeklyRules));
            if (!identical)
            {
                error = "Saved run identity does not match its certified Complete commit.";
                return false;
            }
            // Non-weekly runs that are no longer Eligible resume without context. A weekly run in
            // that state goes on to the checks below, so its rule set and content revision must
            // still resolve or the resume fails.
            if (descriptor.RunMode != GameRunMode.WeeklyChallenge
                && descriptor.Eligibility != CompetitiveEligibility.Eligible)
            {
                generation.Blueprint.InitialCommitManifest = manifest;
                CompetitiveRunContext.Clear();
                Debug.LogWarning(
                    "[CompetitiveRun] Certified resume continued without competitive context. " +
                    $"Mode={descriptor.RunMode}, Eligibility={descriptor.Eligibility}, " +
                    $"Migration={descriptor.Migration}, RunId={descriptor.RunId}, " +
                    $"ContentRevision={descriptor.Identity.ContentRevision}.");
                return true;
            }

            // The ledger gate only decides whether competitive context is activated; an unreadable
            // or revoked ledger still lets the run continue.
            if (!IsResumeLedgerEligible(
                SaveUtilities.CurrentSlotIndex,
                descriptor.RunId,
                out var ledgerRejection))
            {
                generation.Blueprint.InitialCommitManifest = manifest;
                CompetitiveRunContext.Clear();
                Debug.LogWarning(
                    "[CompetitiveRun] Continue remains available, but competitive context was " +
                    $"not activated because the revocation gate returned {ledgerRejection}.");
                return true;
            }

            // The saved weekly rules are used here, so for a weekly run the manager must accept
            // and restore exactly the rule set that was saved.
            if (!TryResolveCompetitiveRoute(
                descriptor,
                save.selectedWeeklyRules,
                out var ruleset,
                out var boardKey,
                out error))
            {
                return false;
            }
            // Unlike a new run, a content revision mismatch on resume fails for every mode that
            // reaches this point. The ruleset's failure message is extended with the mode, the
            // eligibility and both revisions.
            if (!ruleset.ValidateContentRevision(
                descriptor.Identity.ContentRevision,
                out error))
            {
                error = $"{error} " +
                    $"Mode={descriptor.RunMode}, " +
                    $"Eligibility={descriptor.Eligibility}, " +
                    $"ExpectedContentRevision={ruleset.ExpectedContentRevision ?? "<null>"}, " +
                    $"ActualContentRevision={descriptor.Identity.ContentRevision ?? "<null>"}.";
                return false;
            }
            generation.Blueprint.InitialCommitManifest = manifest;
            // TryResolveCompetitiveRoute may have downgraded a debug weekly run, and a weekly run
            // can arrive here already ineligible, so eligibility is checked again before
            // activating.
            if (descriptor.Eligibility != CompetitiveEligibility.Eligible)
            {
                CompetitiveRunContext.Clear();
                return true;
            }
            CompetitiveRunContext.Activate(
                CompetitiveRunContext.Create(descriptor, manifest, ruleset, boardKey,
                    save.selectedWeeklyRules));
            return true;
        }

        /// <summary>
        /// Maps the revocation gate's answer for a slot and run to a rejection: unreadable gives
        /// LedgerUnavailable, revoked gives Revoked, and anything else gives None with true.
        /// Readability is checked first, so an unreadable ledger never reports Revoked.
        /// </summary>
        internal static bool IsResumeLedgerEligible(
            int slotIndex,
            string runId,
            out CompetitiveUploadRejection rejection)
        {
            var query = RunIntegrityRevocationGate.Query(slotIndex, runId);
            if (!query.IsReadable)
            {
                rejection = CompetitiveUploadRejection.LedgerUnavailable;
                return false;
            }
            if (query.IsRevoked)
            {
                rejection = CompetitiveUploadRejection.Revoked;
                return false;
            }
            rejection = CompetitiveUploadRejection.None;
            return true;
        }

        /// <summary>
        /// Picks the ruleset manifest and leaderboard key for a run. Weekly runs use the
        /// WeeklyChallengeManager's config; Endless uses the current season's endless board; every
        /// other mode that reaches here uses the season's speed-run board. A board key already
        /// stored in the descriptor wins over a newly built one.
        /// </summary>
        static bool TryResolveCompetitiveRoute(
            RunGenerationDescriptor descriptor,
            SelectedWeeklyRuleSet selectedWeeklyRules,
            out CompetitiveRulesetManifest manifest,
            out string boardKey,
            out string error)
        {
            manifest = null;
            boardKey = null;
            error = null;
            if (descriptor.RunMode == GameRunMode.WeeklyChallenge)
            {
                var weekly = MonoSingleton<WeeklyChallengeManager>.Instance;
                // TryRestoreSelectedRuleSet is called only when the config and the rules are both
                // present. A false result means the manager cannot take this rule set.
                if (weekly?.Config == null || selectedWeeklyRules == null
                    || !weekly.TryRestoreSelectedRuleSet(selectedWeeklyRules))
                {
                    error = "The active weekly rule set is unavailable or changed.";
                    return false;
                }
                manifest = CompetitiveRulesetManifest.ForWeekly(weekly.Config);
                // A debug rule set still succeeds, with the weekly manifest and a null board key,
                // but an Eligible run is moved to NonCompetitiveMode.
                if (weekly.UsesDebugRuleSet)
                {
                    if (descriptor.Eligibility == CompetitiveEligibility.Eligible)
                    {
                        descriptor.Eligibility = CompetitiveEligibility.NonCompetitiveMode;
                        descriptor.EligibilityRevision = checked(
                            descriptor.EligibilityRevision + 1);
                    }
                    boardKey = null;
                    return true;
                }
                boardKey = string.IsNullOrEmpty(descriptor.CompetitiveBoardKey)
                    ? weekly.LeaderboardName
                    : descriptor.CompetitiveBoardKey;
                return true;
            }

            var season = MonoSingleton<SeasonManager>.Instance?.CurrentSeason;
            if (season == null)
            {
                error = "The active season manifest is unavailable.";
                return false;
            }
            if (descriptor.RunMode == GameRunMode.Endless)
            {
                manifest = CompetitiveRulesetManifest.ForEndless(season);
                boardKey = string.IsNullOrEmpty(descriptor.CompetitiveBoardKey)
                    ? LeaderboardNameBuilder.NewEndless(season,
                        manifest.BoardRevision, manifest.ProfileVersion)
                    : descriptor.CompetitiveBoardKey;
            }
            else
            {
                manifest = CompetitiveRulesetManifest.ForSpeedRun(season);
                // The speed-run key depends on the difficulty selected in DifficultyPanel at the
                // time of the call, unless the descriptor already carries a key.
                boardKey = string.IsNullOrEmpty(descriptor.CompetitiveBoardKey)
                    ? LeaderboardNameBuilder.SpeedRun(season,
                        DifficultyPanel.CurrentDifficultyType,
                        manifest.BoardRevision, manifest.ProfileVersion)
                    : descriptor.CompetitiveBoardKey;
            }
            return true;
        }

        /// <summary>
        /// Writes a fixed tag, then the run id, the generation identity hash, the Blueprint hash
        /// and the weekly full rule-set hash, in that order, through the canonical writer. The tag
        /// and the order are part of the bytes, so changing either changes every new start payload.
        /// A run without weekly rules passes null for the last field.
        /// </summary>
        static byte[] BuildStartReplicaPayload(BlueprintGenerationResult generation)
        {
            var writer = new BlueprintCanonicalWriter();
            writer.WriteString("POB-COMPETITIVE-START-V1");
            writer.WriteString(generation.Blueprint.GenerationDescriptor.RunId);
            writer.WriteString(generation.GenerationIdentityHash);
            writer.WriteString(generation.BlueprintHash);
            writer.WriteString(generation.Blueprint.SelectedWeeklyRules?.FullRuleSetHash);
            return writer.ToArray();
        }
    }
}
