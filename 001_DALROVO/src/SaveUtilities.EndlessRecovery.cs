/*
 * Recovers and verifies the committed checkpoint behind an endless-mode LevelSave when it is
 * loaded. The main method reads the shadow manifest. If the shadow does not match and the save is
 * a legacy or content-converted migration, it first promotes that migration into a fresh commit.
 * It then recovers the run commit from an Es3RunCommitStore and checks the LevelSave payload
 * against the committed digest, restoring the committed replica when it has diverged. When
 * recovery is ambiguous it revokes the run and writes a downgrade commit. Last, it repairs the
 * LevelSave header and rehydrates the session. All steps share the ES3 slot (SlotSettings), the
 * shadow manifest key and the transactional-writer flag, so they run in that fixed order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DALROVO.Utilities.BlueprintV2;

namespace DALROVO
{
    public static partial class SaveUtilities
    {
        /// <summary>
        /// Returns true only when the LevelSave, the active shadow manifest and a recovered
        /// Complete commit all agree, or have been brought into agreement. Recovery and
        /// shadowManifest describe the final state. Most failure paths put a reason in error, and
        /// some pass through the error of a callee. The caller's levelSave may be overwritten in
        /// place or get a new header.
        /// </summary>
        internal static bool TryRecoverEndlessCommitForLevelSave(
            LevelSaveData levelSave,
            out RunRecoveryResult recovery,
            out EndlessShadowManifestV2 shadowManifest,
            out string error)
        {
            // Every out parameter is cleared first, so each early return leaves defined values.
            recovery = null;
            shadowManifest = null;
            error = null;
            // The null-conditional chain turns a null levelSave or descriptor into the
            // missing-RunId error instead of an exception.
            string runId = levelSave?.generationDescriptor?.RunId;
            if (String.IsNullOrEmpty(runId))
            {
                error = "LevelSave RunId is missing.";
                return false;
            }

            Es3RunCommitStore store;
            try
            {
                // A scan error is reported separately from whether a manifest was found, so a
                // partly read manifest still counts as not matching below.
                bool hasManifest = TryReadEndlessShadowManifest(out shadowManifest, out List<string> storeKeys, out bool scanError);
                // The shadow matches only when it exists, was scanned cleanly, uses schema 2,
                // names this run and carries the same sequence and hash as the LevelSave header. A
                // null header makes it a mismatch.
                bool activeMatchesHead = hasManifest
                              && !scanError
                              && shadowManifest?.SchemaVersion == 2
                              && String.Equals(shadowManifest.RunId, runId, StringComparison.Ordinal)
                              && levelSave.runCommitHeader != null
                              && shadowManifest.CommitSequence == levelSave.runCommitHeader.CommitSequence
                              && String.Equals(shadowManifest.RunCommitHash, levelSave.runCommitHeader.RunCommitHash, StringComparison.Ordinal);
                // Promotion is attempted only on a mismatch or scan error, and only for the two
                // promotable migration kinds. For example, a LegacyV1 save with no manifest has
                // hasManifest false, so activeMatchesHead is false and promotion runs.
                bool migratedLegacyCheckpoint = (scanError || !activeMatchesHead)
                                                && IsPromotableEndlessMigration(levelSave.generationDescriptor.Migration);
                EndlessSaveData migratedEndless = null;
                // With no manifest, there is no manifest key list to promote from, so the key list
                // is rebuilt by scanning the slot.
                if (migratedLegacyCheckpoint && !hasManifest)
                {
                    migratedEndless = LoadEndlessSave();
                    // The generation for a converted save is runId, a dash, then commitSequence as
                    // 16 hex digits; run "r" at sequence 26 gives "r-000000000000001a". A null
                    // prefix, used when the companion lacks a runId or a positive sequence, makes
                    // the converted filter match no key.
                    string generatedPrefix = levelSave.generationDescriptor.Migration == MigrationKind.Bp2ContentConversion
                                             && !String.IsNullOrEmpty(migratedEndless?.runId)
                                             && migratedEndless.commitSequence > 0
                        ? $"{migratedEndless.runId}-{migratedEndless.commitSequence:x16}"
                        : null;
                    // LegacyV1 keeps legacy shadow keys. A converted save keeps keys under the
                    // session or permanent generation prefix followed by a colon. Deduplicating
                    // and sorting ordinally makes the list deterministic.
                    storeKeys = new List<string>(ES3.GetKeys(SlotSettings)
                        .Where(key => levelSave.generationDescriptor.Migration == MigrationKind.LegacyV1
                            ? IsLegacyEndlessShadowStoreKey(key)
                            : generatedPrefix != null
                              && (key.StartsWith(ENDLESS_SESSION_GENERATION_PREFIX + generatedPrefix + ":", StringComparison.Ordinal)
                                  || key.StartsWith(ENDLESS_PERM_GENERATION_PREFIX + generatedPrefix + ":", StringComparison.Ordinal)))
                        .Distinct(StringComparer.Ordinal)
                        .OrderBy(key => key, StringComparer.Ordinal));
                }
                // This reuses the companion loaded above, or loads it when a manifest existed. On
                // success shadowManifest is replaced by the promoted manifest, and recovery below
                // targets that commit.
                if (migratedLegacyCheckpoint
                    && !TryPromoteLegacyEndlessMigrationCheckpoint(
                        levelSave,
                        migratedEndless ?? LoadEndlessSave(),
                        storeKeys,
                        out shadowManifest,
                        out error))
                {
                    return false;
                }
            }
            catch (Exception exception)
            {
                // Any exception from the manifest read, the key scan or the promotion becomes a
                // failure result instead of propagating.
                error = $"Shadow manifest read failed: {exception.Message}";
                return false;
            }

            store = new Es3RunCommitStore();
            // A null shadow also counts here, because a null SchemaVersion is not equal to 2. This
            // covers a missing shadow, an old schema and a shadow for another run.
            bool activeRequiresRebuild = shadowManifest?.SchemaVersion != 2
                                      || !String.Equals(shadowManifest.RunId, runId, StringComparison.Ordinal);
            bool activatedRebuiltShadow = false;
            if (activeRequiresRebuild)
            {
                // Without a usable shadow, recovery aims at the LevelSave header's sequence and
                // hash (0 and null when the header is absent). A shadow is then built in memory
                // from the recovered Head; it is written only later.
                recovery = RunCheckpointCommitCoordinator.Recover(store, runId,
                    levelSave.runCommitHeader?.CommitSequence ?? 0,
                    levelSave.runCommitHeader?.RunCommitHash);
                if (!TryBuildTransactionalEndlessShadowManifest(recovery, out shadowManifest, out error))
                    return false;
            }
            else
            {
                // With a usable shadow, recovery aims at the commit that the shadow names.
                recovery = RunCheckpointCommitCoordinator.Recover(
                    store,
                    runId,
                    shadowManifest.CommitSequence,
                    shadowManifest.RunCommitHash);
            }

            // The recovered commit must be exactly the one the shadow names. Otherwise the shadow
            // refers to a commit that recovery could not certify as Complete.
            if (recovery.Manifest == null
                || recovery.Manifest.CommitSequence != shadowManifest.CommitSequence
                || !String.Equals(recovery.Manifest.RunCommitHash, shadowManifest.RunCommitHash, StringComparison.Ordinal))
            {
                error = "Active shadow manifest does not match a valid Complete commit.";
                return false;
            }
            // A commit carries either a standard LevelSave replica or, for a promoted migration, a
            // migration-target replica; both are looked up.
            RunReplicaDigest standardLevel = recovery.Manifest.Replicas?.FirstOrDefault(value => value.Kind == RunReplicaKind.LevelSave);
            RunReplicaDigest migrationTarget = recovery.Manifest.Replicas?.FirstOrDefault(value => value.Kind == RunReplicaKind.MigrationTarget);
            // The migration target is used only when there is no standard replica, the manifest is
            // schema 2 endless with a promotable migration, and the target is marked Required.
            bool usesMigrationTarget = standardLevel == null
                                       && recovery.Manifest.SchemaVersion == 2
                                       && recovery.Manifest.Descriptor?.RunMode == GameRunMode.Endless
                                       && IsPromotableEndlessMigration(recovery.Manifest.Descriptor.Migration)
                                       && migrationTarget?.Required == true;
            RunReplicaDigest levelReplica = usesMigrationTarget ? migrationTarget : standardLevel;
            byte[] expectedLevelPayload;
            if (usesMigrationTarget)
            {
                // The identity is checked before the expected target payload is built. The ??=
                // keeps the builder's own error if it failed after a passing identity check.
                if (!LevelSaveIdentityMatchesManifest(levelSave, recovery.Manifest)
                    || !RunMigrationCoordinator.TryBuildCommittedMigrationTargetPayload(
                        levelSave,
                        recovery.Manifest,
                        out expectedLevelPayload,
                        out error))
                {
                    error ??= "LevelSave identity does not match the active migration commit.";
                    return false;
                }
            }
            else
            {
                // Schema 3 and later hash the standard LevelSave encoding; earlier schemas hash
                // the endless-specific encoding. The wrong encoding would never match the
                // committed digest.
                expectedLevelPayload = recovery.Manifest.SchemaVersion >= 3
                    ? BuildStandardLevelSaveReplicaPayload(levelSave)
                    : BuildEndlessLevelReplicaPayload(levelSave);
            }

            bool levelProjectionRestored = false;
            // Rebuilds the current LevelSave's payload and compares its digest with the committed
            // one. A missing replica is treated the same as a mismatch.
            if (levelReplica == null
                || !String.Equals(
                    RunCommitHasher.ComputePayloadDigest(expectedLevelPayload),
                    levelReplica.PayloadSha256,
                    StringComparison.Ordinal))
            {
                // A migration-target mismatch cannot be repaired from storage, so it fails
                // outright.
                if (usesMigrationTarget)
                {
                    error = "LevelSave migration target does not match the active Complete commit.";
                    return false;
                }
                // Only a schema 3+ commit with a standard replica can be repaired by restoring the
                // stored replica bytes.
                if (standardLevel == null || recovery.Manifest.SchemaVersion < 3)
                {
                    error = "LevelSave route payload does not match the active Complete commit.";
                    return false;
                }
                byte[] committedLevelPayload;
                LevelSaveData committedLevelSave;
                try
                {
                    // The stored bytes are checked against the committed digest before they are
                    // used to restore anything.
                    committedLevelPayload = store.ReadReplica(standardLevel.StorageKey);
                    if (committedLevelPayload == null
                        || !String.Equals(
                            RunCommitHasher.ComputePayloadDigest(committedLevelPayload),
                            standardLevel.PayloadSha256,
                            StringComparison.Ordinal))
                    {
                        error = "Committed LevelSave replica failed its commit digest.";
                        return false;
                    }

                    // The replica is restored into a separate object first, so its identity can be
                    // checked before the caller's levelSave is overwritten.
                    committedLevelSave = RestoreStandardLevelSaveReplicaPayload(
                        committedLevelPayload,
                        recovery.Manifest);
                }
                catch (Exception exception)
                {
                    error = $"Committed LevelSave replica could not be restored: {exception.Message}";
                    return false;
                }
                if (!LevelSaveIdentityMatchesManifest(committedLevelSave, recovery.Manifest))
                {
                    error = "Committed LevelSave replica identity does not match its manifest.";
                    return false;
                }
                // The caller's object is overwritten in place with the committed bytes and its
                // header is re-stamped. The flag then forces the downgrade path below, because the
                // live state had diverged.
                ES3.DeserializeInto(committedLevelPayload, levelSave);
                ApplyLevelSaveCommitHeader(levelSave, recovery.Manifest);
                levelProjectionRestored = true;
            }

            // A rebuilt shadow is written only after the LevelSave checks above pass, so any
            // earlier failure leaves the stored shadow manifest untouched.
            if (activeRequiresRebuild)
            {
                if (!TryActivateTransactionalEndlessShadowManifest(shadowManifest, out error))
                    return false;
            }

            // A downgrade runs when recovery reported ambiguity or when the LevelSave was just
            // replaced from its replica.
            if (recovery.RequiresIntegrityDowngrade || levelProjectionRestored)
            {
                // The active commit's companion snapshot is read before anything is revoked or
                // restored, so a missing snapshot aborts with no side effects from this block.
                if (!TryReadActiveEndlessSnapshot(
                        shadowManifest,
                        recovery.Manifest,
                        out EndlessCompanionSnapshot recoveredDowngradeSnapshot,
                        out error))
                {
                    return false;
                }
                // The run is revoked durably before any new commit is written, so an interrupted
                // downgrade still leaves the run marked.
                if (!TryEnsureRunRevokedDurably(
                        levelSave,
                        RunIntegrityRevocationReason.AmbiguousRecovery,
                        "endless-recovery",
                        out error))
                {
                    return false;
                }

                // The session rehydrate plan is built before RestoreAllKeysFromEndless and applied
                // after it. It exists only for a transactional writer with a schema 3+ commit and
                // the current slot write coordinator.
                RunProjectionRehydratePlan v3RecoveryPlan = null;
                if (IsTransactionalEndlessWriterActive
                    && recovery.Manifest.SchemaVersion >= 3
                    && store.UsesCurrentSlotWriteCoordinator
                    && !TryBuildRunSessionRehydratePlan(recovery.Manifest, store, out v3RecoveryPlan, out error))
                {
                    return false;
                }

                // The endless projection is restored from the shadow. An incomplete restore aborts
                // before a downgrade commit could capture partial state.
                RestoreAllKeysFromEndless();
                if (IsEndlessRestoreIncomplete)
                {
                    error = "Recovered endless projection could not be restored for integrity downgrade.";
                    return false;
                }

                // Called after the projection is restored and before the downgrade commit is
                // written.
                CompetitiveRunContext.FailClosedOnCheckpointFailure(levelSave.generationDescriptor);

                RunCommitManifest downgradeManifest;
                // The transactional path applies the plan, overlays the recovered snapshot on the
                // stored endless save (or a new one), and writes a v3 commit. Applying a plan sets
                // activatedRebuiltShadow so the final rehydrate is skipped.
                if (IsTransactionalEndlessWriterActive)
                {
                    if (v3RecoveryPlan != null)
                        ApplyRunSessionRehydratePlan(v3RecoveryPlan);

                    EndlessSaveData downgradedSave = LoadEndlessSave() ?? new EndlessSaveData();
                    ApplyEndlessCompanionSnapshot(downgradedSave, levelSave, recoveredDowngradeSnapshot);
                    if (!TryCommitNewEndlessV3Transaction(
                            levelSave,
                            downgradedSave,
                            out downgradeManifest,
                            out error))
                    {
                        return false;
                    }
                    activatedRebuiltShadow |= v3RecoveryPlan != null;
                }
                else
                {
                    // The older path creates the commit and then preserves every endless key
                    // against that commit's snapshot payload. Either failure yields an error, and
                    // the ??= keeps any specific one.
                    if (!TryCreateNewEndlessCommit(levelSave, recoveredDowngradeSnapshot,
                            out downgradeManifest, out byte[] downgradeSnapshotPayload, out error)
                        || !TryPreserveAllKeysForEndless(true, downgradeManifest, downgradeSnapshotPayload))
                    {
                        error ??= "Recovered integrity downgrade could not be committed.";
                        return false;
                    }
                }

                // Only the older path stamps and persists the LevelSave header itself here.
                if (!IsTransactionalEndlessWriterActive)
                {
                    ApplyLevelSaveCommitHeader(levelSave, downgradeManifest);
                    AddPermKey(LevelSaveKeyEndlessNew, levelSave);
                    if (!TryFlushDirtyOnly())
                    {
                        error = "Recovered integrity downgrade LevelSave could not be persisted.";
                        return false;
                    }
                }

                // The new commit replaced the slot's shadow manifest, so it is reloaded. Recovery
                // is then rerun against the downgrade commit, which must be certified without
                // needing a further downgrade.
                shadowManifest = ES3Compat.Load<EndlessShadowManifestV2>(
                    ENDLESS_SHADOW_MANIFEST_KEY,
                    null,
                    SlotSettings);
                recovery = RunCheckpointCommitCoordinator.Recover(
                    store,
                    runId,
                    downgradeManifest.CommitSequence,
                    downgradeManifest.RunCommitHash);
                if (recovery.Manifest == null || recovery.RequiresIntegrityDowngrade)
                {
                    error = "Recovered integrity downgrade did not become the active Complete commit.";
                    return false;
                }
            }
            // The header is rewritten from the recovered manifest whenever the descriptor,
            // sequence or hash differ, or the header is missing, and the LevelSave is then
            // persisted. A flush failure is reported rather than ignored.
            if (!CompetitiveRunContext.DescriptorsMatch(levelSave.generationDescriptor, recovery.Manifest.Descriptor)
                || levelSave.runCommitHeader == null
                || levelSave.runCommitHeader.CommitSequence != recovery.Manifest.CommitSequence
                || !String.Equals(levelSave.runCommitHeader.RunCommitHash,
                    recovery.Manifest.RunCommitHash, StringComparison.Ordinal))
            {
                levelSave.generationDescriptor = recovery.Manifest.Descriptor;
                levelSave.runCommitHeader = new RunCommitHeader
                {
                    RunId = recovery.Manifest.RunId,
                    CheckpointId = recovery.Manifest.CheckpointId,
                    CommitSequence = recovery.Manifest.CommitSequence,
                    RunCommitHash = recovery.Manifest.RunCommitHash,
                    State = recovery.Manifest.State
                };
                AddPermKey(LevelSaveKeyEndlessNew, levelSave);
                if (!TryFlushDirtyOnly())
                {
                    error = "Recovered endless LevelSave header repair could not be persisted.";
                    return false;
                }
            }
            // The session is rehydrated for schema 3+ commits on the current coordinator, unless
            // the downgrade already applied a rehydrate plan.
            if (!activatedRebuiltShadow
                && recovery.Manifest.SchemaVersion >= 3
                && store.UsesCurrentSlotWriteCoordinator
                && !TryRehydrateRunSession(recovery.Manifest, store, out error))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds a schema-2 shadow manifest in memory for a certified v3 endless Head, without
        /// writing it. It finds every slot key in that commit's generation, requires exactly one
        /// companion snapshot key among them, and checks that key's payload against the commit's
        /// Shadow replica digest.
        /// </summary>
        private static bool TryBuildTransactionalEndlessShadowManifest(
            RunRecoveryResult recovery,
            out EndlessShadowManifestV2 shadowManifest,
            out string error)
        {
            shadowManifest = null;
            error = null;
            RunCommitManifest manifest = recovery?.Manifest;
            // Only a Head result without a pending downgrade, with schema exactly 3 and endless
            // mode, can be used to rebuild.
            if (recovery?.Kind != RunRecoveryKind.Head
                || recovery.RequiresIntegrityDowngrade
                || manifest?.SchemaVersion != 3
                || manifest.Descriptor?.RunMode != GameRunMode.Endless)
            {
                error = "Active endless shadow manifest is missing and no certified transactional Head can rebuild it.";
                return false;
            }

            // Uses the same generation format as elsewhere: runId, a dash, and the sequence as 16
            // hex digits.
            string generation = $"{manifest.RunId}-{manifest.CommitSequence:x16}";
            string sessionPrefix = ENDLESS_SESSION_GENERATION_PREFIX + generation + ":";
            string permanentPrefix = ENDLESS_PERM_GENERATION_PREFIX + generation + ":";
            List<string> keys;
            string[] snapshotKeys;
            RunReplicaDigest shadowReplica;
            byte[] snapshotPayload;
            try
            {
                // A null key list from ES3 is treated as empty. A scan exception becomes a
                // failure.
                keys = new List<string>((ES3.GetKeys(SlotSettings) ?? Array.Empty<string>())
                    .Where(key => key.StartsWith(sessionPrefix, StringComparison.Ordinal)
                               || key.StartsWith(permanentPrefix, StringComparison.Ordinal))
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(key => key, StringComparer.Ordinal));
            }
            catch (Exception exception)
            {
                error = $"Transactional endless shadow scan failed: {exception.Message}";
                return false;
            }
            // Zero or several snapshot keys leave the payload null below, so the rebuild fails
            // instead of picking one.
            snapshotKeys = keys.Where(key => TryParseEndlessShadowStoreKey(
                    key, out _, out string logicalKey)
                && logicalKey == "__ENDLESS_COMPANION_SNAPSHOT_V2__").ToArray();
            shadowReplica = manifest.Replicas?.FirstOrDefault(value => value.Kind == RunReplicaKind.Shadow);
            snapshotPayload = snapshotKeys.Length == 1
                ? ES3Compat.Load<byte[]>(snapshotKeys[0], null, SlotSettings)
                : null;
            // The snapshot must exist, the commit must list a Shadow replica, and the digests must
            // match exactly.
            if (snapshotPayload == null
                || shadowReplica == null
                || !String.Equals(
                    RunCommitHasher.ComputePayloadDigest(snapshotPayload),
                    shadowReplica.PayloadSha256,
                    StringComparison.Ordinal))
            {
                error = "Transactional endless compatibility shadow is absent or failed its commit digest.";
                return false;
            }

            // StoreKeys holds every scanned generation key, including the snapshot key itself.
            shadowManifest = new EndlessShadowManifestV2
            {
                SchemaVersion = 2,
                RunId = manifest.RunId,
                CommitSequence = manifest.CommitSequence,
                RunCommitHash = manifest.RunCommitHash,
                StoreKeys = keys
            };
            return true;
        }

        /// <summary>
        /// Writes the given shadow manifest inside a slot write and reads it back. It succeeds only
        /// if schema, run, sequence, hash and the ordered StoreKeys list all round-trip; a null key
        /// list is treated as equal to an empty one.
        /// </summary>
        private static bool TryActivateTransactionalEndlessShadowManifest(
            EndlessShadowManifestV2 shadowManifest,
            out string error)
        {
            error = null;
            if (!TryRunSlotWrite("RebuildTransactionalEndlessShadowManifest", () =>
            {
                using ES3Writer writer = ES3Writer.Create(SlotSettings);
                writer.Write<object>(ENDLESS_SHADOW_MANIFEST_KEY, shadowManifest);
                writer.Save();
            }))
            {
                error = "The certified transactional endless shadow manifest could not be activated.";
                return false;
            }

            EndlessShadowManifestV2 readBack = ES3Compat.Load<EndlessShadowManifestV2>(
                ENDLESS_SHADOW_MANIFEST_KEY,
                null,
                SlotSettings);
            // The StoreKeys comparison is order-sensitive, which relies on the sorted list built
            // at scan time.
            if (readBack?.SchemaVersion != 2
                || !String.Equals(readBack.RunId, shadowManifest.RunId, StringComparison.Ordinal)
                || readBack.CommitSequence != shadowManifest.CommitSequence
                || !String.Equals(readBack.RunCommitHash, shadowManifest.RunCommitHash, StringComparison.Ordinal)
                || !(readBack.StoreKeys ?? new List<string>()).SequenceEqual(
                    shadowManifest.StoreKeys ?? new List<string>(), StringComparer.Ordinal))
            {
                error = "The certified transactional endless shadow manifest failed readback.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Turns a migrated legacy or content-converted endless checkpoint into a new commit. It
        /// validates the descriptor, the companion and the legacy keys, revokes the run, and then
        /// commits through one of two paths. With the transactional writer it restores the keys and
        /// writes a v3 transaction. Otherwise it creates a commit, then writes the snapshot and
        /// shadow manifest together and persists both headers.
        /// </summary>
        private static bool TryPromoteLegacyEndlessMigrationCheckpoint(
            LevelSaveData levelSave,
            EndlessSaveData companion,
            IReadOnlyCollection<string> legacyStoreKeys,
            out EndlessShadowManifestV2 shadowManifest,
            out string error)
        {
            shadowManifest = null;
            error = null;
            var descriptor = levelSave?.generationDescriptor;
            // Requires an identity, endless mode and a promotable migration kind.
            if (descriptor?.Identity == null || descriptor.RunMode != GameRunMode.Endless
                || !IsPromotableEndlessMigration(descriptor.Migration))
            {
                error = "Only a migrated endless checkpoint can be promoted.";
                return false;
            }
            if (companion == null)
            {
                error = "The migrated legacy endless companion save is missing.";
                return false;
            }
            // Converted saves must also pass the journal and lineage checks before promotion.
            if (descriptor.Migration == MigrationKind.Bp2ContentConversion
                && !TryValidateConvertedEndlessMigrationSource(levelSave, companion, legacyStoreKeys, out error))
            {
                return false;
            }

            // The companion's wave must equal the total room count, floored at 1. A count of 0
            // expects wave 1; a count of 7 expects wave 7.
            int expectedDepth = Math.Max(1, levelSave.saveTotalRoomCount);
            if (!String.Equals(companion.seed, levelSave.saveSeed, StringComparison.Ordinal)
                || companion.currentWave != expectedDepth)
            {
                error = "The migrated legacy endless companion does not match the LevelSave checkpoint.";
                return false;
            }

            var legacyKeys = new List<string>();
            bool hasResumableState = false;
            // Null or empty keys are skipped and duplicates are handled once. Every remaining key
            // must parse and still exist in the slot.
            foreach (string key in (legacyStoreKeys ?? Array.Empty<string>())
                .Where(static key => !String.IsNullOrEmpty(key))
                .Distinct(StringComparer.Ordinal))
            {
                if (!TryParseEndlessShadowStoreKey(key, out _, out string logicalKey))
                {
                    error = $"Legacy endless shadow key is invalid: {key}";
                    return false;
                }
                if (!ES3.KeyExists(key, SlotSettings))
                {
                    error = $"Legacy endless shadow key is missing: {key}";
                    return false;
                }
                // An old companion snapshot key is left out, because a fresh snapshot is written
                // for the new commit.
                if (logicalKey == "__ENDLESS_COMPANION_SNAPSHOT_V2__")
                    continue;
                legacyKeys.Add(key);
                // The shadow is resumable only if at least one key is not a usage key; usage
                // counters alone are rejected below.
                hasResumableState |= !IsUsageKey(logicalKey);
            }
            if (legacyKeys.Count == 0)
            {
                error = "The migrated legacy endless shadow is empty.";
                return false;
            }
            if (!hasResumableState)
            {
                error = "The migrated legacy endless shadow contains only usage counters and is not resumable.";
                return false;
            }

            // Fills null collections with empty ones before normalizing, so later snapshot capture
            // works on non-null sets and dictionaries.
            companion.snapshotDifficultyInfo ??= new Dictionary<string, int>();
            companion.snapshotWeaponBanV2 ??= new HashSet<string>();
            companion.snapshotCardBanV2 ??= new HashSet<string>();
            companion.snapshotResourcesV2 ??= new Dictionary<string, int>();
            companion.snapshotWeaponBan ??= new HashSet<WeaponSeries>();
            companion.snapshotCardBan ??= new HashSet<ItemSeries>();
            companion.snapshotResources ??= new Dictionary<ResourceType, int>();
            NormalizeEndlessSaveForRead(companion);

            // The revocation reason and tag depend on the migration kind, and revocation happens
            // before any commit is written.
            if (!TryEnsureRunRevokedDurably(
                    levelSave,
                    descriptor.Migration == MigrationKind.LegacyV1
                        ? RunIntegrityRevocationReason.LegacyMigration
                        : RunIntegrityRevocationReason.ConvertedMigration,
                    descriptor.Migration == MigrationKind.LegacyV1
                        ? "endless-legacy-promotion"
                        : "endless-content-conversion-promotion",
                    out error))
            {
                return false;
            }
            CompetitiveRunContext.FailClosedOnCheckpointFailure(levelSave.generationDescriptor);
            // The transactional path restores the legacy keys into the live projection, commits
            // them as a v3 transaction, and accepts only a schema-2 shadow whose hash matches that
            // transaction.
            if (IsTransactionalEndlessWriterActive)
            {
                if (!TryRestoreEndlessShadowStoreKeys(legacyKeys, out error))
                    return false;
                if (IsEndlessRestoreIncomplete)
                {
                    error = "Migrated endless projection could not be restored for v3 promotion.";
                    return false;
                }
                if (!TryCommitNewEndlessV3Transaction(
                        levelSave,
                        companion,
                        out RunCommitManifest v3Manifest,
                        out error))
                {
                    return false;
                }
                shadowManifest = ES3Compat.Load<EndlessShadowManifestV2>(
                    ENDLESS_SHADOW_MANIFEST_KEY,
                    null,
                    SlotSettings);
                if (shadowManifest?.SchemaVersion != 2
                    || !String.Equals(shadowManifest.RunCommitHash, v3Manifest.RunCommitHash,
                        StringComparison.Ordinal))
                {
                    error = "Promoted legacy endless shadow failed transaction readback.";
                    shadowManifest = null;
                    return false;
                }
                return true;
            }
            // The older path snapshots the companion and creates a commit whose snapshot payload
            // is written below.
            EndlessCompanionSnapshot capturedSnapshot = CaptureEndlessCompanionSnapshot(companion);
            if (!TryCreateNewEndlessCommit(
                    levelSave,
                    capturedSnapshot,
                    out RunCommitManifest manifest,
                    out byte[] snapshotPayload,
                    out error))
            {
                return false;
            }

            // The new snapshot is stored under a session-scope key in the new commit's generation
            // and added to the manifest's key list.
            string commitGeneration = $"{manifest.RunId}-{manifest.CommitSequence:x16}";
            string snapshotStoreKey = BuildEndlessShadowStoreKey(
                SaveScope.Session,
                commitGeneration,
                "__ENDLESS_COMPANION_SNAPSHOT_V2__");
            legacyKeys.Add(snapshotStoreKey);
            var promotedManifest = new EndlessShadowManifestV2
            {
                SchemaVersion = 2,
                RunId = manifest.RunId,
                CommitSequence = manifest.CommitSequence,
                RunCommitHash = manifest.RunCommitHash,
                StoreKeys = legacyKeys
            };
            // The snapshot and the manifest are written through one writer and a single Save.
            if (!TryRunSlotWrite("PromoteLegacyEndlessMigration", () =>
            {
                using var writer = ES3Writer.Create(SlotSettings);
                writer.Write<object>(snapshotStoreKey, snapshotPayload);
                writer.Write<object>(ENDLESS_SHADOW_MANIFEST_KEY, promotedManifest);
                writer.Save();
            }))
            {
                error = "The promoted legacy endless shadow could not be activated.";
                return false;
            }

            // The commit headers are stamped into both the LevelSave and the companion and then
            // flushed. Only after that flush does the promoted manifest become the result.
            ApplyEndlessCommitHeaders(levelSave, companion, manifest);
            AddPermKey(LevelSaveKeyEndlessNew, levelSave);
            AddPermKey(EndlessSaveKey, companion);
            if (!TryFlushDirtyOnly())
            {
                error = "The promoted legacy endless commit headers could not be persisted.";
                return false;
            }
            shadowManifest = promotedManifest;
            return true;
        }

        private static bool IsPromotableEndlessMigration(MigrationKind migration)
            => migration == MigrationKind.LegacyV1    || migration == MigrationKind.Bp2ContentConversion;

        /// <summary>
        /// Accepts a content-converted source only if several checks pass. The migration journal
        /// must be Complete and point at this run, with a non-empty backup. The companion must
        /// carry full lineage that matches the LevelSave's step and cycle counts, and every store
        /// key must lie in the companion's generation. The run's recovered Head must be a certified
        /// schema-2 commit whose checkpoint is the journal's commit. Finally, the backup must match
        /// the commit's digests and the canonical rebuild of the current saves, byte for byte.
        /// </summary>
        private static bool TryValidateConvertedEndlessMigrationSource(
            LevelSaveData levelSave,
            EndlessSaveData companion,
            IReadOnlyCollection<string> storeKeys,
            out string error)
        {
            error = null;
            RunGenerationDescriptor descriptor = levelSave?.generationDescriptor;
            RunMigrationState state = levelSave?.migrationState;
            if (descriptor?.Migration != MigrationKind.Bp2ContentConversion
                || state?.Phase != RunMigrationPhase.Complete
                || String.IsNullOrEmpty(state.CommitId)
                || !String.Equals(state.TargetRunId, descriptor.RunId, StringComparison.Ordinal)
                || state.SourceBackupPayload == null
                || state.SourceBackupPayload.Length == 0)
            {
                error = "The converted endless migration journal is incomplete.";
                return false;
            }
            // routeGlobalStep and routeCycleCount must equal the LevelSave's total room count and
            // cycle count.
            if (String.IsNullOrEmpty(companion?.runId)
                || String.IsNullOrEmpty(companion.checkpointId)
                || String.IsNullOrEmpty(companion.runCommitHash)
                || String.IsNullOrEmpty(companion.blueprintHash)
                || companion.commitSequence <= 0
                || companion.routeGlobalStep != levelSave.saveTotalRoomCount
                || companion.routeCycleCount != levelSave.endlessCycleCount)
            {
                error = "The converted endless companion lineage is incomplete.";
                return false;
            }

            string generation = $"{companion.runId}-{companion.commitSequence:x16}";
            // Any key outside the companion's generation fails this check. An empty or null key
            // list passes it.
            if ((storeKeys ?? Array.Empty<string>()).Any(key =>
                    !key.StartsWith(ENDLESS_SESSION_GENERATION_PREFIX + generation + ":", StringComparison.Ordinal)
                    && !key.StartsWith(ENDLESS_PERM_GENERATION_PREFIX + generation + ":", StringComparison.Ordinal)))
            {
                error = "The converted endless shadow does not match its companion generation.";
                return false;
            }

            // Recovery uses only the run id, not a target sequence or hash.
            RunRecoveryResult recovery = RunCheckpointCommitCoordinator.Recover(
                new Es3RunCommitStore(), descriptor.RunId);
            RunCommitManifest manifest = recovery.Manifest;
            if (recovery.Kind != RunRecoveryKind.Head
                || recovery.RequiresIntegrityDowngrade
                || manifest?.SchemaVersion != 2
                || !CompetitiveRunContext.DescriptorsMatch(descriptor, manifest.Descriptor)
                || !String.Equals(manifest.CheckpointId, state.CommitId, StringComparison.Ordinal))
            {
                error = "The converted endless migration Head is not certified.";
                return false;
            }
            // Exactly one Shadow replica and one MigrationTarget replica are required, and both
            // must be marked Required.
            RunReplicaDigest[] shadowReplicas = manifest.Replicas?.Where(replica =>
                replica.Kind == RunReplicaKind.Shadow).ToArray() ?? Array.Empty<RunReplicaDigest>();
            RunReplicaDigest[] migrationReplicas = manifest.Replicas?.Where(replica =>
                replica.Kind == RunReplicaKind.MigrationTarget).ToArray() ?? Array.Empty<RunReplicaDigest>();
            RunReplicaDigest sourceReplica = shadowReplicas.Length == 1 ? shadowReplicas[0] : null;
            // The backup's digest must equal both the Shadow replica's digest and the hash
            // recorded in the journal.
            string sourceDigest = RunCommitHasher.ComputePayloadDigest(state.SourceBackupPayload);
            if (sourceReplica == null
                || !sourceReplica.Required
                || migrationReplicas.Length != 1
                || !migrationReplicas[0].Required
                || !String.Equals(sourceDigest, sourceReplica.PayloadSha256, StringComparison.Ordinal)
                || !String.Equals(sourceDigest, state.SourceSaveHash, StringComparison.Ordinal))
            {
                error = "The converted endless migration source failed its certified digest.";
                return false;
            }
            // The backup must equal, byte for byte, the canonical payload rebuilt from the current
            // LevelSave and companion.
            byte[] expectedSource = BuildConvertedEndlessMigrationSourcePayload(levelSave, companion);
            if (!state.SourceBackupPayload.SequenceEqual(expectedSource))
            {
                error = "The converted endless migration source does not match its companion lineage.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Canonical byte encoding of a converted source. It writes a tag string, then the
        /// LevelSave scalars, then a count-prefixed list of doors, then the companion's run id,
        /// blueprint hash and hybrid hash. Any change to field order or encoding changes the bytes,
        /// so existing journals would fail the byte comparison above.
        /// </summary>
        private static byte[] BuildConvertedEndlessMigrationSourcePayload(
            LevelSaveData levelSave,
            EndlessSaveData companion)
        {
            var writer = new BlueprintCanonicalWriter();
            writer.WriteString("POB-LEVEL-SAVE-SOURCE-V1");
            writer.WriteString(levelSave.saveSeed);
            writer.WriteInt32(levelSave.saveLevel);
            writer.WriteInt32(levelSave.saveLevelRoomCount);
            writer.WriteInt32(levelSave.saveTotalRoomCount);
            writer.WriteString(levelSave.saveRoomName);
            writer.WriteInt32((int)levelSave.saveRunMode);
            writer.WriteInt32(levelSave.endlessCycleCount);
            // Doors are sorted by key so that dictionary enumeration order cannot change the
            // bytes. A null dictionary encodes as a count of 0.
            KeyValuePair<int, DALROVO.Utilities.DoorInfo>[] doors = (levelSave.saveSelectedDoors
                                                   ?? new Dictionary<int, DALROVO.Utilities.DoorInfo>())
                .OrderBy(pair => pair.Key)
                .ToArray();
            writer.WriteInt32(doors.Length);
            foreach (KeyValuePair<int, DALROVO.Utilities.DoorInfo> pair in doors)
            {
                writer.WriteInt32(pair.Key);
                // A null door writes a null name, -1 for type and reward, and false for the cycle
                // boundary, which keeps the record length fixed.
                writer.WriteString(pair.Value?.RoomName);
                writer.WriteInt32(pair.Value == null ? -1 : (int)pair.Value.RoomType);
                writer.WriteInt32(
                    pair.Value == null ? -1 : (int)pair.Value.Reward);
                writer.WriteBool(
                    pair.Value?.IsCycleBoundary ?? false);
            }
            writer.WriteString(companion.runId);
            writer.WriteString(companion.blueprintHash);
            writer.WriteString(companion.hybridHash);
            return writer.ToArray();
        }
    }
}
