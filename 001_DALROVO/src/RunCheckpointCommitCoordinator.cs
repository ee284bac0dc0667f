/*
 * Commits a run checkpoint through an IRunCommitStore as a manifest plus replica payloads, and
 * later chooses which stored manifest to restore. Commit validates the request and builds a hashed
 * manifest via BuildInMemory. It then writes that manifest as prepared, writes and reads back the
 * replicas, writes it as complete and finally moves the head, flushing after each stage. Recover
 * rejects runs with future-schema or conflicting manifests, keeps only complete manifests whose
 * hash and required replica digests still check out, and prefers the head when it is the newest of
 * those. Any stored manifest above the chosen one flags the result for an integrity downgrade,
 * which ApplyIntegrityDowngrade applies to a descriptor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DALROVO.Utilities.BlueprintV2;

namespace DALROVO
{
    /// <summary>Deterministic prepared/replica/complete/head coordinator behind the run checkpoint facade.</summary>
    public static class RunCheckpointCommitCoordinator
    {
        /// <summary>
        /// Builds and hashes a manifest without touching a store; latestStoredSequence is the floor
        /// the caller supplies, so a request with sequence 5 fails against 5 and passes against 4.
        /// Commit calls this with the floor it read from the store, so its request is validated
        /// twice.
        /// </summary>
        public static RunCommitResult BuildInMemory(RunCommitRequest request, long latestStoredSequence)
        {
            string validationError;
            // ValidateRequest can throw, for example from the weekly rule set's Validate, so any
            // exception becomes a failed result instead of escaping.
            try { validationError = ValidateRequest(request); }
            catch (Exception ex) { return new RunCommitResult { Success = false, Error = $"Commit validation failed: {ex.GetType().Name}: {ex.Message}" }; }
            if (validationError != null) return new RunCommitResult { Success = false, Error = validationError };
            if (request.CommitSequence <= latestStoredSequence)
                return new RunCommitResult { Success = false, Error = $"CommitSequence must be greater than the latest stored sequence ({latestStoredSequence})." };

            RunCommitManifest manifest = BuildPreparedManifest(request);
            // The hash is computed while State still reads Prepared, before it is set to Complete;
            // the returned manifest is complete only in memory.
            manifest.RunCommitHash = RunCommitHasher.Compute(manifest);
            manifest.State = RunCommitState.Complete;
            return new RunCommitResult { Success = true, Manifest = manifest };
        }

        public static RunCommitResult Commit(IRunCommitStore store, RunCommitRequest request)
        {
            // A null store throws, while request and store problems inside the try below are
            // reported through the result.
            if (store == null) throw new ArgumentNullException(nameof(store));
            string validationError;
            try { validationError = ValidateRequest(request); }
            catch (Exception ex) { return new RunCommitResult { Success = false, Error = $"Commit validation failed: {ex.GetType().Name}: {ex.Message}" }; }
            if (validationError != null) return new RunCommitResult { Success = false, Error = validationError };

            RunCommitManifest initial = null;
            try
            {
                IReadOnlyList<RunCommitManifest> existing = store.ReadManifests(request.Descriptor.RunId) ?? Array.Empty<RunCommitManifest>();
                // The floor is the highest sequence among stored manifests and the head, with null
                // manifests or a missing head counting as 0; manifests 3 and 6 with head 5 give 6,
                // so the request needs 7 or more.
                long stored = Math.Max(existing.Select(value => value != null ? value.CommitSequence : 0).DefaultIfEmpty(0).Max(), store.ReadHead(request.Descriptor.RunId)?.CommitSequence ?? 0);
                if (request.CommitSequence <= stored)
                    return new RunCommitResult { Success = false, Error = $"CommitSequence must be greater than the latest stored sequence ({stored})." };
                RunCommitResult built = BuildInMemory(request, stored);
                if (!built.Success) return built;
                initial = built.Manifest;

                // BuildInMemory returns the manifest marked Complete, so it is set back to
                // Prepared for the first write; writing a Copy means later changes to
                // initial.State do not alter the object handed to the store.
                initial.State = RunCommitState.Prepared;
                store.WritePrepared(initial.Copy());
                store.Flush();

                // Every replica is written, required or not, with a null payload stored as an
                // empty array, matching the empty-array digest BuildPreparedManifest recorded for
                // it.
                foreach (RunCommitReplica replica in request.Replicas)
                    store.WriteReplica(replica.StorageKey, replica.Payload ?? Array.Empty<byte>());
                store.Flush();

                // Only required replicas are read back; a missing or changed payload stops the
                // commit before the complete manifest and head are written, leaving the prepared
                // manifest as the newest unfinished generation, which cleanup retains.
                foreach (RunReplicaDigest required in initial.Replicas.Where(value => value.Required))
                {
                    byte[] readback = store.ReadReplica(required.StorageKey);
                    if (readback == null || !StringComparer.Ordinal.Equals(RunCommitHasher.ComputePayloadDigest(readback), required.PayloadSha256))
                    {
                        TryCleanupBounded(store, initial.RunId);
                        return new RunCommitResult { Success = false, Manifest = initial, Error = "Replica readback validation failed: " + required.StorageKey };
                    }
                }

                initial.State = RunCommitState.Complete;
                // The complete manifest is flushed before the head is written, so a head written
                // here points at a sequence whose complete manifest was already flushed.
                store.WriteComplete(initial.Copy());
                store.Flush();

                store.WriteHead(new RunCommitHead
                {
                    RunId = initial.RunId,
                    CommitSequence = initial.CommitSequence,
                    RunCommitHash = initial.RunCommitHash
                });
                store.Flush();
                // Cleanup runs only after the head is flushed, and this method reports success
                // whatever cleanup does.
                TryCleanupBounded(store, initial.RunId);
                return new RunCommitResult { Success = true, Manifest = initial };
            }
            catch (Exception ex)
            {
                // initial is still null if the store threw while its manifests or head were being
                // read, and then nothing of this commit needs cleaning up.
                if (initial != null) TryCleanupBounded(store, initial.RunId);
                return new RunCommitResult { Success = false, Manifest = initial, Error = $"{ex.GetType().Name}: {ex.Message}" };
            }
        }

        /// <summary>
        /// Chooses the manifest to restore from the store alone. Example: valid complete 3 and 4, a
        /// prepared 5 and head at 4 give PreviousCompleteAndRevoke for 4 with a downgrade; without
        /// 5 they give Head; with head at 3 they give HighestComplete for 4.
        /// </summary>
        public static RunRecoveryResult Recover(IRunCommitStore store, string runId)
        {
            if (store == null) throw new ArgumentNullException(nameof(store));
            if (string.IsNullOrEmpty(runId)) return new RunRecoveryResult { Kind = RunRecoveryKind.None, Error = "RunId is empty." };
            IReadOnlyList<RunCommitManifest> manifests = store.ReadManifests(runId) ?? Array.Empty<RunCommitManifest>();
            // Conflicts stop recovery before any manifest is validated, so one future-schema
            // manifest blocks the run even when older complete ones exist.
            RunRecoveryResult schemaConflict = DetectSchemaOrGenerationConflict(manifests, runId);
            if (schemaConflict != null) return schemaConflict;
            // IsValidComplete re-hashes each manifest and reads its required replicas from the
            // store, so this step costs one replica read per required replica per manifest.
            RunCommitManifest[] validComplete = manifests
                .Where(manifest => IsValidComplete(store, runId, manifest))
                .OrderByDescending(manifest => manifest.CommitSequence)
                .ToArray();
            if (validComplete.Length == 0) return new RunRecoveryResult { Kind = RunRecoveryKind.None, FailureReason = RunRecoveryFailureReason.NoCompleteCommit };

            RunCommitHead head = store.ReadHead(runId);
            if (head != null)
            {
                RunCommitManifest headManifest = validComplete.FirstOrDefault(manifest =>
                    manifest.CommitSequence == head.CommitSequence &&
                    StringComparer.Ordinal.Equals(manifest.RunCommitHash, head.RunCommitHash));
                // The head is used only when it matches a valid complete manifest by both sequence
                // and hash and that manifest is the newest valid one; a stale or broken head falls
                // through to the highest valid complete manifest.
                if (headManifest != null && headManifest.CommitSequence == validComplete[0].CommitSequence)
                {
                    // Later manifests count in any state and without validation, so a leftover
                    // prepared or corrupt newer generation is enough to demand the downgrade.
                    bool revoke = manifests.Any(manifest => manifest?.RunId == runId && manifest.CommitSequence > headManifest.CommitSequence);
                    return revoke
                        ? new RunRecoveryResult { Kind = RunRecoveryKind.PreviousCompleteAndRevoke, Manifest = headManifest, RequiresIntegrityDowngrade = true }
                        : new RunRecoveryResult { Kind = RunRecoveryKind.Head, Manifest = headManifest };
                }
            }

            RunCommitManifest selected = validComplete[0];
            // Without a usable head the newest valid complete manifest is chosen, flagged for
            // downgrade when anything newer for this run exists.
            bool later = manifests.Any(manifest => manifest?.RunId == runId && manifest.CommitSequence > selected.CommitSequence);
            return new RunRecoveryResult
            {
                Kind = later ? RunRecoveryKind.PreviousCompleteAndRevoke : RunRecoveryKind.HighestComplete,
                Manifest = selected,
                RequiresIntegrityDowngrade = later
            };
        }

        /// <summary>Resolve an optional active sequence/hash before falling back to a revoking previous-complete selection.</summary>
        public static RunRecoveryResult Recover(IRunCommitStore store, string runId, long activeSequence, string activeCommitHash)
        {
            // The active pair is tried only when both parts are set; a zero or negative sequence
            // or an empty hash goes straight to the fallback.
            if (activeSequence > 0 && !string.IsNullOrEmpty(activeCommitHash))
            {
                IReadOnlyList<RunCommitManifest> manifests = store.ReadManifests(runId) ?? Array.Empty<RunCommitManifest>();
                RunRecoveryResult schemaConflict = DetectSchemaOrGenerationConflict(manifests, runId);
                if (schemaConflict != null) return schemaConflict;
                // The active manifest must match sequence and hash exactly and pass the same full
                // validation; it need not be the head or the newest complete manifest.
                RunCommitManifest active = manifests.FirstOrDefault(manifest =>
                    manifest != null &&
                    manifest.CommitSequence == activeSequence &&
                    StringComparer.Ordinal.Equals(manifest.RunCommitHash, activeCommitHash) &&
                    IsValidComplete(store, runId, manifest));
                if (active != null)
                {
                    // The later-generation check uses this second read of the store rather than
                    // the list the active manifest was found in.
                    IReadOnlyList<RunCommitManifest> current = store.ReadManifests(runId) ?? Array.Empty<RunCommitManifest>();
                    bool later = current.Any(manifest => manifest?.RunId == runId && manifest.CommitSequence > active.CommitSequence);
                    return new RunRecoveryResult
                    {
                        Kind = later ? RunRecoveryKind.PreviousCompleteAndRevoke : RunRecoveryKind.Head,
                        Manifest = active,
                        RequiresIntegrityDowngrade = later
                    };
                }
            }
            // When the active pair was absent or not found valid, any manifest the fallback
            // returns is forced to PreviousCompleteAndRevoke with a downgrade, even one the plain
            // overload reported as Head; a result without a manifest keeps its None kind and
            // failure reason.
            RunRecoveryResult recovery = Recover(store, runId);
            if (recovery.Manifest != null)
            {
                recovery.Kind = RunRecoveryKind.PreviousCompleteAndRevoke;
                recovery.RequiresIntegrityDowngrade = true;
            }
            return recovery;
        }

        /// <summary>
        /// Returns true only when it changed the descriptor: the recovery must request a downgrade
        /// and the descriptor must still be Eligible, so a repeated call returns false and the
        /// revision rises once. The checked increment throws OverflowException instead of wrapping
        /// at the type's maximum.
        /// </summary>
        public static bool ApplyIntegrityDowngrade(RunRecoveryResult recovery, RunGenerationDescriptor descriptor)
        {
            if (recovery?.RequiresIntegrityDowngrade != true || descriptor == null || descriptor.Eligibility != CompetitiveEligibility.Eligible)
                return false;
            descriptor.Eligibility = CompetitiveEligibility.IntegrityFailure;
            descriptor.EligibilityRevision = checked(descriptor.EligibilityRevision + 1);
            return true;
        }

        /// <summary>
        /// Replica digests are sorted by numeric kind, then by ordinal storage key, so the same
        /// replicas listed in any order give the same replica list. Descriptor and weekly rules are
        /// referenced, not cloned.
        /// </summary>
        private static RunCommitManifest BuildPreparedManifest(RunCommitRequest request)
        {
            return new RunCommitManifest
            {
                SchemaVersion = request.ManifestSchemaVersion,
                RunId = request.Descriptor.RunId,
                Descriptor = request.Descriptor,
                SelectedWeeklyRules = request.SelectedWeeklyRules,
                BlueprintHash = request.BlueprintHash,
                HybridHash = request.HybridHash,
                CheckpointId = request.CheckpointId,
                CommitSequence = request.CommitSequence,
                State = RunCommitState.Prepared,
                Replicas = request.Replicas
                    .Select(replica => new RunReplicaDigest
                    {
                        Kind = replica.Kind,
                        StorageKey = replica.StorageKey,
                        PayloadSha256 = RunCommitHasher.ComputePayloadDigest(replica.Payload ?? Array.Empty<byte>()),
                        Required = replica.Required
                    })
                    .OrderBy(replica => (int)replica.Kind)
                    .ThenBy(replica => replica.StorageKey, StringComparer.Ordinal)
                    .ToList()
            };
        }

        /// <summary>
        /// Returns the first failing rule's message, or null when all pass. The order matters
        /// because later checks rely on earlier ones, for example null replicas are rejected before
        /// GroupBy reads Kind.
        /// </summary>
        private static string ValidateRequest(RunCommitRequest request)
        {
            if (request?.Descriptor?.Identity == null) return "Descriptor identity is required.";
            if (string.IsNullOrEmpty(request.Descriptor.RunId)) return "RunId is required.";
            if (request.CommitSequence <= 0) return "CommitSequence must be positive.";
            if (string.IsNullOrEmpty(request.CheckpointId)) return "CheckpointId is required.";
            if (request.Replicas == null || request.Replicas.Count == 0) return "At least one replica is required.";
            if (request.Replicas.Any(replica => replica == null || string.IsNullOrEmpty(replica.StorageKey)))
                return "Every replica requires a storage key.";
            // Kinds must be unique; storage keys repeated across kinds are not rejected here.
            if (request.Replicas.GroupBy(replica => replica.Kind).Any(group => group.Count() > 1))
                return "Replica kinds must be unique.";
            if (SaveSchemaContracts.ClassifyRunManifestSchema(request.ManifestSchemaVersion) != SaveSchemaDisposition.Supported)
                return $"Unsupported run manifest schema: {request.ManifestSchemaVersion}.";
            if (request.Descriptor.RunMode == GameRunMode.WeeklyChallenge && request.SelectedWeeklyRules == null)
                return "Weekly mode requires a selected rule set.";
            if (request.SelectedWeeklyRules != null && !request.SelectedWeeklyRules.Validate(out string rulesError))
                return "Weekly rule set is invalid: " + rulesError;
            // Only schema v3 enforces the per-mode required replica set. The digests built for it
            // carry no payload hash because only Kind and Required are read.
            if (request.ManifestSchemaVersion == SaveSchemaContracts.RunManifestSchemaVersionV3)
            {
                string requiredVersionError = ValidateV3RequiredSet(request.Descriptor.RunMode, request.Replicas.Select(replica => new RunReplicaDigest
                {
                    Kind = replica.Kind,
                    StorageKey = replica.StorageKey,
                    Required = replica.Required
                }));
                if (requiredVersionError != null) return requiredVersionError;
            }
            return null;
        }

        /// <summary>
        /// A manifest is restorable only if its shape is valid, it is marked Complete, its stored
        /// hash equals a fresh recomputation, and each required replica in the store still has the
        /// recorded digest; optional replicas are not read. A hasher exception counts as invalid
        /// instead of aborting recovery.
        /// </summary>
        private static bool IsValidComplete(IRunCommitStore store, string runId, RunCommitManifest manifest)
        {
            if (!ValidateCompleteManifestShape(runId, manifest).IsValid ||
                manifest.State != RunCommitState.Complete ||
                manifest.Replicas == null)
                return false;
            string expectedHash;
            try { expectedHash = RunCommitHasher.Compute(manifest); }
            catch { return false; }
            if (!StringComparer.Ordinal.Equals(expectedHash, manifest.RunCommitHash)) return false;
            foreach (RunReplicaDigest required in manifest.Replicas.Where(value => value.Required))
            {
                byte[] payload = store.ReadReplica(required.StorageKey);
                if (payload == null || !StringComparer.Ordinal.Equals(RunCommitHasher.ComputePayloadDigest(payload), required.PayloadSha256))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Checks fields and schema only, never the store. An unsupported schema returns its own
        /// disposition, such as FutureReadOnly, while other failures report Invalid; weekly rules
        /// are checked for v3 manifests only.
        /// </summary>
        public static RunCommitValidationResult ValidateCompleteManifestShape(string runId, RunCommitManifest manifest)
        {
            // The descriptor's RunId must agree with the manifest's, so a manifest filed under
            // another run id fails here.
            if (manifest == null || manifest.RunId != runId ||
                manifest.Descriptor?.RunId != runId || manifest.Descriptor.Identity == null ||
                manifest.CommitSequence <= 0 || string.IsNullOrEmpty(manifest.RunCommitHash))
            {
                return Invalid("Manifest identity or commit header is invalid.");
            }
            SaveSchemaDisposition disposition = SaveSchemaContracts.ClassifyRunManifestSchema(manifest.SchemaVersion);
            if (disposition != SaveSchemaDisposition.Supported)
            {
                return new RunCommitValidationResult
                {
                    IsValid = false,
                    SchemaDisposition = disposition,
                    Error = $"Unsupported run manifest schema: {manifest.SchemaVersion}."
                };
            }
            if (manifest.Replicas == null || manifest.Replicas.Count == 0) return Invalid("Manifest has no replicas.");
            if (manifest.Replicas.Any(replica => replica == null || string.IsNullOrEmpty(replica.StorageKey) || string.IsNullOrEmpty(replica.PayloadSha256)))
                return Invalid("Manifest contains an invalid replica descriptor.");
            if (manifest.Replicas.GroupBy(replica => replica.Kind).Any(group => group.Count() > 1))
                return Invalid("Manifest contains duplicate replica kinds.");
            if (manifest.SchemaVersion == SaveSchemaContracts.RunManifestSchemaVersionV3)
            {
                string requiredError = ValidateV3RequiredSet(manifest.Descriptor.RunMode, manifest.Replicas);
                if (requiredError != null) return Invalid(requiredError);
                if (manifest.Descriptor.RunMode == GameRunMode.WeeklyChallenge && manifest.SelectedWeeklyRules == null)
                    return Invalid("Weekly rule set is missing.");
                if (manifest.Descriptor.RunMode == GameRunMode.WeeklyChallenge &&
                    !manifest.SelectedWeeklyRules.Validate(out string rulesError))
                    return Invalid("Weekly rule set is invalid: " + rulesError);
            }
            return new RunCommitValidationResult { IsValid = true, SchemaDisposition = SaveSchemaDisposition.Supported };
        }

        /// <summary>
        /// Collects the kinds flagged Required and lists the expected kinds absent from them, in
        /// expected order; extra required kinds are allowed. An Endless run requiring only
        /// LevelSave and Session gets a message naming EndlessSave, Shadow. Run modes other than
        /// the three listed are rejected.
        /// </summary>
        private static string ValidateV3RequiredSet(GameRunMode runMode, IEnumerable<RunReplicaDigest> replicas)
        {
            HashSet<RunReplicaKind> requiredKinds = new HashSet<RunReplicaKind>(
                replicas.Where(replica => replica.Required).Select(replica => replica.Kind));
            RunReplicaKind[] expected;
            switch (runMode)
            {
                case GameRunMode.Basic:
                case GameRunMode.WeeklyChallenge:
                    expected = new[] { RunReplicaKind.LevelSave, RunReplicaKind.Session };
                    break;
                case GameRunMode.Endless:
                    expected = new[] { RunReplicaKind.LevelSave, RunReplicaKind.EndlessSave, RunReplicaKind.Shadow, RunReplicaKind.Session };
                    break;
                default:
                    return $"Run mode {runMode} is not supported by manifest schema v3.";
            }
            RunReplicaKind[] missing = expected.Where(kind => !requiredKinds.Contains(kind)).ToArray();
            return missing.Length == 0
                ? null
                : "Manifest schema v3 is missing required replicas: " + string.Join(", ", missing) + ".";
        }

        /// <summary>
        /// Returns a None result for the first manifest of this run classified FutureReadOnly,
        /// otherwise for any sequence carrying two different hashes, otherwise null. A null hash
        /// compares as empty, so null and empty at one sequence do not conflict, but null and a
        /// real hash do; exact duplicates pass.
        /// </summary>
        private static RunRecoveryResult DetectSchemaOrGenerationConflict(IReadOnlyList<RunCommitManifest> manifests, string runId)
        {
            RunCommitManifest future = manifests.FirstOrDefault(manifest =>
                manifest?.RunId == runId &&
                SaveSchemaContracts.ClassifyRunManifestSchema(manifest.SchemaVersion) == SaveSchemaDisposition.FutureReadOnly);
            if (future != null)
            {
                return new RunRecoveryResult
                {
                    Kind = RunRecoveryKind.None,
                    FailureReason = RunRecoveryFailureReason.FutureSchema,
                    Error = $"Run manifest schema {future.SchemaVersion} is newer than supported schema " +
                        $"{SaveSchemaContracts.RunManifestSchemaVersionV3}."
                };
            }
            bool conflict = manifests
                .Where(manifest => manifest?.RunId == runId)
                .GroupBy(manifest => manifest.CommitSequence)
                .Any(group => group.Select(manifest => manifest.RunCommitHash ?? string.Empty).Distinct(StringComparer.Ordinal).Count() > 1);
            return conflict
                ? new RunRecoveryResult
                {
                    Kind = RunRecoveryKind.None,
                    FailureReason = RunRecoveryFailureReason.ConflictingGeneration,
                    Error = "Multiple manifests use the same sequence with different commit hashes."
                }
                : null;
        }

        /// <summary>
        /// Every failure reported through this helper uses the Invalid disposition; only the schema
        /// check sets a different one.
        /// </summary>
        private static RunCommitValidationResult Invalid(string error)
        {
            return new RunCommitValidationResult
            {
                IsValid = false,
                SchemaDisposition = SaveSchemaDisposition.Invalid,
                Error = error
            };
        }

        /// <summary>
        /// Deletes whole generations by sequence, keeping the two newest Complete manifests and the
        /// newest non-complete manifest above them. Example: complete 2, 4, 5 and prepared 3, 6, 7
        /// keep 4, 5 and 7 and delete 2, 3 and 6. Complete here means the State field alone; hashes
        /// and replicas are not checked.
        /// </summary>
        private static void CleanupBounded(IRunCommitStore store, string runId)
        {
            RunCommitManifest[] manifests = (store.ReadManifests(runId) ?? Array.Empty<RunCommitManifest>())
                .Where(manifest => manifest?.RunId == runId)
                .ToArray();
            RunCommitManifest[] complete = manifests
                .Where(manifest => manifest.State == RunCommitState.Complete)
                .OrderByDescending(manifest => manifest.CommitSequence)
                .ToArray();
            HashSet<long> retained = new HashSet<long>(complete.Take(2).Select(manifest => manifest.CommitSequence));
            // With no complete manifest the floor is 0, so the newest unfinished generation with a
            // positive sequence is kept.
            long newestComplete = complete.FirstOrDefault()?.CommitSequence ?? 0;
            RunCommitManifest newestGhost = manifests
                .Where(manifest => manifest.State != RunCommitState.Complete && manifest.CommitSequence > newestComplete)
                .OrderByDescending(manifest => manifest.CommitSequence)
                .FirstOrDefault();
            if (newestGhost != null) retained.Add(newestGhost.CommitSequence);
            // Each sequence is deleted once even if several manifests share it, and a retained
            // sequence keeps every manifest stored at it.
            foreach (long sequence in manifests.Select(manifest => manifest.CommitSequence).Distinct().Where(sequence => !retained.Contains(sequence)))
                store.DeleteGeneration(runId, sequence);
        }

        private static void TryCleanupBounded(IRunCommitStore store, string runId)
        {
            try { CleanupBounded(store, runId); }
            catch { /* A completed commit remains authoritative after optional cleanup failure. */ }
        }
    }

    /// <summary>
    /// Per-replica record stored in a manifest; PayloadSha256 is the digest of the payload bytes,
    /// with a null payload hashed as empty, and Copy gives the separate instance used by
    /// RunCommitManifest.Copy.
    /// </summary>
    [Serializable]
    public sealed class RunReplicaDigest
    {
        public RunReplicaKind Kind;
        public string StorageKey;
        public string PayloadSha256;
        public bool Required;

        internal RunReplicaDigest Copy()
        {
            return new RunReplicaDigest { Kind = Kind, StorageKey = StorageKey, PayloadSha256 = PayloadSha256, Required = Required };
        }
    }

    [Serializable]
    public sealed class RunCommitManifest
    {
        /// <summary>
        /// A bare instance defaults to 1; BuildPreparedManifest overwrites it from the request,
        /// whose own default is 2.
        /// </summary>
        public int SchemaVersion = 1;
        public string RunId;
        public RunGenerationDescriptor Descriptor;
        public SelectedWeeklyRuleSet SelectedWeeklyRules;
        public string BlueprintHash;
        public string HybridHash;
        public string CheckpointId;
        public long CommitSequence;
        public RunCommitState State;
        /// <summary>
        /// BuildPreparedManifest fills this in kind-then-key order; ValidateCompleteManifestShape
        /// rejects a null, empty or duplicate-kind list.
        /// </summary>
        public List<RunReplicaDigest> Replicas = new List<RunReplicaDigest>();
        public string RunCommitHash;

        /// <summary>
        /// Copies the replica list entry by entry but shares Descriptor and SelectedWeeklyRules; a
        /// null Replicas becomes an empty list.
        /// </summary>
        public RunCommitManifest Copy()
        {
            return new RunCommitManifest
            {
                SchemaVersion = SchemaVersion,
                RunId = RunId,
                Descriptor = Descriptor,
                SelectedWeeklyRules = SelectedWeeklyRules,
                BlueprintHash = BlueprintHash,
                HybridHash = HybridHash,
                CheckpointId = CheckpointId,
                CommitSequence = CommitSequence,
                State = State,
                Replicas = Replicas?.Select(replica => replica.Copy()).ToList() ?? new List<RunReplicaDigest>(),
                RunCommitHash = RunCommitHash
            };
        }
    }

    /// <summary>
    /// Commit writes this only after the complete manifest has been flushed, and Recover ignores it
    /// unless both sequence and hash match a valid complete manifest.
    /// </summary>
    [Serializable]
    public sealed class RunCommitHead
    {
        public string RunId;
        public long CommitSequence;
        public string RunCommitHash;
    }

    /// <summary>
    /// Input replica carrying the payload itself; Commit writes Payload under StorageKey, while the
    /// manifest keeps only its digest.
    /// </summary>
    public sealed class RunCommitReplica
    {
        public RunReplicaKind Kind;
        public string StorageKey;
        public byte[] Payload;
        public bool Required;
    }

    public sealed class RunCommitRequest
    {
        public RunGenerationDescriptor Descriptor;
        public SelectedWeeklyRuleSet SelectedWeeklyRules;
        public string BlueprintHash;
        public string HybridHash;
        public string CheckpointId;
        public long CommitSequence;
        /// <summary>
        /// A request left at its defaults still needs a descriptor with identity and RunId, a
        /// positive sequence, a checkpoint id and at least one replica to pass ValidateRequest.
        /// </summary>
        public int ManifestSchemaVersion = 2;
        public IReadOnlyList<RunCommitReplica> Replicas = Array.Empty<RunCommitReplica>();
    }

    public sealed class RunCommitResult
    {
        /// <summary>
        /// Manifest is also set on failures that happen after the manifest was built, so Success,
        /// not Manifest, tells whether the commit completed.
        /// </summary>
        public bool Success;
        public RunCommitManifest Manifest;
        public string Error;
    }

    public sealed class RunRecoveryResult
    {
        public RunRecoveryKind Kind;
        public RunCommitManifest Manifest;
        public bool RequiresIntegrityDowngrade;
        /// <summary>
        /// Set only on the None results for future schema, conflicting generations or no complete
        /// commit; an empty RunId gives None with just Error.
        /// </summary>
        public RunRecoveryFailureReason FailureReason;
        public string Error;
    }

    public sealed class RunCommitValidationResult
    {
        public bool IsValid;
        /// <summary>
        /// Supported only when IsValid is true; a failed check carries the schema's own disposition
        /// or Invalid.
        /// </summary>
        public SaveSchemaDisposition SchemaDisposition;
        public string Error;
    }
}
