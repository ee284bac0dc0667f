/*
 * Handles three save-slot jobs: settling an endless run back into the hub, self-healing a hub slot
 * whose transaction metadata is ambiguous, and importing a legacy save into slot 1 when only
 * placeholder slots block it. Settlement shares one static endlessSettlement state, which doubles
 * as an owner token. BeginEndlessSettlement creates it, PrepareEndlessSettlement captures meta
 * resources, ApplyEndlessDifficultyRewardsOnce grants rewards once, and TryCommitEndlessSettlement
 * writes a snapshot. That snapshot deletes endless run and shadow keys and writes the resources
 * and a hub level save. Restoring migrated shadow keys and reading the digest-checked companion
 * snapshot feed the endless restore path. Both recovery paths recheck live files and markers
 * before writing through the slot transaction coordinator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace DALROVO
{
    public static partial class SaveUtilities
    {
        /// <summary>
        /// Copies each migrated shadow key's value into the cache under its logical key and marks
        /// it dirty, so the next flush writes it. A key that does not parse aborts immediately. A
        /// null or throwing load counts as failed, and entries restored before a later failure stay
        /// cached. Session-scoped failures are tolerated, but any Permanent failure, or zero
        /// restored keys (a null or empty collection included), reports the restore incomplete.
        /// Example: 3 restored and 1 Session failure returns true; 5 restored and 1 Permanent
        /// failure returns false.
        /// </summary>
        private static bool TryRestoreEndlessShadowStoreKeys(IReadOnlyCollection<string> storeKeys, out string error)
        {
            error = null;
            // Reset first so the flag reflects only this call's outcome.
            IsEndlessRestoreIncomplete = false;
            int restored = 0;
            int failed = 0;
            bool permanentFailure = false;
            foreach (string key in storeKeys ?? Array.Empty<string>())
            {
                if (!TryParseEndlessShadowStoreKey(key, out SaveScope scope, out string logical))
                {
                    error = "Migrated endless shadow key is invalid: " + key;
                    IsEndlessRestoreIncomplete = true;
                    return false;
                }
                try
                {
                    object value = ES3Compat.Load<object>(key, null, SlotSettings);
                    if (value == null) { failed++; permanentFailure |= scope == SaveScope.Permanent; continue; }
                    // The resources value is merged with live meta resources rather than replacing
                    // them outright.
                    if (logical == ResourcesKey) value = MergeShadowResourcesWithLiveMeta(value);
                    // Cache, scope and both key sets change together under the lock; adding to
                    // dirty and removing from deleted makes the key a pending write, not a pending
                    // delete.
                    lock (_syncLock)
                    {
                        _cache[logical] = value;
                        _scopeOf[logical] = scope;
                        _dirty.Add(logical);
                        _deleted.Remove(logical);
                    }
                    restored++;
                }
                catch (Exception)
                {
                    failed++;
                    permanentFailure |= scope == SaveScope.Permanent;
                }
            }
            if (restored == 0 || permanentFailure)
            {
                IsEndlessRestoreIncomplete = true;
                error = "Migrated endless projection restore was incomplete " +
                        $"(restored={restored}, failed={failed}).";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Loads the bytes of the first shadow store key whose logical name is the companion
        /// snapshot. It decodes them only if their digest matches the PayloadSha256 of the
        /// manifest's first Shadow replica. Missing bytes, a missing Shadow replica and a digest
        /// mismatch all give the same error, and snapshot stays null.
        /// </summary>
        private static bool TryReadActiveEndlessSnapshot(
            EndlessShadowManifestV2 shadowManifest,
            RunCommitManifest manifest,
            out EndlessCompanionSnapshot snapshot,
            out string error)
        {
            snapshot = null;
            error = null;
            byte[] raw = null;
            // A null shadow manifest iterates an empty list, leaving raw null so the digest check
            // below fails.
            foreach (string key in shadowManifest?.StoreKeys ?? new List<string>())
            {
                if (TryParseEndlessShadowStoreKey(key, out _, out string logical) &&
                    logical == "__ENDLESS_COMPANION_SNAPSHOT_V2__")
                {
                    raw = ES3Compat.Load<byte[]>(key, null, SlotSettings);
                    break;
                }
            }
            // A null manifest or null replica list yields a null expected entry instead of
            // throwing.
            var expected = manifest?.Replicas?
                .FirstOrDefault(value => value.Kind == RunReplicaKind.Shadow);
            if (raw == null || expected == null ||
                !StringComparer.Ordinal.Equals(
                    RunCommitHasher.ComputePayloadDigest(raw),
                    expected.PayloadSha256))
            {
                error = "Active endless snapshot failed its commit digest.";
                return false;
            }
            return EndlessCompanionSnapshotCodec.TryDecode(raw, out snapshot, out error);
        }

        /// <summary>
        /// Serializes the level save's run identity and progress fields in a fixed order with the
        /// canonical writer. The bytes depend on that order, so reordering, adding or removing a
        /// write changes every digest computed over the payload. save and its generationDescriptor
        /// must be non-null, since both are dereferenced directly.
        /// </summary>
        private static byte[] BuildEndlessLevelReplicaPayload(LevelSaveData save)
        {
            var writer = new Utilities.BlueprintV2.BlueprintCanonicalWriter();
            writer.WriteString("POB-ENDLESS-LEVEL-REPLICA-V1");
            writer.WriteString(save.generationDescriptor.RunId);
            writer.WriteUInt32(save.generationDescriptor.RawSeed);
            writer.WriteString(save.generationDescriptor.Identity.ContentRevision);
            writer.WriteString(save.saveSeed);
            // The run mode enum is written as its int value.
            writer.WriteInt32((int)save.saveRunMode);
            writer.WriteInt32(save.saveLevel);
            writer.WriteInt32(save.saveLevelRoomCount);
            writer.WriteInt32(save.saveTotalRoomCount);
            writer.WriteString(save.saveRoomName);
            writer.WriteInt32(save.endlessCycleCount);
            writer.WriteString(save.blueprintHash);
            writer.WriteString(save.hybridHash);
            return writer.ToArray();
        }

        /// <summary>
        /// State counts as current only when it was created for the same slot index and the exact
        /// same slot file path. After a slot switch the old state is stale but not cleared, so
        /// Begin replaces it.
        /// </summary>
        private static bool HasCurrentEndlessSettlement =>
            endlessSettlement != null && endlessSettlement.Slot == CurrentSlotIndex &&
            StringComparer.Ordinal.Equals(endlessSettlement.Path, SlotSettings.FullPath);
        internal static string EndlessSettlementError => endlessSettlement?.Error;

        /// <summary>
        /// Returns the settlement state itself as an opaque owner token, which later calls must
        /// pass back and which they check by reference. A repeat call for the same slot and path
        /// returns the existing token and keeps its first hub room. An empty hub room returns null,
        /// which Prepare and the reward method reject as owner.
        /// </summary>
        internal static object BeginEndlessSettlement(string hubRoom)
        {
            if (string.IsNullOrEmpty(hubRoom)) return null;
            if (!HasCurrentEndlessSettlement)
            {
                endlessSettlement = new EndlessSettlementState
                {
                    Slot = CurrentSlotIndex,
                    Path = SlotSettings.FullPath,
                    HubRoom = hubRoom
                };
            }
            return endlessSettlement;
        }
        internal static bool IsEndlessSettlementPrepared(object owner) =>
            HasCurrentEndlessSettlement && ReferenceEquals(owner, endlessSettlement) &&
            !(endlessSettlement.Resources is null);
        /// <summary>
        /// Stores only meta resources, and only on the first successful call; later calls return
        /// true without overwriting, so the first capture wins. ToDictionary builds a new
        /// dictionary, so later changes to the caller's map are not seen. Example: {meta A:10,
        /// non-meta B:5} stores {A:10}.
        /// </summary>
        internal static bool PrepareEndlessSettlement(object owner, IReadOnlyDictionary<ResourceType, int> resources)
        {
            if (!HasCurrentEndlessSettlement || !ReferenceEquals(owner, endlessSettlement) || resources is null) return false;
            EndlessSettlementState state = endlessSettlement;
            if (state.Resources is null)
                state.Resources = resources.Where(pair => pair.Key.IsMeta())
                    .ToDictionary(pair => pair.Key, pair => pair.Value);
            return true;
        }

        /// <summary>
        /// Runs calculate and apply at most once per settlement state; later calls return the
        /// stored rewards without applying again. A non-owner gets an empty dictionary and nothing
        /// is applied. Apply and the caller receive copies, so neither can alter the stored result.
        /// Rewards are stored before apply runs, so if apply throws they are not applied again on a
        /// later call; if calculate throws, nothing is stored and the next call retries.
        /// </summary>
        internal static Dictionary<ResourceType, int> ApplyEndlessDifficultyRewardsOnce(
            object owner,
            Func<Dictionary<ResourceType, int>> calculate,
            Action<Dictionary<ResourceType, int>> apply)
        {
            if (!HasCurrentEndlessSettlement || !ReferenceEquals(owner, endlessSettlement))
                return new Dictionary<ResourceType, int>();
            if (endlessSettlement.DifficultyRewards is null)
            {
                endlessSettlement.DifficultyRewards = new Dictionary<ResourceType, int>(calculate());
                apply(new Dictionary<ResourceType, int>(endlessSettlement.DifficultyRewards));
            }
            return new Dictionary<ResourceType, int>(endlessSettlement.DifficultyRewards);
        }

        /// <summary>
        /// The next Begin starts fresh, and any token held from before no longer passes the
        /// ownership checks.
        /// </summary>
        internal static void ResetEndlessSettlementRuntime() => endlessSettlement = null;

        /// <summary>
        /// Writes the settlement snapshot to the current slot and then mirrors it into the cache.
        /// It refuses when there is no current state, resources are unprepared, a different
        /// non-null owner is given, or a settlement save is already running. A null owner skips the
        /// ownership check. It returns true only when the slot write ran and reached its end.
        /// </summary>
        internal static bool TryCommitEndlessSettlement(object owner = null)
        {
            EndlessSettlementState state = endlessSettlement;
            if (!HasCurrentEndlessSettlement || state.Resources is null ||
                (owner != null && !ReferenceEquals(owner, state)) || savingEndlessSettlement)
                return false;
            // A committed settlement with nothing pending in the cache is treated as already done,
            // so repeat calls succeed without writing.
            if (state.Committed && _dirty.Count == 0 && _deleted.Count == 0) return true;
            // Set by an earlier non-Busy transactional failure: pending-slot recovery must succeed
            // before another write is attempted, and the flag clears only then.
            if (state.RecoverBeforeRetry)
            {
                if (!TryRecoverPendingSlotTransaction()) return false;
                state.RecoverBeforeRetry = false;
            }
            // This early return sits outside the try, so the finally below does not reset a
            // flushing flag that another writer holds.
            if (InterlockedCompareExchangeFlushing()) { state.Error = "The save writer is busy."; return false; }
            savingEndlessSettlement = true;
            try
            {
                bool committed = false;
                bool locked = TryRunSlotWrite(EndlessSettlementWriteOperation, () =>
                {
                    // Only Legacy and Supported schemas may be written; any other disposition
                    // records an error and leaves committed false.
                    var schemaDisposition = GetCurrentSlotSchemaDisposition();
                    if (schemaDisposition != SaveSchemaDisposition.Legacy &&
                        schemaDisposition != SaveSchemaDisposition.Supported)
                    {
                        state.Error = "Settlement rejected the slot schema: " + schemaDisposition;
                        return;
                    }
                    var snapshot = BuildEndlessSettlementSnapshot(state);
                    // The transactional path writes a candidate file and validates it through the
                    // coordinator. The fallback applies deletes and writes directly through one
                    // ES3Writer and saves once.
                    if (IsTransactionalSlotWriterActive)
                    {
                        var writer = new Es3SlotTransactionWriter(SlotSettings, snapshot);
                        var result = new SlotTransactionCoordinator(TransactionStorage).Execute(
                            new SlotTransactionRequest
                            {
                                SlotIndex = state.Slot, LivePath = state.Path,
                                ReadLiveTransactionSequence = writer.ReadTransactionSequence,
                                WriteCandidate = writer.WriteCandidate, ValidateSlot = writer.Validate
                            });
                        if (!result.Success)
                        {
                            state.Error = result.Error ?? result.Status.ToString();
                            // Busy is retried directly; any other failure forces recovery before
                            // the next attempt.
                            state.RecoverBeforeRetry = result.Status != SlotTransactionStatus.Busy;
                            return;
                        }
                    }
                    else
                    {
                        using var writer = ES3Writer.Create(SlotSettings);
                        foreach (var entry in snapshot.Entries)
                        {
                            if (entry.Delete) writer.MarkKeyForDeletion(entry.StoreKey);
                            else writer.Write<object>(entry.StoreKey, entry.Value);
                        }
                        writer.Save();
                    }
                    // Runs only after a successful write. Deleted logical keys stop being dirty,
                    // and each written entry becomes cached, clean, not deleted and persisted with
                    // the snapshot's scope.
                    lock (_syncLock)
                    {
                        CompleteCapturedSnapshot(snapshot);
                        _dirty.ExceptWith(snapshot.Entries.Where(entry => entry.Delete)
                            .Select(entry => entry.LogicalKey));
                        foreach (var entry in snapshot.Entries.Where(entry => !entry.Delete))
                        {
                            _cache[entry.LogicalKey] = entry.Value;
                            _scopeOf[entry.LogicalKey] = entry.Scope;
                            _dirty.Remove(entry.LogicalKey);
                            _deleted.Remove(entry.LogicalKey);
                            _persisted.Add(entry.LogicalKey);
                        }
                    }
                    // Endless pending flags are cleared only once the snapshot is persisted, so a
                    // failed commit leaves them for a retry.
                    ClearEndlessRestoreCommitPending();
                    ClearEndlessShadowPending();
                    state.Committed = true;
                    state.Error = null;
                    committed = true;
                });
                // TryRunSlotWrite returning false means the body never ran, so committed is still
                // false.
                if (!locked) state.Error = "The slot is protected or temporarily unavailable.";
                return locked && committed;
            }
            catch (Exception ex) { state.Error = ex.Message; return false; }
            finally { savingEndlessSettlement = false; Interlocked.Exchange(ref _flushing, 0); }
        }

        /// <summary>
        /// Builds the settlement snapshot from the pending cache entries, keeping the last entry
        /// per store key. It collects candidate store keys from those entries, the slot file, every
        /// cached key and the fixed endless and active-run keys. Legacy run keys, shadow keys and
        /// the fixed keys among them become deletion entries; any other candidate keeps its pending
        /// entry unchanged. The resources and hub level save entries are set last, so they replace
        /// whatever the earlier steps put there.
        /// </summary>
        private static SlotSnapshot BuildEndlessSettlementSnapshot(EndlessSettlementState state)
        {
            var entries = CapturePendingSlotSnapshot().Entries
                .GroupBy(entry => entry.StoreKey, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Last(), StringComparer.Ordinal);
            var storesToRemove = new HashSet<string>(entries.Keys, StringComparer.Ordinal);
            // File keys are added only when the slot file exists, so keys that live only on disk
            // are deleted too.
            if (ES3.FileExists(SlotSettings))
                storesToRemove.UnionWith(ES3.GetKeys(SlotSettings));
            lock (_syncLock)
            {
                storesToRemove.UnionWith(_scopeOf.Select(pair => ToStoreKey(pair.Key, pair.Value)));
            }
            storesToRemove.Add(LevelSaveKeyEndless);
            storesToRemove.Add(LevelSaveKeyEndlessNew);
            storesToRemove.Add(EndlessSaveKey);
            storesToRemove.Add(Es3RunCommitStore.ActiveRunKey(LevelSaveKey));
            storesToRemove.Add(Es3RunCommitStore.ActiveRunKey(LevelSaveKeyEndless));
            storesToRemove.Add(Es3RunCommitStore.ActiveRunKey(LevelSaveKeyEndlessNew));
            foreach (string storeKey in storesToRemove)
            {
                // Legacy run keys map back to their logical key with Session scope; every other
                // deletion uses the store key as its logical key with Permanent scope.
                bool legacyRun = storeKey.StartsWith(RUN_PREFIX, StringComparison.Ordinal);
                if (!legacyRun && !IsEndlessShadowStoreKey(storeKey) &&
                    storeKey != LevelSaveKeyEndless && storeKey != LevelSaveKeyEndlessNew &&
                    storeKey != EndlessSaveKey &&
                    storeKey != Es3RunCommitStore.ActiveRunKey(LevelSaveKey) &&
                    storeKey != Es3RunCommitStore.ActiveRunKey(LevelSaveKeyEndless) &&
                    storeKey != Es3RunCommitStore.ActiveRunKey(LevelSaveKeyEndlessNew))
                {
                    continue;
                }
                entries[storeKey] = new SlotSnapshotEntry
                {
                    StoreKey = storeKey,
                    LogicalKey = legacyRun ? ToLogicalKey(storeKey) : storeKey,
                    Scope = legacyRun ? SaveScope.Session : SaveScope.Permanent,
                    Delete = true
                };
            }
            // A copy of the prepared resources is stored, so later edits to the state's dictionary
            // do not change the snapshot.
            entries[ResourcesKey] = new SlotSnapshotEntry
            {
                LogicalKey = ResourcesKey, StoreKey = ResourcesKey,
                Scope = SaveScope.Permanent,
                Value = new Dictionary<ResourceType, int>(state.Resources)
            };
            entries[LevelSaveKey] = new SlotSnapshotEntry
            {
                LogicalKey = LevelSaveKey, StoreKey = LevelSaveKey,
                Scope = SaveScope.Permanent,
                Value = HubNavigationService.CreateHubLevelSave(state.HubRoom)
            };
            return SlotSnapshotBuilder.Capture(state.Slot, entries.Values);
        }

        /// <summary>
        /// Rewrites the current hub slot's transaction metadata while keeping its business content
        /// byte-identical, revoking each run that the old metadata referenced. It requires a
        /// readable file on transactional file storage and an unseeded hub with no endless run
        /// keys. Progress must be readable, and any existing journal or marker must match this slot
        /// and a supported schema. The file hash taken first must still match after evidence is
        /// retired and again when the coordinator reads the live sequence. Success also requires
        /// the slot to be unprotected afterwards.
        /// </summary>
        private static bool TrySelfHealCurrentAmbiguousHubSlot(out string summary, out string error)
        {
            summary = null;
            error = null;
            try
            {
                string path = SlotSettings.FullPath;
                if (!(SlotSettings.location == ES3.Location.File &&
                      TransactionStorage.Capabilities.TransactionWriterEnabled &&
                      File.Exists(path) && ValidateReadableSlotFile(path)))
                {
                    error = "A readable slot on supported transactional storage is required.";
                    return false;
                }
                // This hash pins the live file; three later checks compare against it to detect
                // any change made during recovery.
                string sourceHash = TransactionStorage.ComputeSha256(path);
                LevelSaveData level = ES3Compat.Load<LevelSaveData>(LevelSaveKey, null, SlotSettings);
                // A missing schema version key marks a pre-schema file, which relaxes the
                // selected-doors rule in IsUnseededHubRecoverySource.
                bool preSchema = !ES3.KeyExists("SaveSchemaVersion", SlotSettings);
                if (!IsUnseededHubRecoverySource(level, preSchema) ||
                    ES3.KeyExists(LevelSaveKeyEndless, SlotSettings) ||
                    ES3.KeyExists(LevelSaveKeyEndlessNew, SlotSettings) ||
                    ES3.KeyExists(EndlessSaveKey, SlotSettings))
                {
                    error = "Only an explicit non-run hub without another saved run can be recovered.";
                    return false;
                }
                if (!HasReadableHubRecoveryProgress(SlotSettings))
                {
                    error = "The hub's permanent progress is not readable.";
                    return false;
                }
                var journalStore = new SlotTransactionJournalStore(path, TransactionStorage);
                SlotTransactionJournal beforeJournal = journalStore.Read();
                // A journal is accepted only for this slot, with a sequence in 1 to long.MaxValue
                // - 1, a defined non-None state and a Supported target schema. A missing journal
                // passes.
                if (beforeJournal != null &&
                    (beforeJournal.SlotIndex != CurrentSlotIndex ||
                     beforeJournal.SlotTransactionSequence <= 0 ||
                     beforeJournal.SlotTransactionSequence == long.MaxValue ||
                     beforeJournal.State == SlotTransactionState.None ||
                     !Enum.IsDefined(typeof(SlotTransactionState), beforeJournal.State) ||
                     SaveSchemaContracts.ClassifySlotSchema(beforeJournal.TargetSaveSchemaVersion) !=
                         SaveSchemaDisposition.Supported))
                {
                    error = "The transaction identity or target schema is not supported by this slot.";
                    return false;
                }
                var writer = new Es3SlotTransactionWriter(
                    SlotSettings, new SlotSnapshot { SlotIndex = CurrentSlotIndex });
                SlotTransactionMarker beforeMarker = writer.ReadTransactionMarker(path);
                if (beforeMarker != null && (beforeMarker.SlotIndex != CurrentSlotIndex ||
                    beforeMarker.SlotTransactionSequence == long.MaxValue ||
                    SaveSchemaContracts.ClassifySlotSchema(beforeMarker.SaveSchemaVersion) !=
                        SaveSchemaDisposition.Supported))
                {
                    error = "The live transaction marker belongs to an unsupported slot or schema.";
                    return false;
                }
                // Up to four sources can name a run: the level's commit header, the active run
                // head, the journal and the marker. Each run id keeps its highest commit sequence.
                var affectedRuns = new Dictionary<string, RunCommitHead>(StringComparer.Ordinal);
                AddHubRecoveryRun(affectedRuns, level.runCommitHeader?.RunId,
                    level.runCommitHeader?.CommitSequence ?? 0,
                    level.runCommitHeader?.RunCommitHash);
                var activeHead = ES3Compat.Load<RunCommitHead>(
                    Es3RunCommitStore.ActiveRunKey(LevelSaveKey), null,
                    SlotSettings);
                AddHubRecoveryRun(affectedRuns, activeHead?.RunId,
                    activeHead?.CommitSequence ?? 0, activeHead?.RunCommitHash);
                AddHubRecoveryRun(affectedRuns, beforeJournal?.RunId,
                    beforeJournal?.RunCommitSequence ?? 0, beforeJournal?.RunCommitHash);
                AddHubRecoveryRun(affectedRuns, beforeMarker?.RunId,
                    beforeMarker?.RunCommitSequence ?? 0, beforeMarker?.RunCommitHash);
                // The revocation ledger only needs to be readable when there is at least one run
                // to revoke.
                if (affectedRuns.Count > 0 && !RunIntegrityRevocationStore.Read().IsReadable)
                {
                    error = "The integrity revocation ledger is unreadable.";
                    return false;
                }
                // Captured before evidence is retired, and compared byte for byte with the
                // candidate during validation.
                byte[] businessContent = ReadHubRecoveryBusinessContent(SlotSettings);
                var repairService = new SlotRepairService(TransactionStorage);
                if (!repairService.TryRetireAmbiguousTransactionEvidence(
                        CurrentSlotIndex, path, "HubRecovery", sourceHash, out error))
                {
                    return false;
                }
                // Retiring evidence must leave the live file unchanged, and the slot must still be
                // protected for exactly the ambiguous-recovery reason.
                if (!StringComparer.Ordinal.Equals(
                        TransactionStorage.ComputeSha256(path), sourceHash) ||
                    !SlotWriteGuard.TryGetProtection(CurrentSlotIndex, out var currentProtection) ||
                    currentProtection.Reason != SlotWriteBlockReason.ReadOnlyRecoveryAmbiguous)
                {
                    error = "The live slot or its protection changed before hub recovery commit.";
                    return false;
                }
                // The healthy transaction path rewrites every supported business
                // node and only the schema marker.  A deliberately partial writer
                // here could otherwise erase unrelated business state as a side
                // effect of repairing transaction metadata.
                var result = new SlotTransactionCoordinator(TransactionStorage).Execute(new SlotTransactionRequest
                {
                    SlotIndex = CurrentSlotIndex,
                    LivePath = path,
                    AllowProtectedSlotWrite = true,
                    MinimumTransactionSequence = beforeJournal?.SlotTransactionSequence ?? 0,
                    ReadLiveTransactionSequence = livePath =>
                    {
                        if (!StringComparer.Ordinal.Equals(
                                TransactionStorage.ComputeSha256(livePath), sourceHash))
                        {
                            throw new IOException("The live hub changed before transaction preparation.");
                        }
                        return writer.ReadTransactionSequence(livePath);
                    },
                    WriteCandidate = writer.WriteCandidate,
                    ValidateSlot = candidatePath => writer.Validate(candidatePath) &&
                        ValidateReadableRecoverableSlotPath(candidatePath) &&
                        ReadHubRecoveryBusinessContent(new ES3Settings(candidatePath,
                            SlotSettings)).SequenceEqual(businessContent),
                    AfterPrepared = journal =>
                    {
                        // Each affected run is revoked against this transaction's id; a failed
                        // append throws with the ledger's error text rather than being skipped.
                        foreach (var head in affectedRuns.Values)
                        {
                            if (!RunIntegrityRevocationStore.TryAppend(
                                    CurrentSlotIndex, head.RunId,
                                    RunIntegrityRevocationReason.AmbiguousRecovery,
                                    journal.TransactionId, head.CommitSequence,
                                    head.RunCommitHash, out _, out string revocationError))
                            {
                                throw new IOException(
                                    "Hub recovery integrity revocation failed: " + revocationError);
                            }
                        }
                    }
                });
                // A successful transaction still counts as failure if the slot stays
                // write-protected.
                if (!result.Success || IsCurrentSlotWriteProtected)
                {
                    error = result.Error ?? "The hub remained write-protected.";
                    return false;
                }
                summary = "self-healed ambiguous hub transaction metadata. " +
                          "All canonical progress was preserved; original evidence was archived " +
                          "and affected runs were revoked.";
                return true;
            }
            catch (Exception ex)
            {
                error = "Hub transaction recovery failed: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Accepts only a hub save carrying no run data: no seed, hashes, descriptor, weekly rules,
        /// variant data or cycle and total counts. Level room count must be 0, or 1 in BaseShipRoom
        /// without weekly state. Selected doors are allowed only in a pre-schema file at
        /// BaseShipRoom with room count 1, no commit header and no weekly state. Migration state
        /// must be absent or at phase None. Example: room count 1 in BaseShipRoom passes; room
        /// count 2 fails.
        /// </summary>
        private static bool IsUnseededHubRecoverySource(LevelSaveData save, bool preSchema)
        {
            bool hubRoom = ShouldPreferStandardHubSave(save);
            if (!hubRoom || !string.IsNullOrEmpty(save.saveSeed) ||
                save.saveLevelRoomCount != 0 &&
                (save.saveLevelRoomCount != 1 ||
                 save.saveRoomName != "BaseShipRoom" ||
                 save.saveWeeklyTower || save.weeklyTowerRetry != null) ||
                save.saveTotalRoomCount != 0 ||
                save.endlessCycleCount != 0 ||
                save.generationDescriptor != null ||
                !string.IsNullOrEmpty(save.blueprintHash) ||
                !string.IsNullOrEmpty(save.hybridHash) ||
                save.selectedWeeklyRules != null ||
                save.saveSelectedDoors is { Count: > 0 } &&
                (!preSchema || save.saveRoomName != "BaseShipRoom" ||
                 save.saveLevelRoomCount != 1 ||
                 save.runCommitHeader != null ||
                 save.saveWeeklyTower || save.weeklyTowerRetry != null) ||
                save.saveVariantChoices is { Count: > 0 } ||
                save.variantDecisionRecords is { Count: > 0 })
            {
                return false;
            }
            return save.migrationState == null ||
                   save.migrationState.Phase == RunMigrationPhase.None;
        }

        /// <summary>
        /// A present progress key must load as a non-null value. When it is missing, only a file
        /// with no schema version key falls back to FinishTime and TotalKills, which must both load
        /// and be non-negative.
        /// </summary>
        private static bool HasReadableHubRecoveryProgress(ES3Settings settings)
        {
            var progress = ES3Compat.Read<ProgressSaveData>(GameProgressSaveKey, settings);
            if (progress.Status != SaveReadStatus.Missing)
                return progress.Status == SaveReadStatus.Loaded && progress.Value != null;
            if (ES3.KeyExists("SaveSchemaVersion", settings)) return false;
            var finishTime = ES3Compat.Read<int>("FinishTime", settings);
            var totalKills = ES3Compat.Read<int>("TotalKills", settings);
            return finishTime.Status == SaveReadStatus.Loaded && finishTime.Value >= 0 &&
                   totalKills.Status == SaveReadStatus.Loaded && totalKills.Value >= 0;
        }

        /// <summary>
        /// Empty run ids are ignored. For a repeated run id, only a strictly higher sequence
        /// replaces the entry. Example: sequences 3 then 5 keep 5, and a later 4 still keeps 5.
        /// </summary>
        private static void AddHubRecoveryRun(
            Dictionary<string, RunCommitHead> runs,
            string runId,
            long sequence,
            string hash)
        {
            if (string.IsNullOrEmpty(runId)) return;
            if (!runs.TryGetValue(runId, out var existing) || sequence > existing.CommitSequence)
            {
                runs[runId] = new RunCommitHead
                {
                    RunId = runId,
                    CommitSequence = sequence,
                    RunCommitHash = hash
                };
            }
        }

        /// <summary>
        /// Returns the file's raw bytes without the schema version and transaction marker keys, so
        /// two slots compare equal when only those keys differ. The deletes apply to this loaded
        /// ES3File instance, which is not synced here.
        /// </summary>
        private static byte[] ReadHubRecoveryBusinessContent(ES3Settings settings)
        {
            var file = new ES3File(settings);
            file.DeleteKey("SaveSchemaVersion");
            file.DeleteKey("__SLOT_TXN__");
            return file.LoadRawBytes();
        }

        /// <summary>
        /// Imports the legacy save into slot 1 only if the legacy file exists, each existing slot 1
        /// to 3 holds only placeholder keys, and at least one such slot exists. A non-placeholder
        /// slot returns silently. A legacy file without recognized progress logs a warning and
        /// leaves the slots unchanged. After publishing, slot 1 becomes current, caches clear, the
        /// choice is saved, and global settings and level data are migrated from the new slot.
        /// </summary>
        internal static void RecoverLegacySaveBlockedByPlaceholderSlots()
        {
            if (!ES3.FileExists(LegacySaveFilePath)) return;
            bool foundLegacyPlaceholder = false;
            for (int slot = 1; slot <= 3; slot++)
            {
                string path = GetSlotFilePath(slot);
                if (!ES3.FileExists(path)) continue;
                if (!IsKnownLegacyMigrationPlaceholder(new ES3Settings(path)))
                    return;
                foundLegacyPlaceholder = true;
            }
            if (!foundLegacyPlaceholder) return;
            var legacySettings = new ES3Settings(LegacySaveFilePath);
            if (!HasMigratableLegacyProgress(legacySettings))
            {
                Debug.LogWarning("[Save] Legacy SaveFile exists but has no recognized progress. Placeholder slots were preserved.");
                return;
            }
            // A read-only slot 1 throws here, before anything has been published.
            if (!SlotWriteGuard.IsWriteAllowed(1))
                throw new IOException("Slot 1 is read-only; blocked legacy migration was deferred.");
            // Do not touch slots 2/3 here. One ES3File instance can only be loaded once,
            // and constructing a ReLoad=true settings object for an existing path later
            // intentionally snapshots its current contents.
            string slot1Path = GetSlotFilePath(1);
            PublishLegacySourceToSlotOne(slot1Path, legacySettings);
            CurrentSlotIndex = 1;
            _slotSettings = new ES3Settings(slot1Path);
            ClearAllCache();
            TrySaveGlobalSetting("CurrentSlot", 1);
            MigrateGlobalSettings();
            MigrateLegacyLevelData(_slotSettings, false);
        }

        /// <summary>
        /// A slot is a placeholder when it has no keys, or only GameVersion, the type-name
        /// migration flag, the transaction marker and a schema version that is not FutureReadOnly.
        /// A future read-only schema counts as real content.
        /// </summary>
        private static bool IsKnownLegacyMigrationPlaceholder(ES3Settings settings)
        {
            string[] keys = ES3.GetKeys(settings);
            if (keys == null || keys.Length == 0)
                return true;
            foreach (string key in keys)
            {
                if (key == "GameVersion" || key == TypeNameMigrationFlagKey ||
                    key == "__SLOT_TXN__")
                {
                    continue;
                }
                if (key == "SaveSchemaVersion" &&
                    SaveSchemaContracts.ClassifySlotSchema(
                        ES3Compat.Load(key, 0, settings)) !=
                    SaveSchemaDisposition.FutureReadOnly)
                {
                    continue;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Core progress or a LevelNumber key is enough to import.
        /// </summary>
        private static bool HasMigratableLegacyProgress(ES3Settings settings)
        {
            return HasCoreProgress(settings) ||
                ES3.KeyExists("LevelNumber", settings);
        }

        private static void PublishLegacySourceToSlotOne(string slot1Path, ES3Settings legacySettings)
        {
            // Block only the operation that would write slot 1. Other read-only
            // slots do not make this independent import unsafe or unnecessary.
            if (!SlotWriteGuard.IsWriteAllowed(1))
                throw new IOException("Slot 1 is read-only; legacy import was deferred.");
            // Without transactional writing, the rollback-based publisher does the whole import
            // instead.
            var adapter = new FileSlotStorageAdapter();
            if (!adapter.Capabilities.TransactionWriterEnabled)
            {
                PublishLegacySourceWithRollback(slot1Path, legacySettings, adapter);
                return;
            }
            // Settings for slot 1's path, built with the legacy settings passed alongside, used to
            // read and write the transaction marker.
            var markerSettings = new ES3Settings(slot1Path, legacySettings);
            var markerReader = new Es3SlotTransactionWriter(
                markerSettings,
                new SlotSnapshot { SlotIndex = 1 });
            // The candidate receives the sanitized legacy copy and a legacy import marker, and
            // both must validate before the coordinator promotes it; any failure throws with the
            // status and error.
            var result = new SlotTransactionCoordinator(adapter).Execute(new SlotTransactionRequest
            {
                SlotIndex = 1,
                LivePath = slot1Path,
                ReadLiveTransactionSequence = markerReader.ReadTransactionSequence,
                WriteCandidate = (candidatePath, marker) =>
                {
                    CopySanitizedLegacySource(candidatePath);
                    markerReader.WriteLegacyImportMarker(candidatePath, marker);
                },
                ValidateSlot = candidatePath =>
                    ValidateMigratedLegacyCopy(candidatePath, legacySettings) &&
                    markerReader.ValidateLegacyImportMarker(candidatePath)
            });
            if (!result.Success)
            {
                throw new IOException(
                    $"Blocked legacy migration transaction {result.Status}: {result.Error}");
            }
        }
    }
}
