/*
 * Moves a saved run onto the BP2 blueprint pipeline. A save whose content revision still matches
 * is resumed. Otherwise a legacy save is migrated, or a BP2 save whose content changed is
 * converted. A migration walks a journal kept in save.migrationState through Prepared,
 * PrefixBuilt, Generated, Committed and Complete (or Failed), and writes it through the store
 * after each step when the store supports journals. Generation is deterministic from the
 * descriptor and legacy prefix, so retries regenerate and compare hashes instead of trusting
 * stored output. The commit carries two required replicas, a canonical target payload and the
 * canonical source payload, and TryBuildCommittedMigrationTargetPayload later rebuilds the target
 * bytes from the completed journal and the manifest.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DALROVO
{
    public static class RunMigrationCoordinator
    {
        /// <summary>
        /// Entry point. Every checked failure comes back as a result with a RunMigrationKind rather
        /// than an exception, and save is mutated in place (journal, descriptor, hashes, commit
        /// header). It can be called again after a crash or a failed attempt: an active journal is
        /// resumed rather than recreated.
        /// </summary>
        public static RunMigrationResult ResumeOrBegin(LevelSaveData save, DALROVO.Utilities.BlueprintV2.BlueprintContentSnapshot content, IRunCommitStore store)
        {
            // Nothing is read or written until all three inputs are present.
            if (save == null || content == null || store == null)
            {
                return Failure(RunMigrationKind.Invalid, "Save, content, and commit store are required.");
            }
            // Read classifies the save, and FutureUnsupported and Invalid stop here before any
            // content hashing or journal work.
            var read = BlueprintSaveCompatibility.Read(save);
            if (read.Kind == BlueprintSaveReadKind.FutureUnsupported)
            {
                return Failure(RunMigrationKind.FutureUnsupported, read.Reason);
            }
            if (read.Kind == BlueprintSaveReadKind.Invalid)
            {
                return Failure(RunMigrationKind.Invalid, read.Reason);
            }
            // The current content revision decides between the fast resume path and a conversion,
            // and it is baked into the target descriptor and run id.
            string contentRevision = DALROVO.Utilities.BlueprintV2.BlueprintFingerprint.ComputeContentRevision(content);
            // A journal counts as active in every phase except None and Complete, so Failed also
            // counts and a failed attempt is retried below rather than treated as finished.
            bool activeMigration = save.migrationState != null &&
                save.migrationState.Phase != RunMigrationPhase.None &&
                save.migrationState.Phase != RunMigrationPhase.Complete;
            // Fast path with no writes: a BP2 save with no active migration whose recorded content
            // revision equals the current one is only regenerated and checked. The comparison is
            // ordinal, so revisions that differ only in case count as changed.
            if (read.Kind == BlueprintSaveReadKind.Bp2 &&
                !activeMigration &&
                StringComparer.Ordinal.Equals(read.Descriptor.Identity.ContentRevision, contentRevision))
            {
                return read.Descriptor.Migration == DALROVO.Utilities.BlueprintV2.MigrationKind.None
                    ? ResumeExistingBp2(save, content)
                    : ResumeExistingMigratedBp2(save, content);
            }
            bool fromLegacyJson = read.Kind == BlueprintSaveReadKind.Legacy;
            // && binds tighter than ||, so this reads: legacy JSON, or an active journal for a
            // LegacyV1 migration, in a weekly run. Both are rejected.
            if ((fromLegacyJson || activeMigration && IsLegacyMigration(save)) && save.saveRunMode == GameRunMode.WeeklyChallenge)
            {
                return Failure(RunMigrationKind.LegacyWeeklyRejected, "Legacy weekly runs cannot be migrated to BP2.");
            }
            // Any other weekly save reaching here is BP2 that missed the fast path (changed
            // content revision or an active journal) and is refused too, so past this point the
            // run mode is never WeeklyChallenge.
            if (!fromLegacyJson && save.saveRunMode == GameRunMode.WeeklyChallenge)
            {
                return Failure(RunMigrationKind.Failed, "Weekly BP2 content identity changed and cannot be converted safely.");
            }

            // The legacy prefix is rebuilt from the save on every call, retries included, and
            // EnsureJournal later requires its hash to match the journaled one.
            var prefixResult = BlueprintLegacyPrefixBuilder.Build(save, content);
            if (!prefixResult.Success)
            {
                return Failure(RunMigrationKind.Invalid, prefixResult.Error);
            }
            // A journal whose descriptor is already LegacyV1 keeps the LegacyV1 kind even when the
            // save now reads as BP2. Eligibility and result kind follow the migration kind, e.g.
            // LegacyV1 gives LegacyMigrated and MigratedLegacy, and content conversion gives
            // ContentConverted and ConvertedBp2Content.
            var migration = fromLegacyJson || IsLegacyMigration(save)
                ? DALROVO.Utilities.BlueprintV2.MigrationKind.LegacyV1
                : DALROVO.Utilities.BlueprintV2.MigrationKind.Bp2ContentConversion;
            var eligibility = migration == DALROVO.Utilities.BlueprintV2.MigrationKind.LegacyV1
                ? DALROVO.Utilities.BlueprintV2.CompetitiveEligibility.LegacyMigrated
                : DALROVO.Utilities.BlueprintV2.CompetitiveEligibility.ContentConverted;
            var resultKind = migration == DALROVO.Utilities.BlueprintV2.MigrationKind.LegacyV1
                ? RunMigrationKind.MigratedLegacy
                : RunMigrationKind.ConvertedBp2Content;
            // The descriptor keeps the same run id and seed across retries, so each attempt
            // generates the same blueprint.
            var descriptor = BuildTargetDescriptor(save, content, contentRevision, prefixResult.RawSeed, migration, eligibility);
            // By default the source is the current save in canonical form, and the hash below is
            // taken over exactly these bytes.
            byte[] sourcePayload = BuildCanonicalSavePayload(save);
            string sourceHash = RunCommitHasher.ComputePayloadDigest(sourcePayload);
            // While a journal is not Complete and holds a backup, the backup replaces the live
            // save as the source, so each retry commits the bytes captured on the first attempt.
            // The backup must still hash to SourceSaveHash, or the call fails. A null
            // migrationState makes the pattern test fail, so the default is kept.
            if (save.migrationState?.Phase != RunMigrationPhase.Complete &&
                save.migrationState?.SourceBackupPayload is { Length: > 0 })
            {
                sourceHash = RunCommitHasher.ComputePayloadDigest(save.migrationState.SourceBackupPayload);
                if (!StringComparer.Ordinal.Equals(sourceHash, save.migrationState.SourceSaveHash))
                {
                    return Failure(RunMigrationKind.Invalid, "Migration source backup failed its certified hash.");
                }
                sourcePayload = (byte[])save.migrationState.SourceBackupPayload.Clone();
            }
            // EnsureJournal throws when a retry's run id or prefix hash differs from the journal,
            // and that is mapped to Invalid without writing anything.
            try
            {
                EnsureJournal(save, descriptor, prefixResult.Prefix, sourcePayload, sourceHash);
            }
            catch (Exception exception)
            {
                return Failure(RunMigrationKind.Invalid, exception.Message);
            }
            // Prepared is written first, then PrefixBuilt is written separately, so a stored
            // journal never skips the Prepared phase.
            if (!TryPersistJournal(store, save, out string persistenceError))
            {
                return Failure(RunMigrationKind.Failed, persistenceError);
            }
            save.migrationState.Phase = RunMigrationPhase.PrefixBuilt;
            if (!TryPersistJournal(store, save, out persistenceError))
            {
                return Failure(RunMigrationKind.Failed, persistenceError);
            }

            // The current step passed here is the save's total room count, and it only matters
            // when the descriptor has no MaxSteps.
            var request = BuildRequest(descriptor, content, prefixResult.Prefix, save.saveTotalRoomCount);
            // Generation is fed the legacy prefix through the request, and the result's hashes are
            // compared with any earlier commit below.
            DALROVO.Utilities.BlueprintV2.BlueprintGenerationResult generation = DALROVO.Utilities.BlueprintFactory.Generate(request, content);
            if (!generation.Success)
            {
                // On failure the journal is marked Failed and written best effort. The write
                // result is ignored because the generation error is what gets returned.
                save.migrationState.Phase = RunMigrationPhase.Failed;
                save.migrationState.Error = FormatGenerationError(generation);
                TryPersistJournal(store, save, out _);
                return new RunMigrationResult
                {
                    Success = false,
                    Kind = RunMigrationKind.Failed,
                    Prefix = prefixResult.Prefix,
                    Generation = generation,
                    Error = save.migrationState.Error
                };
            }
            // Generated also records the generation identity and blueprint hashes in the journal.
            save.migrationState.Phase = RunMigrationPhase.Generated;
            save.migrationState.TargetIdentityHash = generation.GenerationIdentityHash;
            save.migrationState.HybridHash = generation.BlueprintHash;
            if (!TryPersistJournal(store, save, out persistenceError))
            {
                return Failure(RunMigrationKind.Failed, persistenceError, generation);
            }

            // Covers a crash after a commit landed but before the journal reached Complete. A
            // Complete manifest for this run id with the same content revision must carry exactly
            // the regenerated blueprint hash, and it is then adopted without committing again. A
            // manifest with a different content revision is skipped and a new commit follows.
            var recovery = RunCheckpointCommitCoordinator.Recover(store, descriptor.RunId);
            if (recovery.Manifest is { State: RunCommitState.Complete })
            {
                if (StringComparer.Ordinal.Equals(recovery.Manifest.Descriptor?.Identity?.ContentRevision, descriptor.Identity.ContentRevision))
                {
                    if (!StringComparer.Ordinal.Equals(recovery.Manifest.BlueprintHash, generation.BlueprintHash))
                    {
                        save.migrationState.Phase = RunMigrationPhase.Failed;
                        save.migrationState.Error = "Recovered migration commit does not match deterministic regeneration.";
                        TryPersistJournal(store, save, out _);
                        return Failure(RunMigrationKind.Failed, save.migrationState.Error, generation);
                    }
                    // Adopting the recovered manifest marks the journal Complete, and that state
                    // is written next.
                    ApplyCommittedState(save, descriptor, recovery.Manifest, generation, prefixResult.Prefix);
                    if (!TryPersistJournal(store, save, out persistenceError))
                    {
                        return Failure(RunMigrationKind.Failed, persistenceError, generation);
                    }
                    return new RunMigrationResult
                    {
                        Success = true,
                        Kind = resultKind,
                        Prefix = prefixResult.Prefix,
                        Generation = generation,
                        CommitManifest = recovery.Manifest
                    };
                }
            }

            // The sequence is one past the highest stored for this run id, e.g. stored 1 and 3
            // give 4, and none gives 1. Checked arithmetic throws on overflow instead of wrapping.
            long sequence = NextSequence(store, descriptor.RunId);
            // The commit id embeds run id and sequence, e.g. run "abc" at sequence 4 gives
            // "migration:abc:4". It becomes the manifest's CheckpointId, which
            // TryBuildCommittedMigrationTargetPayload later matches against the journal's
            // CommitId.
            string commitId = "migration:" + descriptor.RunId + ":" + sequence;
            save.migrationState.CommitId = commitId;
            // Built from the save core, descriptor, blueprint hash and prefix hash, the same
            // inputs the later rebuild reads. The rebuild reproduces these bytes as long as the
            // manifest holds this descriptor and the save core fields are unchanged.
            byte[] targetPayload = BuildCanonicalTargetPayload(save, descriptor, generation, prefixResult.Prefix);
            var commitRequest = new RunCommitRequest
            {
                Descriptor = descriptor,
                SelectedWeeklyRules = content.SelectedWeeklyRules,
                BlueprintHash = generation.BlueprintHash,
                HybridHash = generation.BlueprintHash,
                CheckpointId = commitId,
                CommitSequence = sequence,
                Replicas = new[]
                {
                    new RunCommitReplica
                    {
                        // Both replicas are required, and their storage keys differ only by the
                        // target or source suffix, so one commit holds the post-migration and
                        // pre-migration snapshots side by side.
                        Kind = RunReplicaKind.MigrationTarget,
                        StorageKey = "__RM__:" + descriptor.RunId + ":" + sequence + ":target",
                        Payload = targetPayload,
                        Required = true
                    },
                    new RunCommitReplica
                    {
                        Kind = RunReplicaKind.Shadow,
                        StorageKey = "__RM__:" + descriptor.RunId + ":" + sequence + ":source",
                        Payload = sourcePayload,
                        Required = true
                    }
                }
            };
            // A failed commit marks the journal Failed and returns whatever manifest the commit
            // produced, so the caller can inspect it.
            RunCommitResult commit = RunCheckpointCommitCoordinator.Commit(store, commitRequest);
            if (!commit.Success)
            {
                save.migrationState.Phase = RunMigrationPhase.Failed;
                save.migrationState.Error = commit.Error;
                TryPersistJournal(store, save, out _);
                return new RunMigrationResult
                {
                    Success = false,
                    Kind = RunMigrationKind.Failed,
                    Prefix = prefixResult.Prefix,
                    Generation = generation,
                    CommitManifest = commit.Manifest,
                    Error = commit.Error
                };
            }

            // Committed is written before the save is rewritten, so a crash between the two leaves
            // a Committed journal, and the next call can adopt the stored manifest through the
            // recovery branch above.
            save.migrationState.Phase = RunMigrationPhase.Committed;
            if (!TryPersistJournal(store, save, out persistenceError))
            {
                return Failure(RunMigrationKind.Failed, persistenceError, generation);
            }
            // ApplyCommittedState sets the phase to Complete and clears Error, and that final
            // state is persisted next.
            ApplyCommittedState(save, descriptor, commit.Manifest, generation, prefixResult.Prefix);
            if (!TryPersistJournal(store, save, out persistenceError))
            {
                return Failure(RunMigrationKind.Failed, persistenceError, generation);
            }
            return new RunMigrationResult
            {
                Success = true,
                Kind = resultKind,
                Prefix = prefixResult.Prefix,
                Generation = generation,
                CommitManifest = commit.Manifest
            };
        }

        /// <summary>
        /// Regenerates an unchanged BP2 run from its stored descriptor without a prefix. Variants
        /// are forced on for weekly runs even if the content disables them, and an endless run
        /// starts its profile at cycle 0.
        /// </summary>
        private static RunMigrationResult ResumeExistingBp2(LevelSaveData save, DALROVO.Utilities.BlueprintV2.BlueprintContentSnapshot content)
        {
            var descriptor = save.generationDescriptor;
            var request = new DALROVO.Utilities.BlueprintV2.BlueprintGenerationRequest
            {
                Descriptor = descriptor,
                MaxSteps = descriptor.MaxSteps > 0
                    ? descriptor.MaxSteps
                    : ResolveMaxSteps(save.saveRunMode, save.saveTotalRoomCount),
                VariantPolicy = save.saveRunMode == GameRunMode.WeeklyChallenge || content.EnableVariants
                    ? DALROVO.Utilities.BlueprintV2.BlueprintVariantPolicy.Automatic
                    : DALROVO.Utilities.BlueprintV2.BlueprintVariantPolicy.Disabled,
                EndlessProfile = save.saveRunMode == GameRunMode.Endless
                    ? new DALROVO.Utilities.BlueprintV2.BlueprintEndlessProfile(true, 0)
                    : null,
                SelectedWeeklyRules = content.SelectedWeeklyRules
            };
            DALROVO.Utilities.BlueprintV2.BlueprintGenerationResult generation = DALROVO.Utilities.BlueprintFactory.Generate(request, content);
            if (!generation.Success)
            {
                return Failure(RunMigrationKind.Failed, FormatGenerationError(generation), generation);
            }
            // An empty saved blueprint hash skips the comparison; otherwise any mismatch with the
            // regenerated hash fails the resume.
            if (!string.IsNullOrEmpty(save.blueprintHash) &&
                !StringComparer.Ordinal.Equals(save.blueprintHash, generation.BlueprintHash))
            {
                return Failure(RunMigrationKind.Failed, "Saved BP2 blueprint hash does not match deterministic regeneration.", generation);
            }
            return new RunMigrationResult { Success = true, Kind = RunMigrationKind.ExistingBp2, Generation = generation };
        }

        /// <summary>
        /// Regenerates an already migrated run from its journaled prefix snapshot and compares the
        /// result with the saved blueprint hash. The result kind is ExistingBp2, the same as the
        /// plain path.
        /// </summary>
        private static RunMigrationResult ResumeExistingMigratedBp2(LevelSaveData save, DALROVO.Utilities.BlueprintV2.BlueprintContentSnapshot content)
        {
            var prefixResult = BlueprintLegacyPrefixBuilder.Restore(save.migrationState?.PrefixSnapshot);
            // The prefix is rebuilt from the save only when restore fails and no snapshot exists.
            // A snapshot that exists but fails to restore gives an Invalid result.
            if (!prefixResult.Success &&
                save.migrationState?.PrefixSnapshot == null)
            {
                var rebuilt = BlueprintLegacyPrefixBuilder.Build(save, content);
                // The rebuild is accepted only if its hash equals the journaled PrefixHash. It is
                // then captured into the journal in memory; nothing is persisted here.
                if (rebuilt.Success &&
                    StringComparer.Ordinal.Equals(rebuilt.Prefix.PrefixHash, save.migrationState?.PrefixHash))
                {
                    prefixResult = rebuilt;
                    save.migrationState.PrefixSnapshot = BlueprintLegacyPrefixBuilder.Capture(prefixResult.Prefix);
                }
            }
            if (!prefixResult.Success)
            {
                return Failure(RunMigrationKind.Invalid, prefixResult.Error);
            }
            var request = BuildRequest(save.generationDescriptor, content, prefixResult.Prefix, save.saveTotalRoomCount);
            var generation = DALROVO.Utilities.BlueprintFactory.Generate(request, content);
            if (!generation.Success)
            {
                return Failure(RunMigrationKind.Failed, FormatGenerationError(generation), generation);
            }
            if (!string.IsNullOrEmpty(save.blueprintHash) &&
                !StringComparer.Ordinal.Equals(save.blueprintHash, generation.BlueprintHash))
            {
                return Failure(RunMigrationKind.Failed, "Saved migrated blueprint hash does not match deterministic prefix/suffix regeneration.", generation);
            }
            return new RunMigrationResult
            {
                Success = true,
                Kind = RunMigrationKind.ExistingBp2,
                Prefix = prefixResult.Prefix,
                Generation = generation
            };
        }

        /// <summary>
        /// Builds the descriptor for the migration target. A descriptor left by an earlier attempt
        /// is reused unchanged when it is algorithm version 2, already marked migrated, names the
        /// journal's target run id and has the current content revision, so retries keep the same
        /// identity.
        /// </summary>
        private static DALROVO.Utilities.BlueprintV2.RunGenerationDescriptor BuildTargetDescriptor(
            LevelSaveData save,
            DALROVO.Utilities.BlueprintV2.BlueprintContentSnapshot content,
            string contentRevision,
            uint legacyRawSeed,
            DALROVO.Utilities.BlueprintV2.MigrationKind migration,
            DALROVO.Utilities.BlueprintV2.CompetitiveEligibility eligibility)
        {
            var existing = save.generationDescriptor;
            if (existing?.Identity is { AlgorithmVersion: 2 } &&
                existing.Migration != DALROVO.Utilities.BlueprintV2.MigrationKind.None &&
                StringComparer.Ordinal.Equals(existing.RunId, save.migrationState?.TargetRunId) &&
                StringComparer.Ordinal.Equals(existing.Identity.ContentRevision, contentRevision))
            {
                return existing;
            }
            // An existing version 2 descriptor keeps its raw seed; otherwise the seed recovered
            // from the legacy prefix is used.
            uint raw = existing?.Identity is { AlgorithmVersion: 2 }
                ? existing.RawSeed
                : legacyRawSeed;
            // The run id comes from the journal when present. Otherwise it is derived from a tag
            // string, the seed, save seed, run mode, total room count, room name and content
            // revision, keeping the first 32 characters of the digest, so the same inputs give the
            // same id on every attempt.
            string runId = save.migrationState?.TargetRunId;
            if (string.IsNullOrEmpty(runId))
            {
                var writer = new DALROVO.Utilities.BlueprintV2.BlueprintCanonicalWriter();
                writer.WriteString("POB-MIGRATED-RUN-ID");
                writer.WriteUInt32(raw);
                writer.WriteString(save.saveSeed);
                writer.WriteInt32((int)save.saveRunMode);
                writer.WriteInt32(save.saveTotalRoomCount);
                writer.WriteString(save.saveRoomName);
                writer.WriteString(contentRevision);
                runId = RunCommitHasher.ComputePayloadDigest(writer.ToArray()).Substring(0, 32);
            }
            // Eligibility keeps an existing non-Eligible value over the one passed in.
            // EligibilityRevision is one above the existing value, e.g. none gives 1 and 3 gives
            // 4, and Max(1, …) lifts a stored -5 (giving -4) up to 1.
            return new DALROVO.Utilities.BlueprintV2.RunGenerationDescriptor
            {
                RunId = runId,
                RunMode = save.saveRunMode,
                RawSeed = raw,
                MaxSteps = ResolveMaxSteps(save.saveRunMode, save.saveTotalRoomCount),
                Identity = new DALROVO.Utilities.BlueprintV2.BlueprintGenerationIdentity
                {
                    AlgorithmId = "pob.blueprint",
                    AlgorithmVersion = 2,
                    ContentSetId = content.ContentSetId,
                    ContentRevision = contentRevision,
                    RulesetRevision = existing?.Identity?.RulesetRevision ?? string.Empty,
                    ProfileId = ResolveProfileId(save.saveRunMode),
                    ProfileVersion = 1
                },
                Migration = migration,
                Eligibility = existing?.Identity != null &&
                              existing.Eligibility != DALROVO.Utilities.BlueprintV2.CompetitiveEligibility.Eligible
                    ? existing.Eligibility
                    : eligibility,
                EligibilityRevision = Math.Max(1, (existing?.EligibilityRevision ?? 0) + 1)
            };
        }

        /// <summary>
        /// Unlike ResumeExistingBp2, variants follow only the content flag, and an endless profile
        /// starts at the prefix's resume cycle, clamped so a negative cycle index becomes 0.
        /// </summary>
        private static DALROVO.Utilities.BlueprintV2.BlueprintGenerationRequest BuildRequest(
            DALROVO.Utilities.BlueprintV2.RunGenerationDescriptor descriptor,
            DALROVO.Utilities.BlueprintV2.BlueprintContentSnapshot content,
            DALROVO.Utilities.BlueprintV2.LegacyRunPrefix prefix,
            int currentStep)
        {
            return new DALROVO.Utilities.BlueprintV2.BlueprintGenerationRequest
            {
                Descriptor = descriptor,
                MaxSteps = descriptor.MaxSteps > 0
                    ? descriptor.MaxSteps
                    : ResolveMaxSteps(descriptor.RunMode, currentStep),
                VariantPolicy = content.EnableVariants
                    ? DALROVO.Utilities.BlueprintV2.BlueprintVariantPolicy.Automatic
                    : DALROVO.Utilities.BlueprintV2.BlueprintVariantPolicy.Disabled,
                EndlessProfile = descriptor.RunMode == GameRunMode.Endless
                    ? new DALROVO.Utilities.BlueprintV2.BlueprintEndlessProfile(true, Math.Max(0, prefix.ResumeCursor.CycleIndex))
                    : null,
                SelectedWeeklyRules = content.SelectedWeeklyRules,
                MigrationPrefix = prefix
            };
        }

        /// <summary>
        /// Leaves room for at least one step past the current one, e.g. Endless at step 12 gives
        /// Max(9999, 13) = 9999, and other modes give 151 at step 150 and 99 at step 40. checked
        /// turns currentStep = int.MaxValue into an OverflowException rather than a negative limit.
        /// </summary>
        private static int ResolveMaxSteps(GameRunMode mode, int currentStep)
        {
            return mode == GameRunMode.Endless
                ? Math.Max(9_999, checked(currentStep + 1))
                : Math.Max(99, checked(currentStep + 1));
        }

        private static string ResolveProfileId(GameRunMode mode)
        {
            if (mode == GameRunMode.Endless) return "endless";
            if (mode == GameRunMode.WeeklyChallenge) return "weekly";
            return "basic";
        }

        /// <summary>
        /// True only with a journal present and a descriptor marked LegacyV1; the descriptor alone
        /// is not enough.
        /// </summary>
        private static bool IsLegacyMigration(LevelSaveData save)
        {
            return save.migrationState != null &&
                   save.generationDescriptor?.Migration == DALROVO.Utilities.BlueprintV2.MigrationKind.LegacyV1;
        }

        /// <summary>
        /// A store that does not implement IRunMigrationJournalStore gets no journal writes and is
        /// reported as success. Exceptions from the write become an error string with the exception
        /// type name and message, and nothing is rethrown.
        /// </summary>
        private static bool TryPersistJournal(IRunCommitStore store, LevelSaveData save, out string error)
        {
            error = null;
            if (!(store is IRunMigrationJournalStore journalStore)) return true;
            try
            {
                journalStore.WriteMigrationJournal(save);
                return true;
            }
            catch (Exception exception)
            {
                error = "Migration journal persistence failed: " + exception.GetType().Name + ": " + exception.Message;
                return false;
            }
        }

        /// <summary>
        /// The next commit sequence for the run; a null manifest list is treated as empty.
        /// </summary>
        private static long NextSequence(IRunCommitStore store, string runId)
        {
            var manifests = store.ReadManifests(runId) ?? Array.Empty<RunCommitManifest>();
            return checked(manifests.Select(value => value.CommitSequence).DefaultIfEmpty(0L).Max() + 1L);
        }

        /// <summary>
        /// Creates a fresh Prepared journal when none is active (null, None or Complete), cloning
        /// the source payload so later changes to the caller's array cannot alter the backup. An
        /// active journal must name the same target run id and prefix hash or this throws.
        /// Otherwise it only gains a prefix snapshot if it lacks one.
        /// </summary>
        private static void EnsureJournal(
            LevelSaveData save,
            DALROVO.Utilities.BlueprintV2.RunGenerationDescriptor descriptor,
            DALROVO.Utilities.BlueprintV2.LegacyRunPrefix prefix,
            byte[] sourcePayload,
            string sourceHash)
        {
            var state = save.migrationState;
            if (state == null || state.Phase == RunMigrationPhase.None || state.Phase == RunMigrationPhase.Complete)
            {
                state = new RunMigrationState
                {
                    Phase = RunMigrationPhase.Prepared,
                    SourceSaveHash = sourceHash,
                    SourceBackupPayload = (byte[])sourcePayload.Clone(),
                    TargetRunId = descriptor.RunId,
                    TargetIdentityHash = DALROVO.Utilities.BlueprintV2.BlueprintFingerprint.ComputeGenerationIdentity(descriptor.Identity),
                    PrefixHash = prefix.PrefixHash,
                    PrefixSnapshot = BlueprintLegacyPrefixBuilder.Capture(prefix)
                };
                save.migrationState = state;
                return;
            }
            if (!StringComparer.Ordinal.Equals(state.TargetRunId, descriptor.RunId) ||
                !StringComparer.Ordinal.Equals(state.PrefixHash, prefix.PrefixHash))
            {
                throw new InvalidOperationException("Migration journal identity changed during retry.");
            }
            state.PrefixSnapshot ??= BlueprintLegacyPrefixBuilder.Capture(prefix);
        }

        /// <summary>
        /// Copies the committed manifest into the save: descriptor, both hashes, a commit header
        /// and, when a generation is given, its variant decision log. The journal is created if
        /// absent, refreshed with the target identity and prefix snapshot, marked Complete and its
        /// error cleared. Callers persist it afterwards.
        /// </summary>
        private static void ApplyCommittedState(
            LevelSaveData save,
            DALROVO.Utilities.BlueprintV2.RunGenerationDescriptor descriptor,
            RunCommitManifest manifest,
            DALROVO.Utilities.BlueprintV2.BlueprintGenerationResult generation,
            DALROVO.Utilities.BlueprintV2.LegacyRunPrefix prefix)
        {
            save.generationDescriptor = descriptor;
            save.blueprintHash = manifest.BlueprintHash;
            save.hybridHash = manifest.HybridHash;
            save.runCommitHeader = new RunCommitHeader
            {
                RunId = manifest.RunId,
                CheckpointId = manifest.CheckpointId,
                CommitSequence = manifest.CommitSequence,
                RunCommitHash = manifest.RunCommitHash,
                State = manifest.State
            };
            if (generation != null)
            {
                save.variantDecisionRecords = generation.VariantDecisionLog
                    .Select(VariantDecisionRecord.FromDecision).ToList();
            }
            save.migrationState ??= new RunMigrationState();
            save.migrationState.TargetRunId = descriptor.RunId;
            save.migrationState.TargetIdentityHash = DALROVO.Utilities.BlueprintV2.BlueprintFingerprint.ComputeGenerationIdentity(descriptor.Identity);
            save.migrationState.PrefixHash = prefix.PrefixHash;
            save.migrationState.PrefixSnapshot = BlueprintLegacyPrefixBuilder.Capture(prefix);
            save.migrationState.HybridHash = manifest.HybridHash;
            save.migrationState.CommitId = manifest.CheckpointId;
            save.migrationState.Phase = RunMigrationPhase.Complete;
            save.migrationState.Error = null;
        }

        /// <summary>
        /// Canonical bytes of the save before migration. The leading tag string keeps this layout
        /// distinct from the target payload's.
        /// </summary>
        private static byte[] BuildCanonicalSavePayload(LevelSaveData save)
        {
            var writer = new DALROVO.Utilities.BlueprintV2.BlueprintCanonicalWriter();
            writer.WriteString("POB-LEVEL-SAVE-SOURCE-V1");
            WriteSaveCore(writer, save);
            writer.WriteString(save.generationDescriptor?.RunId);
            writer.WriteString(save.blueprintHash);
            writer.WriteString(save.hybridHash);
            return writer.ToArray();
        }

        /// <summary>
        /// Takes the hashes from the live generation and prefix and defers to the string-based
        /// overload.
        /// </summary>
        private static byte[] BuildCanonicalTargetPayload(
            LevelSaveData save,
            DALROVO.Utilities.BlueprintV2.RunGenerationDescriptor descriptor,
            DALROVO.Utilities.BlueprintV2.BlueprintGenerationResult generation,
            DALROVO.Utilities.BlueprintV2.LegacyRunPrefix prefix)
        {
            return BuildCanonicalTargetPayload(
                save,
                descriptor,
                generation.BlueprintHash,
                prefix.PrefixHash);
        }

        /// <summary>
        ///     Recompute the target snapshot equivalent to the payload that was
        ///     committed by <see cref="ResumeOrBegin"/>.
        /// </summary>
        internal static bool TryBuildCommittedMigrationTargetPayload(
            LevelSaveData save,
            RunCommitManifest manifest,
            out byte[] payload,
            out string error)
        {
            payload = null;
            error = null;
            if (save == null || manifest?.Descriptor?.Identity == null)
            {
                error = "Committed migration target identity is missing.";
                return false;
            }
            // Only a schema 2 manifest for a migrated descriptor qualifies. The journal must also
            // be Complete, have a prefix hash, and name the same run id and commit id as the
            // manifest.
            if (manifest.SchemaVersion != 2 ||
                manifest.Descriptor.Migration == DALROVO.Utilities.BlueprintV2.MigrationKind.None)
            {
                error = "The active commit is not a Schema 2 migration target.";
                return false;
            }
            var migration = save.migrationState;
            if (migration == null ||
                migration.Phase != RunMigrationPhase.Complete ||
                string.IsNullOrEmpty(migration.PrefixHash) ||
                !StringComparer.Ordinal.Equals(migration.TargetRunId, manifest.RunId) ||
                !StringComparer.Ordinal.Equals(migration.CommitId, manifest.CheckpointId))
            {
                error = "The completed migration journal does not match the active commit.";
                return false;
            }
            // The hashes come from the manifest and journal rather than a fresh generation, so no
            // content snapshot is needed here.
            payload = BuildCanonicalTargetPayload(
                save,
                manifest.Descriptor,
                manifest.BlueprintHash,
                migration.PrefixHash);
            return true;
        }

        /// <summary>
        /// Layout: tag, save core, run id, raw seed, content revision, blueprint hash, prefix hash.
        /// Both producers go through this method, so this field order is what makes commit-time and
        /// rebuilt bytes comparable.
        /// </summary>
        private static byte[] BuildCanonicalTargetPayload(
            LevelSaveData save,
            DALROVO.Utilities.BlueprintV2.RunGenerationDescriptor descriptor,
            string blueprintHash,
            string prefixHash)
        {
            var writer = new DALROVO.Utilities.BlueprintV2.BlueprintCanonicalWriter();
            writer.WriteString("POB-LEVEL-SAVE-MIGRATION-TARGET-V1");
            WriteSaveCore(writer, save);
            writer.WriteString(descriptor.RunId);
            writer.WriteUInt32(descriptor.RawSeed);
            writer.WriteString(descriptor.Identity.ContentRevision);
            writer.WriteString(blueprintHash);
            writer.WriteString(prefixHash);
            return writer.ToArray();
        }

        /// <summary>
        /// Shared by source and target payloads. Doors are sorted by key so dictionary enumeration
        /// order cannot change the bytes. A null dictionary writes a count of 0, and a null door
        /// writes a null room name, -1 for type and reward, and false for the boundary flag.
        /// </summary>
        private static void WriteSaveCore(DALROVO.Utilities.BlueprintV2.BlueprintCanonicalWriter writer, LevelSaveData save)
        {
            writer.WriteString(save.saveSeed);
            writer.WriteInt32(save.saveLevel);
            writer.WriteInt32(save.saveLevelRoomCount);
            writer.WriteInt32(save.saveTotalRoomCount);
            writer.WriteString(save.saveRoomName);
            writer.WriteInt32((int)save.saveRunMode);
            writer.WriteInt32(save.endlessCycleCount);
            var doors = (save.saveSelectedDoors ?? new Dictionary<int, DALROVO.Utilities.DoorInfo>())
                .OrderBy(pair => pair.Key).ToArray();
            writer.WriteInt32(doors.Length);
            foreach (var pair in doors)
            {
                writer.WriteInt32(pair.Key);
                writer.WriteString(pair.Value?.RoomName);
                writer.WriteInt32(pair.Value == null ? -1 : (int)pair.Value.RoomType);
                writer.WriteInt32(pair.Value == null ? -1 : (int)pair.Value.Reward);
                writer.WriteBool(pair.Value?.IsCycleBoundary ?? false);
            }
        }

        /// <summary>
        /// Null-conditional reads let a missing error object still yield a message, with blank
        /// fields.
        /// </summary>
        private static string FormatGenerationError(DALROVO.Utilities.BlueprintV2.BlueprintGenerationResult generation)
        {
            return $"Blueprint generation failed: {generation.Error?.Code} " +
                   $"{generation.Error?.Context} {generation.Error?.Message}";
        }

        /// <summary>
        /// Failure results carry no prefix or manifest; a generation is attached only when one was
        /// produced.
        /// </summary>
        private static RunMigrationResult Failure(
            RunMigrationKind kind,
            string error,
            DALROVO.Utilities.BlueprintV2.BlueprintGenerationResult generation = null)
        {
            return new RunMigrationResult { Success = false, Kind = kind, Generation = generation, Error = error };
        }
    }
}
