/*
 * Stores run commits in an ES3 file and decides how each save key is persisted. Es3RunCommitStore
 * reads and writes manifests stamped Prepared or Complete, replica byte payloads, per-run heads
 * and per-LevelSave active-run pointers under prefixed keys. When the slot write coordinator is
 * enabled, every write goes through ExecuteWrite, which turns a failed coordinated write into an
 * IOException. SaveKeyRegistry classifies logical keys as run-transactional, monotonic or
 * immediate. It also checks which runtime type each transactional key may hold and maps
 * "__S__:"-prefixed store keys to session logical keys. SaveSchemaContracts maps schema versions
 * to dispositions, and SaveHealthReport carries slot-health results with a one-line summary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using DALROVO.AbilitySystem.TriggerComponents;

namespace DALROVO {
    public static partial class SaveUtilities {
        /// <summary>
        /// Scope selects which registry key sets apply. Session-scope store keys carry the "__S__:"
        /// prefix, as ProjectionScope shows.
        /// </summary>
        public enum SaveScope { Session, Permanent }

        private sealed class RunProjectionCacheState {
            public string LogicalKey;
            public bool HasValue;
            public object Value;
            public bool HasScope;
            public SaveScope Scope;
            public bool Dirty;
            public bool Deleted;
            public bool Persisted;
        }

        private enum BackupRestoreStatus {
            Restored,
            Deferred,
            TryNextBackup
        }

        private enum FlushResult {
            Completed,
            Deferred,
            Busy
        }

        internal sealed partial class Es3RunCommitStore : IRunCommitStore, IRunMigrationJournalStore {
            /// <summary>
            /// Stores the LevelSave under _migrationLevelSaveKey through AddPermKey and then
            /// requires TryFlushDirtyOnly to succeed. A false flush is turned into an IOException,
            /// so a caller never continues as if the journal had been written.
            /// </summary>
            public void WriteMigrationJournal(LevelSaveData save) {
                if (save == null) {
                    throw new ArgumentNullException(nameof(save));
                }
                if (string.IsNullOrEmpty(_migrationLevelSaveKey)) {
                    throw new InvalidOperationException(
                        "A LevelSave storage key is required for migration journal writes.");
                }
                AddPermKey(_migrationLevelSaveKey, save);
                if (!TryFlushDirtyOnly()) {
                    throw new IOException("Migration LevelSave journal flush failed.");
                }
            }

            /// <summary>
            /// Returns null when no head exists for the run. The key is HeadPrefix followed by the
            /// run id.
            /// </summary>
            public RunCommitHead ReadHead(string runId) {
                string key = HeadKey(runId);
                return ES3.KeyExists(key, _settings)
                    ? ES3Compat.Load<RunCommitHead>(key, null, _settings)
                    : null;
            }

            /// <summary>
            /// Collects every manifest whose key starts with ManifestPrefix, the run id and a
            /// colon, in ordinal key order. The trailing colon keeps run "a" from also matching
            /// keys of run "ab".
            /// </summary>
            public IReadOnlyList<RunCommitManifest> ReadManifests(string runId) {
                if (!TryGetKeys(out string[] keys)) {
                    return Array.Empty<RunCommitManifest>();
                }
                string prefix = ManifestPrefix + runId + ":";
                List<RunCommitManifest> manifests = new List<RunCommitManifest>();
                foreach (string key in keys.Where(key => key.StartsWith(
                    prefix,
                    StringComparison.Ordinal)).OrderBy(key => key, StringComparer.Ordinal)) {
                    RunCommitManifest manifest =
                        ES3Compat.Load<RunCommitManifest>(key, null, _settings);
                    // Keys that load as null are skipped rather than added, so the list holds only
                    // loaded manifests.
                    if (manifest != null) {
                        manifests.Add(manifest);
                    }
                }
                return manifests;
            }

            /// <summary>
            /// Returns null when the storage key is absent, which callers can tell apart from a
            /// stored empty payload.
            /// </summary>
            public byte[] ReadReplica(string storageKey) {
                return ES3.KeyExists(storageKey, _settings)
                    ? ES3Compat.Load<byte[]>(storageKey, null, _settings)
                    : null;
            }

            /// <summary>
            /// WritePrepared and WriteComplete share WriteManifest and differ only in the state
            /// stamped on the stored copy.
            /// </summary>
            public void WritePrepared(RunCommitManifest manifest) {
                WriteManifest(manifest, RunCommitState.Prepared);
            }

            /// <summary>
            /// A null payload is stored as an empty array, so a later ReadReplica returns zero
            /// bytes rather than null.
            /// </summary>
            public void WriteReplica(string storageKey, byte[] payload) {
                ExecuteWrite("RunCommitReplica", () =>
                    ES3.Save(storageKey, payload ?? Array.Empty<byte>(), _settings));
            }

            public void WriteComplete(RunCommitManifest manifest) {
                WriteManifest(manifest, RunCommitState.Complete);
            }

            /// <summary>
            /// The head is stored under the key built from its own RunId, so each run has one head
            /// that each write replaces.
            /// </summary>
            public void WriteHead(RunCommitHead head) {
                if (head == null) {
                    throw new ArgumentNullException(nameof(head));
                }
                ExecuteWrite("RunCommitHead", () =>
                    ES3.Save(HeadKey(head.RunId), head, _settings));
            }

            /// <summary>
            /// The active-run pointer is a RunCommitHead kept per LevelSave key, separate from the
            /// per-run head read by ReadHead.
            /// </summary>
            internal RunCommitHead ReadActiveRunPointer(string levelSaveKey) {
                string key = ActiveRunKey(levelSaveKey);
                return ES3.KeyExists(key, _settings)
                    ? ES3Compat.Load<RunCommitHead>(key, null, _settings)
                    : null;
            }

            /// <summary>
            /// Both the key and the pointer's RunId are checked before writing, so an empty pointer
            /// is never saved.
            /// </summary>
            internal void WriteActiveRunPointer(string levelSaveKey, RunCommitHead pointer) {
                if (string.IsNullOrEmpty(levelSaveKey)) {
                    throw new ArgumentException("LevelSave key is required.", nameof(levelSaveKey));
                }
                if (pointer == null || string.IsNullOrEmpty(pointer.RunId)) {
                    throw new ArgumentException("Active run pointer requires a RunId.", nameof(pointer));
                }
                ExecuteWrite("RunCommitActivePointer", () =>
                    ES3.Save(
                        ActiveRunKey(levelSaveKey),
                        pointer,
                        _settings));
            }

            public void Flush() {
                // ES3.Save immediately invalidates its file cache. An explicit empty
                // file sync can reinitialize and re-read the slot on every commit.
            }

            /// <summary>
            /// Loads the manifest before the write so its replica keys are known. Inside a single
            /// write it deletes each listed replica that still exists, then the manifest itself.
            /// Deleting the manifest last means an interrupted cleanup leaves the manifest that
            /// lists the remaining replicas. With no manifest, only the manifest key check runs and
            /// nothing is deleted.
            /// </summary>
            public void DeleteGeneration(string runId, long sequence) {
                string manifestKey = ManifestKey(runId, sequence);
                RunCommitManifest manifest = ES3.KeyExists(manifestKey, _settings)
                    ? ES3Compat.Load<RunCommitManifest>(manifestKey, null, _settings)
                    : null;
                ExecuteWrite("RunCommitCleanup", () => {
                    if (manifest?.Replicas != null) {
                        foreach (RunReplicaDigest replica in manifest.Replicas) {
                            if (ES3.KeyExists(replica.StorageKey, _settings)) {
                                ES3.DeleteKey(replica.StorageKey, _settings);
                            }
                        }
                    }
                    if (ES3.KeyExists(manifestKey, _settings)) {
                        ES3.DeleteKey(manifestKey, _settings);
                    }
                });
            }

            /// <summary>
            /// State is set on the result of manifest.Copy() rather than on the argument. Storage
            /// is keyed by RunId and CommitSequence, so a Complete write for a sequence overwrites
            /// the Prepared entry under the same key.
            /// </summary>
            private void WriteManifest(RunCommitManifest manifest, RunCommitState state) {
                if (manifest == null) {
                    throw new ArgumentNullException(nameof(manifest));
                }
                RunCommitManifest copy = manifest.Copy();
                copy.State = state;
                ExecuteWrite("RunCommitManifest", () =>
                    ES3.Save(
                        ManifestKey(copy.RunId, copy.CommitSequence),
                        copy,
                        _settings));
            }

            /// <summary>
            /// Coordinated writes report failure as a false return, which is rethrown as an
            /// IOException naming the operation. Direct writes run the action inline and let its
            /// exceptions propagate.
            /// </summary>
            private void ExecuteWrite(string operation, Action action) {
                if (_useSlotWriteCoordinator) {
                    if (!TryRunSlotWrite(operation, action)) {
                        throw new IOException(operation + " failed or is pending retry.");
                    }
                    return;
                }
                action();
            }

            /// <summary>
            /// A missing file or directory counts as an empty store and still returns true. Other
            /// exceptions propagate to the caller.
            /// </summary>
            private bool TryGetKeys(out string[] keys) {
                keys = Array.Empty<string>();
                try {
                    if (!ES3.FileExists(_settings)) {
                        return true;
                    }
                    keys = ES3.GetKeys(_settings) ?? Array.Empty<string>();
                    return true;
                } catch (FileNotFoundException) {
                    return true;
                } catch (DirectoryNotFoundException) {
                    return true;
                }
            }

            /// <summary>
            /// Example: run "r1" with sequence 7 gives ManifestPrefix + "r1:7", the format that
            /// ReadManifests filters on.
            /// </summary>
            internal static string ManifestKey(string runId, long sequence) {
                return ManifestPrefix + runId + ":" + sequence;
            }

            internal static string HeadKey(string runId) {
                return HeadPrefix + runId;
            }

            internal static string ActiveRunKey(string levelSaveKey) {
                return ActiveRunPrefix + levelSaveKey;
            }
        }
    }

    /// <summary>
    /// 存储键注册与持久化分类的唯一知识来源。
    ///
    /// 分类回答“这个逻辑键需要什么失败契约”，而不回答“何时失败遥测”。
    /// </summary>
    public static class SaveKeyRegistry {
        /// <summary>
        /// A store key with this prefix belongs to Session scope. For example, "__S__:Health" maps
        /// to logical key "Health" in Session scope.
        /// </summary>
        private const string SessionStorePrefix = "__S__:";
        public const string RunProjectionOwnershipKey =
            "__RUN_PROJECTION_OWNERSHIP_V1";

        /// <summary>
        /// Permanent-scope keys that Classify treats as run-transactional. The same names in
        /// Session scope are not covered by this set.
        /// </summary>
        private static readonly HashSet<string> RunPermanentKeys =
            new HashSet<string>(StringComparer.Ordinal) {
                "Resources", "Card", "StatForge", "Weapon", "Relic"
            };

        /// <summary>
        /// Static session keys that are always run-owned, unlike dynamic session keys, which are
        /// owned only when a projection lists them.
        /// </summary>
        private static readonly HashSet<string> RunSessionKeys =
            new HashSet<string>(StringComparer.Ordinal) {
                "Health", "BloodPool", "PlayerBuff", "SaveGameTimerKey",
                "DamageCounterData", "POBRunAnalyticsV2"
            };

        /// <summary>
        /// These are classified as SlotMonotonicIdempotent in either scope, because the
        /// run-transactional check fails for them first.
        /// </summary>
        private static readonly HashSet<string> MonotonicKeys =
            new HashSet<string>(StringComparer.Ordinal) {
                "CollectionWeapon", "CollectionCard", "CollectionRelic", "UnlockWeapon"
            };

        /// <summary>
        /// Checks run in a fixed order: run-transactional first, then monotonic, then the immediate
        /// default. Examples: "Card" in Permanent scope is RunTransactional, while "Card" in
        /// Session scope falls through to SlotImmediate. "Player_Magazine" in Session scope is
        /// RunTransactional through the dynamic suffix rule. A null or empty key throws.
        /// </summary>
        public static SaveKeyPersistenceClass Classify(string logicalKey, SaveUtilities.SaveScope scope) {
            if (string.IsNullOrEmpty(logicalKey)) {
                throw new ArgumentException("A logical save key is required.", nameof(logicalKey));
            }
            if ((scope == SaveUtilities.SaveScope.Permanent && RunPermanentKeys.Contains(logicalKey)) ||
                (scope == SaveUtilities.SaveScope.Session && IsRegisteredSessionKey(logicalKey))) {
                return SaveKeyPersistenceClass.RunTransactional;
            }
            if (MonotonicKeys.Contains(logicalKey)) {
                return SaveKeyPersistenceClass.SlotMonotonicIdempotent;
            }
            return SaveKeyPersistenceClass.SlotImmediate;
        }

        /// <summary>
        /// 只有已经声明 run ownership 的键需要事务快照。Progress / Settings 等
        /// 单槽增量状态仍然留在 Slot store，避免把未声明的持久化语义塞进事务。
        /// </summary>
        public static bool IsRunTransactional(string logicalKey, SaveUtilities.SaveScope scope) {
            return Classify(logicalKey, scope) == SaveKeyPersistenceClass.RunTransactional;
        }

        /// <summary>
        /// A registered key must keep the same external contract from legacy slot storage,
        /// transactional projection storage, and transaction journal replay. EasySave3
        /// reads the stored type name, so replacing a production value type with a similarly
        /// shaped type would otherwise fail at the load boundary rather than in the registry.
        /// </summary>
        public static bool IsExpectedValueType(
            string logicalKey,
            SaveUtilities.SaveScope scope,
            Type runtimeType) {
            // Returns false for a null type or a key that is not transactional in this scope. An
            // empty key still throws through Classify.
            if (runtimeType == null || !IsRunTransactional(logicalKey, scope)) {
                return false;
            }

            // Permanent keys must match the exact runtime type, so a subclass or a differently
            // shaped collection returns false.
            if (scope == SaveUtilities.SaveScope.Permanent) {
                return logicalKey switch {
                    "Resources" => runtimeType == typeof(Dictionary<ResourceType, int>),
                    "Card" => runtimeType == typeof(List<string>),
                    "StatForge" => runtimeType == typeof(StatForgeSave),
                    "Weapon" => runtimeType == typeof(List<CoreSystem.SerializableWeaponDataStatus>),
                    "Relic" => runtimeType == typeof(List<string>),
                    _ => false
                };
            }

            // Every static session key has its own case. Only the dynamic families reach the
            // default branch.
            switch (logicalKey) {
            case "Health":
            case "BloodPool":
                return runtimeType == typeof(float);
            case "PlayerBuff":
                return runtimeType == typeof(List<CoreSystem.BuffHandlerSaveData>);
            case "SaveGameTimerKey":
                return runtimeType == typeof(GameTimerSaveData);
            case "DamageCounterData":
                return runtimeType == typeof(DamageCounter.DamageCounterData);
            case "POBRunAnalyticsV2":
                // Session projection intentionally remains an opaque envelope. Its
                // inner retained analytics schema is validated when the runtime reads
                // the hot save, while the transaction never interprets inactive data.
                // Permanent analytics keys remain outside run ownership.
                return runtimeType == typeof(POBRunAnalyticsSaveData);
            default:
                // Magazine, Usage, PersistentEffectRestoreState and RefreshCursor keys hold plain
                // ints.
                if (IsIntegerSessionKey(logicalKey)) {
                    return runtimeType == typeof(int);
                }
                // These two types are matched by their full name and assembly name strings rather
                // than typeof. Renaming a type or moving it to another assembly therefore makes
                // this return false.
                if (IsLevelRoomTriggerKey(logicalKey)) {
                    return IsExpectedNamedType(
                        runtimeType,
                        "POB.AbilitySystem.TriggerComponents.PersistState",
                        "POB.AbilitySystem.Triggers");
                }
                if (IsTransitionRoomSpecialKey(logicalKey)) {
                    return IsExpectedNamedType(
                        runtimeType,
                        "POB.TransitionRoomSpecialRollState",
                        "POB.RoomAndBlock");
                }
                return false;
            }
        }

        private static bool IsExpectedNamedType(
            Type runtimeType,
            string fullName,
            string assemblyName) {
            return string.Equals(runtimeType.FullName, fullName, StringComparison.Ordinal) &&
                   string.Equals(runtimeType.Assembly.GetName().Name, assemblyName, StringComparison.Ordinal);
        }

        /// <summary>
        /// Prefixed keys count when their logical part is any registered session key, static or
        /// dynamic. Unprefixed keys count only when they are in the permanent set. Example:
        /// "__S__:Gun_Usage" returns true, while an unprefixed "Health" returns false.
        /// </summary>
        public static bool IsRunProjectionStoreKey(string storeKey) {
            if (string.IsNullOrEmpty(storeKey)) {
                return false;
            }
            if (storeKey.StartsWith(SessionStorePrefix, StringComparison.Ordinal)) {
                return IsRegisteredSessionKey(storeKey.Substring(SessionStorePrefix.Length));
            }
            return RunPermanentKeys.Contains(storeKey);
        }

        /// <summary>
        /// Static session stores are owned by run identity. Dynamic, registered keys are
        /// owned only while the run's current projection explicitly carries that key;
        /// once a projection is absent, its ordinary Slot value becomes the durable source
        /// for LevelSave recovery.
        /// </summary>
        public static bool IsOwnedRunProjectionStoreKey(
            string storeKey,
            ISet<string> ownedDynamicLogicalKeys) {
            // Unlike IsRunProjectionStoreKey, a dynamic session key counts only when it appears in
            // ownedDynamicLogicalKeys. A null set therefore limits ownership to static session
            // keys and permanent keys.
            if (string.IsNullOrEmpty(storeKey)) {
                return false;
            }
            if (!storeKey.StartsWith(SessionStorePrefix, StringComparison.Ordinal)) {
                return RunPermanentKeys.Contains(storeKey);
            }

            string logicalKey = storeKey.Substring(SessionStorePrefix.Length);
            return RunSessionKeys.Contains(logicalKey) ||
                   (IsRegisteredDynamicSessionKey(logicalKey) &&
                    ownedDynamicLogicalKeys != null &&
                    ownedDynamicLogicalKeys.Contains(logicalKey));
        }

        /// <summary>
        /// Callers must pass a non-null key, because StartsWith throws on null here. An unprefixed
        /// key is returned unchanged.
        /// </summary>
        public static string ToLogicalProjectionKey(string storeKey) {
            return storeKey.StartsWith(SessionStorePrefix, StringComparison.Ordinal)
                ? storeKey.Substring(SessionStorePrefix.Length)
                : storeKey;
        }

        /// <summary>
        /// Same non-null precondition as above. Any key without the prefix is reported as
        /// Permanent, even when it is not registered.
        /// </summary>
        public static SaveUtilities.SaveScope ProjectionScope(string storeKey) {
            return storeKey.StartsWith(SessionStorePrefix, StringComparison.Ordinal)
                ? SaveUtilities.SaveScope.Session
                : SaveUtilities.SaveScope.Permanent;
        }

        private static bool IsRegisteredSessionKey(string logicalKey) {
            // Capability gates and entity-private projection updates carry state that is
            // registered without being part of the run-shared ownership set. Accepting a
            // dynamic key does not grant it run-transaction ownership.
            if (RunSessionKeys.Contains(logicalKey)) {
                return true;
            }

            return IsRegisteredDynamicSessionKey(logicalKey);
        }

        public static bool IsRegisteredDynamicSessionKey(string logicalKey) {
            // Integer pair families live on entity-local GameObject stores and historically
            // reuse stable legacy key names such as Magazine_Player. Registering
            // the suffix (not every component's name) prevents the systematic Slot
            // fallback without requiring a production-object-specific allowlist.
            if (string.IsNullOrEmpty(logicalKey)) {
                // This guard matters because the suffix helpers read Length and would throw on
                // null.
                return false;
            }

            return IsIntegerSessionKey(logicalKey) || IsLevelRoomTriggerKey(logicalKey) ||
                   IsTransitionRoomSpecialKey(logicalKey);
        }

        /// <summary>
        /// Each suffix needs at least one character in front of it. "Player_Magazine" matches,
        /// while "Magazine" alone does not. The RefreshCursor form also requires the colon.
        /// </summary>
        private static bool IsIntegerSessionKey(string logicalKey) {
            return HasSuffixAfterNonEmptyPrefix(logicalKey, "Magazine") ||
                   HasSuffixAfterNonEmptyPrefix(logicalKey, "Usage") ||
                   HasSuffixAfterNonEmptyPrefix(logicalKey, "PersistentEffectRestoreState") ||
                   HasSuffixAfterNonEmptyPrefix(logicalKey, ":RefreshCursor");
        }

        /// <summary>
        /// Example: "Room1:LevelRoomTrigger" matches, but ":LevelRoomTrigger" by itself does not.
        /// </summary>
        private static bool IsLevelRoomTriggerKey(string logicalKey) {
            return HasSuffixAfterNonEmptyPrefix(logicalKey, ":LevelRoomTrigger");
        }

        private static bool IsTransitionRoomSpecialKey(string logicalKey) {
            // The prefix alone does not match; at least one character must follow the colon.
            return logicalKey.StartsWith("TransitionRoomSpecial:", StringComparison.Ordinal) &&
                   logicalKey.Length > "TransitionRoomSpecial:".Length;
        }

        /// <summary>
        /// True when value ends with suffix and has at least one character before it.
        /// </summary>
        private static bool HasSuffixAfterNonEmptyPrefix(string value, string suffix) {
            // The strict Length comparison is what rules out a value that equals the suffix
            // exactly.
            return value.Length > suffix.Length && value.EndsWith(suffix, StringComparison.Ordinal);
        }
    }
    #region 总相关加载
    /// <summary>
    /// 存档 schema 兼容性契约。
    ///
    /// slot supported=1-3；run manifest supported=1-3。无版本的 slot 视为 Legacy，
    /// 非正版本均 fail-closed。更高版本只读。不要把此处的格式版本与
    /// run 时间戳、session identity 或 slot index 混用。
    /// </summary>
    public static class SaveSchemaContracts {
        public const string SlotSchemaKey = "SaveSchemaVersion";
        public const int CurrentSlotSchemaVersion = 3;
        public const int CurrentRunManifestSchemaVersion = 3;
        public const int RunManifestSchemaVersionV3 = 3;
        public const int MinimumSupportedRunManifestSchemaVersion = 1;

        /// <summary>
        /// Examples: null gives Legacy; 0 or -3 gives Invalid; 1 to 3 give Supported; 4 and above
        /// give FutureReadOnly.
        /// </summary>
        public static SaveSchemaDisposition ClassifySlotSchema(int? schemaVersion) {
            if (schemaVersion == null) {
                return SaveSchemaDisposition.Legacy;
            }
            if (schemaVersion.Value <= 0) {
                return SaveSchemaDisposition.Invalid;
            }
            return schemaVersion.Value <= CurrentSlotSchemaVersion
                ? SaveSchemaDisposition.Supported
                : SaveSchemaDisposition.FutureReadOnly;
        }

        /// <summary>
        /// There is no Legacy case here. Anything below 1 is Invalid, 1 to 3 is Supported, and
        /// higher versions are FutureReadOnly.
        /// </summary>
        public static SaveSchemaDisposition ClassifyRunManifestSchema(int schemaVersion) {
            if (schemaVersion < MinimumSupportedRunManifestSchemaVersion) {
                return SaveSchemaDisposition.Invalid;
            }
            return schemaVersion <= CurrentRunManifestSchemaVersion
                ? SaveSchemaDisposition.Supported
                : SaveSchemaDisposition.FutureReadOnly;
        }
    }

    /// <summary>
    /// A serializable record of one slot's health check. Nothing here sets its fields; the only
    /// member that reads them is ToDiagnosticSummary.
    /// </summary>
    [Serializable]
    public sealed class SaveHealthReport {
        public int SlotIndex;
        public SlotSaveHealthStatus Status;

        public int? SaveSchemaVersion;
        public SaveSchemaDisposition SchemaDisposition;

        public string LiveSha256;
        public SlotTransactionState JournalState;
        public string TransactionId;
        public int ArtifactCount;

        /// <summary>
        /// Starts as an empty list, so a newly created report can take reasons without a null
        /// check.
        /// </summary>
        public System.Collections.Generic.List<string> Reasons =
            new System.Collections.Generic.List<string>();

        public string RunId;
        public long SelectedCommitSequence;
        public string SelectedCommitHashPrefix;
        public RunRecoveryKind RunRecoveryKind;
        public RunRecoveryFailureReason RunRecoveryFailure;
        public bool RequiresIntegrityDowngrade;
        public bool LedgerReadable;
        public bool RunRevoked;

        public string Recommendation;

        public string ToDiagnosticSummary() {
            const int shaPrefixLength = 12;
            string sha = string.IsNullOrEmpty(LiveSha256)
                ? "<none>"
                : LiveSha256.Substring(0, Math.Min(shaPrefixLength, LiveSha256.Length));
            return
                $"Slot={SlotIndex}, Status={Status}, Schema={SaveSchemaVersion?.ToString() ?? "legacy"}, " +
                $"LiveSha={sha}, Journal={JournalState}, Artifacts={ArtifactCount}, " +
                $"RunId={RunId ?? "<none>"}, Commit={SelectedCommitSequence}, " +
                $"Recovery={RunRecoveryKind}, Downgrade={RequiresIntegrityDowngrade}, " +
                $"LedgerReadable={LedgerReadable}, Revoked={RunRevoked}, Next={Recommendation}";
        }
    }

    #endregion
}
