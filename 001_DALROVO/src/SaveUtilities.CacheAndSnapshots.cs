/*
 * Keeps the process-wide save session cache and builds version 3 run-commit data into slot
 * snapshots before they are written. The cache is five collections guarded by one lock: values,
 * dirty keys, deleted keys, persisted keys and each key's scope. TryAttachV3RunCommit looks for an
 * exported Basic, Weekly or Endless level save in a snapshot. It takes the next commit sequence
 * from the stored manifests, copies the cache into a session replica and has the coordinator build
 * a manifest in memory. It then adds head and pointer records, projection ownership, deletions of
 * old run generations and, for Endless, a compatibility shadow. CompleteCapturedSnapshot and
 * RestoreSnapshotHeader then either settle the cache bookkeeping or roll back the headers that
 * were stamped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using UnityEngine.SceneManagement;
using DALROVO.AbilitySystem;
using DALROVO.Extraction;
using DALROVO.Utilities.BlueprintV2;
using TelnoLio.TCE;

namespace DALROVO
{
    public static partial class SaveUtilities
    {
        public static bool SlotSwitchDryRun { get; set; } = false;

        /// <summary>
        /// Starts at slot 1 and can only be changed from inside SaveUtilities.
        /// </summary>
        public static int CurrentSlotIndex { get; private set; } = 1;

        // ── Unified ES3 session cache ──
        private static readonly object _syncLock = new object();
        /// <summary>
        /// Cached values by logical key, read under _syncLock. CaptureSessionSnapshot copies every
        /// entry here that is not in _deleted and not null.
        /// </summary>
        private static readonly Dictionary<string, object> _cache = new Dictionary<string, object>();
        /// <summary>
        /// Keys changed since they were last written. CompleteCapturedSnapshot removes the keys a
        /// snapshot wrote, and the legacy standard commit only runs while LevelSaveKey is listed
        /// here.
        /// </summary>
        private static readonly HashSet<string> _dirty = new HashSet<string>();
        /// <summary>
        /// Keys marked for removal, which session capture skips. A key leaves this set once a
        /// snapshot carries its delete.
        /// </summary>
        private static readonly HashSet<string> _deleted = new HashSet<string>();
        /// <summary>
        /// Keys known to be in the slot file. Keys are added when a snapshot writes them and
        /// removed when it deletes them.
        /// </summary>
        private static readonly HashSet<string> _persisted = new HashSet<string>();
        /// <summary>
        /// Save scope for each cached key. A key with no entry is captured as SaveScope.Permanent.
        /// </summary>
        private static readonly Dictionary<string, SaveScope> _scopeOf = new Dictionary<string, SaveScope>();
        private static readonly string[] LegacyDisposableSessionKeys = { "__S__:DamageCounterData" };

        // ── Permanent shadow for cross-slot persistence ──
        private static readonly HashSet<string> PermanentShadowKeys = new HashSet<string>
        {
            "Resources",
            "Card",
            "StatForge",
            "Weapon",
            "Relic"
        };

        // ======================== Collection Data ========================
        // Weapon
        /// <summary>已收集的武器ID列表（存档数据）</summary>
        public static HashSet<string> CollectedWeaponIDs = new HashSet<string>();

        /// <summary>永久禁掉的武器系列（内存缓存）</summary>
        public static HashSet<WeaponSeries> BannedWeaponSeries = new HashSet<WeaponSeries>();

        // Card
        public static HashSet<string> CollectedCardIDs = new HashSet<string>();
        /// <summary>永久禁掉的卡牌系列（内存缓存）</summary>
        public static HashSet<ItemSeries> BannedCardSeries = new HashSet<ItemSeries>();

        // Relic
        public static HashSet<string> CollectedRelicIDs = new HashSet<string>();

        static Dictionary<string, int> catBarStock = new Dictionary<string, int>();    //进度条进度
        public static Dictionary<string, int> CatBarMenu = new Dictionary<string, int>();    //进度条进度

        static readonly FileSlotStorageAdapter TransactionStorage =
            new FileSlotStorageAdapter(null);

        /// <summary>
        /// Holds the save root override and slot index that were active before an automation run,
        /// so a using block can put them back. The restore runs at most once, however many times it
        /// is called.
        /// </summary>
        internal sealed class AutomationPersistentDataPathScope : IDisposable
        {
            private readonly string _previousPathOverride;
            private readonly int _previousSlotIndex;
            private bool _disposed;
            private bool _restoreSucceeded;

            public AutomationPersistentDataPathScope(string previousPathOverride, int previousSlotIndex)
            {
                _previousPathOverride = previousPathOverride;
                _previousSlotIndex = previousSlotIndex;
            }

            /// <summary>
            /// The first call does the restore and records the result, and later calls return that
            /// result. If the restore throws, the error is logged and the result stays false.
            /// </summary>
            internal bool TryRestore()
            {
                if (_disposed)
                {
                    return _restoreSucceeded;
                }

                // Set before the attempt, so a restore that throws or fails is not tried again by
                // a later Dispose.
                _disposed = true;
                try
                {
                    _restoreSucceeded = TryRestorePersistentDataPathAfterAutomation(
                        _previousPathOverride,
                        _previousSlotIndex);
                    if (!_restoreSucceeded)
                    {
                        Debug.LogError(
                            "[Save] Failed to restore the save root and slot after an automation run.");
                    }
                }
                catch (Exception exception)
                {
                    Debug.LogError($"[Save] Failed to restore automation save isolation: {exception.Message}");
                }

                return _restoreSucceeded;
            }

            /// <summary>
            /// Disposal simply calls TryRestore and ignores its result.
            /// </summary>
            public void Dispose()
            {
                TryRestore();
            }
        }

        /// <summary>
        /// Picks the commit path from the snapshot's own non-deleted entries. A Basic or Weekly
        /// level under LevelSaveKey is checked first and wins if both kinds are present. An Endless
        /// level under LevelSaveKeyEndlessNew goes to the Endless path. A snapshot with neither
        /// returns true and is saved with no commit metadata.
        /// </summary>
        private static bool TryAttachV3RunCommit(SlotSnapshot snapshot, out string error)
        {
            error = null;
            var exportedLevel = snapshot.Entries.FirstOrDefault(entry =>
                !entry.Delete
                && entry.LogicalKey == LevelSaveKey
                && entry.Value is LevelSaveData)?.Value as LevelSaveData;
            // A level save without a generation identity cannot be tied to a run, so it falls
            // through to the next check.
            if (exportedLevel != null
                && exportedLevel.generationDescriptor?.Identity != null
                && (exportedLevel.generationDescriptor.RunMode == GameRunMode.Basic
                    || exportedLevel.generationDescriptor.RunMode == GameRunMode.WeeklyChallenge))
            {
                return TryAttachStandardV3Commit(snapshot, exportedLevel, out error);
            }

            var exportedEndlessLevel = snapshot.Entries.FirstOrDefault(entry =>
                !entry.Delete
                && entry.LogicalKey == LevelSaveKeyEndlessNew
                && entry.Value is LevelSaveData)?.Value as LevelSaveData;
            if (exportedEndlessLevel != null
                && exportedEndlessLevel.generationDescriptor?.Identity != null
                && exportedEndlessLevel.generationDescriptor.RunMode == GameRunMode.Endless)
            {
                // The Endless path is gated by a flag. While it is off, an Endless snapshot fails
                // with an error instead of being saved without a commit.
                if (!TransactionalEndlessWriterEnabled)
                {
                    error = "New Endless transactional writer has not graduated rollout.";
                    return false;
                }

                return TryAttachEndlessV3Commit(snapshot, exportedEndlessLevel, out error);
            }

            return true;
        }

        /// <summary>
        /// Builds a standard checkpoint commit with two required replicas, the level save and the
        /// cached session. The snapshot and level save are only changed after the coordinator
        /// succeeds.
        /// </summary>
        private static bool TryAttachStandardV3Commit(
            SlotSnapshot snapshot,
            LevelSaveData levelSave,
            out string error)
        {
            error = null;
            var descriptor = levelSave.generationDescriptor;
            var store = new Es3RunCommitStore(SlotSettings);
            var manifests = store.ReadManifests(descriptor.RunId);
            // The next sequence is the highest stored CommitSequence plus one, and null manifests
            // count as 0. Stored sequences 3 and 5 give 6, and no manifests give 1.
            long sequence = (manifests ?? Array.Empty<RunCommitManifest>())
                .Select(manifest => manifest?.CommitSequence ?? 0L)
                .DefaultIfEmpty(0L)
                .Max() + 1L;

            var levelReplica = BuildStandardLevelSaveReplicaPayload(levelSave);
            var sessionSnapshot = CaptureSessionSnapshot(descriptor.RunId, sequence);
            var sessionReplica = RunSessionSnapshotSerializer.Serialize(sessionSnapshot);
            var replicas = new List<RunCommitReplica>
            {
                new()
                {
                    Kind = RunReplicaKind.LevelSave,
                    StorageKey = $"__RROOM__:{descriptor.RunId}:{sequence}:level",
                    Payload = levelReplica,
                    Required = true
                },
                new()
                {
                    Kind = RunReplicaKind.Session,
                    StorageKey = $"__RSESSION__:{descriptor.RunId}:{sequence}:session",
                    Payload = sessionReplica,
                    Required = true
                }
            };
            // The checkpoint id joins run id, sequence and total room count. For example, run abc
            // at sequence 6 with 12 rooms gives room:abc:6:12.
            var request = new RunCommitRequest
            {
                ManifestSchemaVersion = 3,
                Descriptor = descriptor,
                SelectedWeeklyRules = levelSave.selectedWeeklyRules,
                BlueprintHash = levelSave.blueprintHash,
                HybridHash = levelSave.hybridHash,
                CheckpointId = $"room:{descriptor.RunId}:{sequence}:{levelSave.saveTotalRoomCount}",
                CommitSequence = sequence,
                Replicas = replicas
            };
            // The previous sequence is passed as sequence minus one. On failure the coordinator's
            // error is returned and nothing has been attached or stamped yet.
            var result = RunCheckpointCommitCoordinator.BuildInMemory(request, sequence - 1);
            if (!result.Success)
            {
                error = result.Error;
                return false;
            }

            AttachCommitMetadata(
                snapshot,
                LevelSaveKey,
                levelSave,
                replicas,
                sessionSnapshot,
                result.Manifest);
            // The header is stamped after AttachCommitMetadata has saved the old header in the
            // snapshot, so RestoreSnapshotHeader can undo it. Swapping these two calls would save
            // the new header as the old one.
            ApplyLevelSaveCommitHeader(levelSave, result.Manifest);
            return true;
        }

        /// <summary>
        /// Endless version of the standard commit. It also needs the EndlessSaveData from the same
        /// snapshot and adds a companion snapshot, a shadow replica and compatibility shadow keys.
        /// </summary>
        private static bool TryAttachEndlessV3Commit(
            SlotSnapshot snapshot,
            LevelSaveData levelSave,
            out string error)
        {
            error = null;
            var exportedEndless = snapshot.Entries.FirstOrDefault(entry =>
                !entry.Delete
                && entry.LogicalKey == EndlessSaveKey
                && entry.Value is EndlessSaveData)?.Value as EndlessSaveData;
            if (exportedEndless == null)
            {
                error = "New Endless v3 requires the LevelSave and EndlessSave in the same snapshot.";
                return false;
            }

            var descriptor = levelSave.generationDescriptor;
            var store = new Es3RunCommitStore(SlotSettings);
            var manifests = store.ReadManifests(descriptor.RunId);
            long sequence = (manifests ?? Array.Empty<RunCommitManifest>())
                .Select(manifest => manifest?.CommitSequence ?? 0L)
                .DefaultIfEmpty(0L)
                .Max() + 1L;
            string checkpointId = $"endless:{descriptor.RunId}:{sequence}:{levelSave.saveTotalRoomCount}";
            var companionSnapshot = CaptureEndlessCompanionSnapshot(exportedEndless);
            // All six parts of the companion snapshot must be present, or the commit is refused.
            if (!companionSnapshot.HasPlayerVitalsSnapshot
                || !companionSnapshot.HasDifficultySnapshot
                || !companionSnapshot.HasWeaponBanSnapshot
                || !companionSnapshot.HasCardBanSnapshot
                || !companionSnapshot.HasRestoreStateSnapshot
                || !companionSnapshot.HasSessionRestoreSnapshot)
            {
                error = "The New Endless companion snapshot is incomplete.";
                return false;
            }

            // The run identity is stamped into the companion before it is encoded. Its hash is
            // cleared because the manifest that carries the hash is only built afterwards.
            companionSnapshot.RunId = descriptor.RunId;
            companionSnapshot.CheckpointId = checkpointId;
            companionSnapshot.CommitSequence = sequence;
            companionSnapshot.RunCommitHash = null;

            var levelReplica = BuildStandardLevelSaveReplicaPayload(levelSave);
            var activeEndlessSave = ES3.Serialize(exportedEndless);
            var companionReplica = EndlessCompanionSnapshotCodec.Encode(companionSnapshot);
            var sessionSnapshot = CaptureSessionSnapshot(descriptor.RunId, sequence);
            var sessionReplica = RunSessionSnapshotSerializer.Serialize(sessionSnapshot);
            // Under the __REC__ prefix, the "companion" key holds the serialized EndlessSaveData
            // and the "shadow" key holds the encoded companion snapshot. The session replica uses
            // the same key form as the standard path.
            var replicas = new List<RunCommitReplica>
            {
                new()
                {
                    Kind = RunReplicaKind.LevelSave,
                    StorageKey = $"__REC__:{descriptor.RunId}:{sequence}:level",
                    Payload = levelReplica,
                    Required = true
                },
                new()
                {
                    Kind = RunReplicaKind.EndlessSave,
                    StorageKey = $"__REC__:{descriptor.RunId}:{sequence}:companion",
                    Payload = activeEndlessSave,
                    Required = true
                },
                new()
                {
                    Kind = RunReplicaKind.Shadow,
                    StorageKey = $"__REC__:{descriptor.RunId}:{sequence}:shadow",
                    Payload = companionReplica,
                    Required = true
                },
                new()
                {
                    Kind = RunReplicaKind.Session,
                    StorageKey = $"__RSESSION__:{descriptor.RunId}:{sequence}:session",
                    Payload = sessionReplica,
                    Required = true
                }
            };
            var request = new RunCommitRequest
            {
                ManifestSchemaVersion = 3,
                Descriptor = descriptor,
                BlueprintHash = levelSave.blueprintHash,
                HybridHash = levelSave.hybridHash,
                CheckpointId = checkpointId,
                CommitSequence = sequence,
                Replicas = replicas
            };
            // As in the standard path, a failure here leaves the snapshot and both saves
            // untouched.
            var result = RunCheckpointCommitCoordinator.BuildInMemory(request, sequence - 1);
            if (!result.Success)
            {
                error = result.Error;
                return false;
            }

            AttachCommitMetadata(
                snapshot,
                LevelSaveKeyEndlessNew,
                levelSave,
                replicas,
                sessionSnapshot,
                result.Manifest);
            // The Endless save and a capture of its current header are stored before
            // ApplyEndlessCommitHeaders changes them, so RestoreSnapshotHeader can roll both back.
            snapshot.EndlessSave = exportedEndless;
            snapshot.PreviousEndlessHeader = EndlessCommitHeaderState.Capture(exportedEndless);
            ApplyEndlessCommitHeaders(levelSave, exportedEndless, result.Manifest);
            // The compatibility shadow reuses the same encoded companion bytes as the shadow
            // replica.
            AddEndlessCompatibilityShadow(
                snapshot,
                result.Manifest,
                companionReplica);
            return true;
        }

        /// <summary>
        /// Copies the cache under the lock, then serializes outside it. Level and Endless save keys
        /// are left out because they travel as their own replicas. Keys with no recorded scope
        /// count as Permanent.
        /// </summary>
        private static RunSessionSnapshot CaptureSessionSnapshot(string runId, long sequence)
        {
            List<RunSessionValue> values;
            lock (_syncLock)
            {
                values = _cache
                    .Where(pair => !_deleted.Contains(pair.Key))
                    .Where(pair => pair.Value != null)
                    .Select(pair => new RunSessionValue(
                        pair.Key,
                        _scopeOf.GetValueOrDefault(pair.Key, SaveScope.Permanent),
                        pair.Value))
                    .Where(value => value.LogicalKey != LevelSaveKey
                        && value.LogicalKey != LevelSaveKeyEndlessNew
                        && value.LogicalKey != EndlessSaveKey)
                    .ToList();
            }

            return RunSessionSnapshotSerializer.Capture(runId, sequence, values);
        }

        /// <summary>
        /// Records the level save, its old header, the manifest and the replicas on the snapshot.
        /// RunHead and ActiveRunPointer are separate objects with the same run id, sequence and
        /// hash. Ownership and cleanup entries are added last.
        /// </summary>
        private static void AttachCommitMetadata(
            SlotSnapshot snapshot,
            string levelSaveKey,
            LevelSaveData levelSave,
            List<RunCommitReplica> replicas,
            RunSessionSnapshot sessionSnapshot,
            RunCommitManifest manifest)
        {
            snapshot.LevelSaveKey = levelSaveKey;
            snapshot.LevelSave = levelSave;
            snapshot.PreviousLevelSaveHeader = levelSave.runCommitHeader;
            snapshot.RunCommit = manifest;
            snapshot.RunReplicas = replicas;
            snapshot.RunHead = new RunCommitHead
            {
                RunId = manifest.RunId,
                CommitSequence = manifest.CommitSequence,
                RunCommitHash = manifest.RunCommitHash
            };
            snapshot.ActiveRunPointer = new RunCommitHead
            {
                RunId = manifest.RunId,
                CommitSequence = manifest.CommitSequence,
                RunCommitHash = manifest.RunCommitHash
            };
            AddRunProjectionOwnership(snapshot, sessionSnapshot);
            AddBoundedRunGenerationCleanup(snapshot, manifest);
        }

        /// <summary>
        /// Joins the ownership list already in the slot with every Permanent, registered dynamic
        /// key in this session capture. Keys are added but never removed here. The list is sorted
        /// by ordinal order, so the same set always gives the same value. An existing entry with
        /// that store key is reused rather than added twice.
        /// </summary>
        private static void AddRunProjectionOwnership(SlotSnapshot snapshot, RunSessionSnapshot sessionSnapshot)
        {
            var owned = ReadOwnedDynamicProjectionKeys();
            foreach (var entry in sessionSnapshot?.Entries ?? new List<RunSessionSnapshotEntry>())
            {
                if (entry.Scope == SaveScope.Permanent
                    && SaveKeyRegistry.IsRegisteredDynamicSessionKey(entry.LogicalKey))
                {
                    owned.Add(entry.LogicalKey);
                }
            }

            var ownershipValue = owned.OrderBy(key => key, StringComparer.Ordinal).ToList();
            var ownershipEntry = snapshot.Entries.FirstOrDefault(entry =>
                StringComparer.Ordinal.Equals(entry.StoreKey, RunProjectionOwnershipStoreKey));
            if (ownershipEntry == null)
            {
                ownershipEntry = new SlotSnapshotEntry();
                snapshot.Entries.Add(ownershipEntry);
            }

            ownershipEntry.LogicalKey = RunProjectionOwnershipStoreKey;
            ownershipEntry.StoreKey = RunProjectionOwnershipStoreKey;
            ownershipEntry.Scope = SaveScope.Permanent;
            ownershipEntry.Value = ownershipValue;
            ownershipEntry.Delete = false;
        }

        private const string RunProjectionOwnershipStoreKey = "__RUN_PROJECTION_OWNERSHIP_V1";

        /// <summary>
        /// Returns an empty set when the slot file or the ownership key does not exist. Stored keys
        /// that are no longer registered dynamic session keys are dropped.
        /// </summary>
        private static HashSet<string> ReadOwnedDynamicProjectionKeys()
        {
            var owned = new HashSet<string>(StringComparer.Ordinal);
            if (!ES3.FileExists(SlotSettings)
                || !ES3.KeyExists(RunProjectionOwnershipStoreKey, SlotSettings))
            {
                return owned;
            }

            var stored = ES3.Load<List<string>>(RunProjectionOwnershipStoreKey, SlotSettings)
                ?? new List<string>();
            foreach (var key in stored)
            {
                if (SaveKeyRegistry.IsRegisteredDynamicSessionKey(key))
                {
                    owned.Add(key);
                }
            }

            return owned;
        }

        /// <summary>
        /// Keeps the two newest Complete manifests, plus the newest non-Complete manifest newer
        /// than all of them, and queues deletion of the rest. For example, with 1 to 3 Complete, 4
        /// interrupted and a Complete published 5, it keeps 5 and 3 and deletes 1, 2 and 4. If
        /// anything throws, a warning is logged and the save goes on. Deletes added before the
        /// throw stay in the snapshot.
        /// </summary>
        private static void AddBoundedRunGenerationCleanup(
            SlotSnapshot snapshot,
            RunCommitManifest publishedManifest)
        {
            try
            {
                var store = new Es3RunCommitStore(SlotSettings);
                // The published manifest replaces any stored manifest with the same sequence, so
                // it is judged by its new state.
                var manifests = (store.ReadManifests(publishedManifest.RunId)
                        ?? Array.Empty<RunCommitManifest>())
                    .Where(manifest => manifest?.RunId == publishedManifest.RunId)
                    .Where(manifest => manifest.CommitSequence != publishedManifest.CommitSequence)
                    .Append(publishedManifest)
                    .ToList();
                var completed = manifests
                    .Where(manifest => manifest.State == RunCommitState.Complete)
                    .OrderByDescending(manifest => manifest.CommitSequence)
                    .ToArray();
                var retainedSequences = new HashSet<long>(
                    completed.Take(2).Select(manifest => manifest.CommitSequence));
                long newestComplete = completed.FirstOrDefault()?.CommitSequence ?? 0;
                var interrupted = manifests
                    .Where(manifest => manifest.State != RunCommitState.Complete)
                    .Where(manifest => manifest.CommitSequence > newestComplete)
                    .OrderByDescending(manifest => manifest.CommitSequence)
                    .FirstOrDefault();
                if (interrupted != null)
                {
                    retainedSequences.Add(interrupted.CommitSequence);
                }

                // A replica key that a kept manifest also lists is not deleted, even when another
                // manifest that points to it is removed.
                var retainedReplicaKeys = new HashSet<string>(manifests
                    .Where(manifest => retainedSequences.Contains(manifest.CommitSequence))
                    .SelectMany(manifest => manifest.Replicas ?? new List<RunReplicaDigest>())
                    .Select(replica => replica.StorageKey)
                    .Where(key => !string.IsNullOrEmpty(key)),
                    StringComparer.Ordinal);
                foreach (var manifest in manifests.Where(manifest => !retainedSequences.Contains(manifest.CommitSequence)))
                {
                    AddSnapshotDelete(
                        snapshot,
                        Es3RunCommitStore.ManifestKey(manifest.RunId, manifest.CommitSequence));
                    foreach (var replica in manifest.Replicas ?? new List<RunReplicaDigest>())
                    {
                        if (!retainedReplicaKeys.Contains(replica.StorageKey))
                        {
                            AddSnapshotDelete(snapshot, replica.StorageKey);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning(
                    "[Save][Transaction] Run generation cleanup was deferred: " + exception.Message);
            }
        }

        /// <summary>
        /// Does nothing when the key is empty or when any entry, write or delete, already targets
        /// that store key. This way a write in the snapshot is never turned into a delete by
        /// cleanup.
        /// </summary>
        private static void AddSnapshotDelete(SlotSnapshot snapshot, string storeKey)
        {
            if (string.IsNullOrEmpty(storeKey)
                || snapshot.Entries.Any(entry => StringComparer.Ordinal.Equals(entry.StoreKey, storeKey)))
            {
                return;
            }

            snapshot.Entries.Add(new SlotSnapshotEntry
            {
                StoreKey = storeKey,
                Delete = true
            });
        }

        /// <summary>
        /// Writes the Endless shadow keys under a suffix of run id and sequence as 16 hex digits.
        /// Sequence 26 gives "&lt;runId&gt;-000000000000001a". Shadow keys in the file that are not
        /// in the new set are deleted, except the shadow manifest key, which is rewritten with the
        /// sorted list of active keys.
        /// </summary>
        private static void AddEndlessCompatibilityShadow(
            SlotSnapshot snapshot,
            RunCommitManifest manifest,
            byte[] companionSnapshotPayload)
        {
            string compatibilitySuffix = $"{manifest.RunId}-{manifest.CommitSequence:x16}";
            var entries = BuildEndlessShadowEntries(true, compatibilitySuffix);
            entries.Add(new KeyValuePair<string, object>(
                BuildEndlessShadowStoreKey(
                    SaveScope.Session,
                    compatibilitySuffix,
                    "__ENDLESS_COMPANION_SNAPSHOT_V2__"),
                companionSnapshotPayload));
            var activeStoreKeys = new HashSet<string>(entries.Select(entry => entry.Key),
                StringComparer.Ordinal);
            // Stale keys can only be listed from an existing file. On a first save only the new
            // entries are added.
            if (ES3.FileExists(SlotSettings))
            {
                foreach (var staleKey in ES3.GetKeys(SlotSettings)
                             .Where(IsEndlessShadowStoreKey)
                             .Where(key => !StringComparer.Ordinal.Equals(key, ENDLESS_SHADOW_MANIFEST_KEY))
                             .Where(key => !activeStoreKeys.Contains(key)))
                {
                    snapshot.Entries.Add(new SlotSnapshotEntry
                    {
                        StoreKey = staleKey,
                        Delete = true
                    });
                }
            }

            foreach (var entry in entries)
            {
                snapshot.Entries.Add(new SlotSnapshotEntry
                {
                    StoreKey = entry.Key,
                    Value = entry.Value
                });
            }

            snapshot.Entries.Add(new SlotSnapshotEntry
            {
                StoreKey = ENDLESS_SHADOW_MANIFEST_KEY,
                Value = new EndlessShadowManifestV2
                {
                    SchemaVersion = 2,
                    RunId = manifest.RunId,
                    CommitSequence = manifest.CommitSequence,
                    RunCommitHash = manifest.RunCommitHash,
                    StoreKeys = activeStoreKeys.OrderBy(key => key, StringComparer.Ordinal).ToList()
                }
            });
        }

        /// <summary>
        /// Settles the cache after a snapshot. Keys it wrote stop being dirty and count as
        /// persisted. Logical keys it deleted are removed from the deleted and persisted sets, the
        /// cache and the scope map. Entries with only a store key, such as cleanup deletes and
        /// shadow keys, leave the cache alone.
        /// </summary>
        private static void CompleteCapturedSnapshot(SlotSnapshot snapshot)
        {
            string[] storeKeys = snapshot.Entries
                .Where(entry => !entry.Delete && !string.IsNullOrEmpty(entry.LogicalKey))
                .Select(entry => entry.LogicalKey)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            string[] deletedLogicalKeys = snapshot.Entries
                .Where(entry => entry.Delete && !string.IsNullOrEmpty(entry.LogicalKey))
                .Select(entry => entry.LogicalKey)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            lock (_syncLock)
            {
                _dirty.ExceptWith(storeKeys);
                _persisted.UnionWith(storeKeys);
                _deleted.ExceptWith(deletedLogicalKeys);
                _persisted.ExceptWith(deletedLogicalKeys);
                foreach (var deletedKey in deletedLogicalKeys)
                {
                    _cache.Remove(deletedKey);
                    _scopeOf.Remove(deletedKey);
                }
            }
        }

        /// <summary>
        /// Puts back the level and Endless headers captured before stamping. Either save may be
        /// null, and then it is skipped.
        /// </summary>
        private static void RestoreSnapshotHeader(SlotSnapshot snapshot)
        {
            if (snapshot?.LevelSave != null)
            {
                snapshot.LevelSave.runCommitHeader = snapshot.PreviousLevelSaveHeader;
            }

            if (snapshot?.EndlessSave != null)
            {
                snapshot.PreviousEndlessHeader?.Restore(snapshot.EndlessSave);
            }
        }

        /// <summary>
        /// A missing file counts as readable. GetKeys forces a full read, so a file that cannot be
        /// parsed throws and returns false. A file without a schema version passes, and one whose
        /// version is not classified as Supported fails.
        /// </summary>
        private static bool ValidateReadableSlotFile(string path)
        {
            if (!System.IO.File.Exists(path))
            {
                return true;
            }

            try
            {
                var settings = new ES3Settings(path, SlotSettings);
                ES3.GetKeys(settings);
                if (ES3.KeyExists("SaveSchemaVersion", settings)
                    && SaveSchemaContracts.ClassifySlotSchema(
                        ES3Compat.Load("SaveSchemaVersion", 0, settings))
                    != SaveSchemaDisposition.Supported)
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only runs when the transactional writer is off, LevelSaveKey is dirty and holds a Basic
        /// or Weekly LevelSaveData with an identity. Here the mode comes from saveRunMode, not the
        /// descriptor. The reference is taken under the lock and the commit runs outside it. A
        /// failed commit returns false, and a success hands the manifest to the scene manager
        /// instance if one exists.
        /// </summary>
        private static bool TryPrepareLegacyStandardCommitAfterCollection()
        {
            if (IsTransactionalSlotWriterActive)
            {
                return true;
            }

            LevelSaveData levelSave;
            lock (_syncLock)
            {
                if (!_dirty.Contains(LevelSaveKey)
                    || !_cache.TryGetValue(LevelSaveKey, out var value)
                    || value is not LevelSaveData standard)
                {
                    return true;
                }

                levelSave = standard;
            }

            if (levelSave.generationDescriptor?.Identity == null
                || (levelSave.saveRunMode != GameRunMode.Basic
                    && levelSave.saveRunMode != GameRunMode.WeeklyChallenge))
            {
                return true;
            }

            if (!TryCommitStandardLevelSave(
                    levelSave,
                    LevelSaveKey,
                    out var manifest,
                    out var error))
            {
                Debug.LogError("[Blueprint][Checkpoint] Standard checkpoint failed closed: " + error);
                return false;
            }

            PersistentSingleton<POBSceneManager>.Instance
                ?.AdoptRunCommitManifest(manifest);
            return true;
        }

        private sealed class EndlessSettlementState
        {
            internal int Slot;
            internal string Path;
            internal string HubRoom;
            internal Dictionary<ResourceType, int> Resources;
            internal Dictionary<ResourceType, int> DifficultyRewards;
            internal bool Committed;
            internal bool RecoverBeforeRetry;
            internal string Error;
        }

        internal sealed partial class Es3RunCommitStore : IRunCommitStore, IRunMigrationJournalStore
        {
            /// <summary>
            /// Key prefixes for run manifests, run heads and active run pointers in the ES3 file.
            /// </summary>
            internal const string ManifestPrefix = "__RCM__:";
            internal const string HeadPrefix = "__RCH__:";
            internal const string ActiveRunPrefix = "__RCA__:";
            private readonly ES3Settings _settings;
            private readonly bool _useSlotWriteCoordinator;
            private readonly string _migrationLevelSaveKey;

            internal Es3RunCommitStore()
                : this((string)null)
            {
            }

            /// <summary>
            /// Uses the SlotSettings current at construction and goes through the slot write
            /// coordinator. The migration level save key may be null.
            /// </summary>
            internal Es3RunCommitStore(string migrationLevelSaveKey)
            {
                _settings = SlotSettings;
                _useSlotWriteCoordinator = true;
                _migrationLevelSaveKey = migrationLevelSaveKey;
            }

            /// <summary>
            /// Uses the given settings directly, without the slot write coordinator, and throws on
            /// null. The migration level save key stays null here. The attach and cleanup methods
            /// above build their store this way from SlotSettings.
            /// </summary>
            internal Es3RunCommitStore(ES3Settings settings)
            {
                _settings = settings ?? throw new ArgumentNullException(nameof(settings));
                _useSlotWriteCoordinator = false;
            }

            internal bool UsesCurrentSlotWriteCoordinator => _useSlotWriteCoordinator;
        }
    }
}
