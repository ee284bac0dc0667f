/*
 * ES3Compat loads save keys, reporting whether a key was missing, loaded or failed, and retrying
 * once with type checking off when ES3 hits a type error. Es3SlotTransactionWriter writes a
 * candidate slot file from a SlotSnapshot and a transaction marker, and later verifies a file
 * against both. Validate and ValidateLegacyImportMarker compare against the marker stored by the
 * latest WriteCandidate or WriteLegacyImportMarker call on the same instance. Before such a call,
 * that marker is null and validation fails. ReadTransactionMarker and ReadTransactionSequence read
 * any path and reject malformed markers by throwing.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;

namespace DALROVO
{
    /// <summary>
    /// Value is meaningful only for Loaded, and Error is set only for Failed. UsedTypeCompatibility
    /// is true whenever the retry without type checking ran, even if the result is Failed.
    /// </summary>
    public readonly struct SaveReadResult<T>
    {
        internal SaveReadResult(
            SaveReadStatus status,
            T value,
            Exception error,
            bool usedTypeCompatibility)
        {
            Status = status;
            Value = value;
            Error = error;
            UsedTypeCompatibility = usedTypeCompatibility;
        }

        public SaveReadStatus Status { get; }
        public T Value { get; }
        public Exception Error { get; }
        public bool UsedTypeCompatibility { get; }
    }

    /// <summary>
    /// ES3 兼容封装 - 统一存档读写入口
    /// 设计规范：所有调用必须通过此封装，禁止直接调用 ES3
    /// </summary>
    public static class ES3Compat
    {
        #region 默认存档读写

        /// <summary>
        /// 存档读取 - 访问不存在的 key 时返回默认值（ES3 默认会抛异常）
        /// </summary>
        public static T Load<T>(string key, T defaultValue = default)
        {
            // Null settings make Read fall back to a new default ES3Settings.
            return Load(key, defaultValue, null);
        }

        /// <summary>
        /// 存档读取（带 settings）
        /// </summary>
        public static T Load<T>(string key, T defaultValue, ES3Settings settings)
        {
            // A missing key yields defaultValue. A failed read rethrows the original exception
            // with its stack trace preserved.
            var readResult = Read<T>(key, settings);
            if (readResult.Status == SaveReadStatus.Failed)
            {
                ExceptionDispatchInfo.Capture(readResult.Error).Throw();
            }

            return readResult.Status == SaveReadStatus.Loaded
                ? readResult.Value
                : defaultValue;
        }

        /// <summary>
        /// Catches every exception and reports it in the result instead of throwing.
        /// </summary>
        public static SaveReadResult<T> Read<T>(string key, ES3Settings settings = null)
        {
            var usedCompatibility = false;

            try
            {
                settings ??= new ES3Settings();

                if (!ES3.KeyExists(key, settings))
                {
                    return new SaveReadResult<T>(
                        SaveReadStatus.Missing,
                        default,
                        null,
                        false);
                }

                T value;
                try
                {
                    // On TypeLoadException or InvalidOperationException, the key is loaded again
                    // from a clone with typeChecking off; the caller's settings object is not
                    // altered. Any exception from the retry falls to the outer catch.
                    value = ES3.Load<T>(key, settings);
                }
                catch (Exception ex) when (ex is TypeLoadException or InvalidOperationException)
                {
                    usedCompatibility = true;
                    var compatibilitySettings = settings.Clone();
                    compatibilitySettings.typeChecking = false;
                    value = ES3.Load<T>(key, compatibilitySettings);
                }

                return new SaveReadResult<T>(
                    SaveReadStatus.Loaded,
                    value,
                    null,
                    usedCompatibility);
            }
            catch (Exception ex)
            {
                return new SaveReadResult<T>(
                    SaveReadStatus.Failed,
                    default,
                    ex,
                    usedCompatibility);
            }
        }

        #endregion

        #region 全局设置读写（T015A: 委托至 SaveUtilities）

        /// <summary>
        /// 读取全局设置值
        /// </summary>
        public static T LoadGlobal<T>(string key, T defaultValue = default)
        {
            // Delegates to SaveUtilities, which supplies the default behaviour.
            return SaveUtilities.TryLoadGlobalSetting(key, defaultValue);
        }

        /// <summary>
        /// 保存全局设置
        /// </summary>
        public static void SaveGlobal<T>(string key, T value)
        {
            SaveUtilities.TrySaveGlobalSetting(key, value);
        }

        #endregion
    }

    public sealed class Es3SlotTransactionWriter
    {
        /// <summary>
        /// Key under which the marker is stored in a slot file.
        /// </summary>
        public const string TransactionMarkerKey = "__SLOT_TXN__";

        private readonly ES3Settings _templateSettings;
        private readonly SlotSnapshot _snapshot;
        /// <summary>
        /// Set by WriteCandidate or WriteLegacyImportMarker; null before either is called.
        /// </summary>
        private SlotTransactionMarker _expectedMarker;

        public Es3SlotTransactionWriter(ES3Settings templateSettings, SlotSnapshot snapshot)
        {
            _templateSettings = templateSettings ?? throw new ArgumentNullException(nameof(templateSettings));
            _snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
        }

        /// <summary>
        /// Stores the marker for later validation, then writes into the candidate through one
        /// ES3Writer. Snapshot entries flagged Delete are marked for deletion, and entries with a
        /// null Value are skipped. If the snapshot has a run commit, the method also writes its
        /// replicas, with null payloads as empty arrays, the manifest, the run head and the
        /// active-run pointer. SaveSchemaVersion and the marker come last, and nothing is written
        /// until Save.
        /// </summary>
        public void WriteCandidate(string candidatePath, SlotTransactionMarker marker)
        {
            _expectedMarker = marker ?? throw new ArgumentNullException(nameof(marker));
            var originalSettings = _templateSettings;
            var candidateSettings = new ES3Settings(candidatePath, originalSettings);
            using var writer = ES3Writer.Create(candidateSettings);
            foreach (var entry in _snapshot.Entries)
            {
                if (entry.Delete)
                {
                    writer.MarkKeyForDeletion(entry.StoreKey);
                    continue;
                }
                if (entry.Value != null) writer.Write<object>(entry.StoreKey, entry.Value);
            }

            if (_snapshot.RunCommit != null)
            {
                foreach (var replica in _snapshot.RunReplicas)
                    writer.Write<byte[]>(replica.StorageKey,
                        replica.Payload ?? Array.Empty<byte>());
                writer.Write<RunCommitManifest>(SaveUtilities.Es3RunCommitStore.ManifestKey(
                    _snapshot.RunCommit.RunId, _snapshot.RunCommit.CommitSequence),
                    _snapshot.RunCommit);
                writer.Write<RunCommitHead>(SaveUtilities.Es3RunCommitStore.HeadKey(
                    _snapshot.RunCommit.RunId), _snapshot.RunHead);
                writer.Write<RunCommitHead>(SaveUtilities.Es3RunCommitStore.ActiveRunKey(
                    _snapshot.LevelSaveKey), _snapshot.ActiveRunPointer);
            }
            writer.Write<int>("SaveSchemaVersion", marker.SaveSchemaVersion);
            writer.Write<SlotTransactionMarker>(TransactionMarkerKey, marker);
            writer.Save();
        }

        /// <summary>
        /// Writes only the marker key and leaves the rest of the file as it is.
        /// ValidateLegacyImportMarker checks just that marker.
        /// </summary>
        internal void WriteLegacyImportMarker(
            string candidatePath,
            SlotTransactionMarker marker)
        {
            _expectedMarker = marker ?? throw new ArgumentNullException(nameof(marker));
            ES3.Save(
                TransactionMarkerKey,
                marker,
                new ES3Settings(candidatePath, _templateSettings));
        }

        /// <summary>
        /// An invalid marker makes ReadTransactionMarker throw, and that exception is not caught
        /// here.
        /// </summary>
        internal bool ValidateLegacyImportMarker(string path)
        {
            return _expectedMarker != null &&
                   MarkerMatches(ReadTransactionMarker(path), _expectedMarker);
        }

        /// <summary>
        /// Returns false on any exception. The file must exist and hold both SaveSchemaVersion and
        /// the marker. The schema version must be exactly 3, and the marker must match the expected
        /// one. Each snapshot key must be absent if flagged Delete and present otherwise. The run
        /// commit is checked only when the snapshot has one.
        /// </summary>
        public bool Validate(string path)
        {
            try
            {
                var settings = new ES3Settings(path, _templateSettings);
                if (!ES3.FileExists(settings) ||
                    !ES3.KeyExists("SaveSchemaVersion", settings) ||
                    !ES3.KeyExists(TransactionMarkerKey, settings))
                    return false;
                var publicSchema = ES3Compat.Load<int>(
                    "SaveSchemaVersion", 0, settings);
                if (publicSchema != 3) return false;
                var marker = ES3Compat.Load<SlotTransactionMarker>(
                    TransactionMarkerKey, null, settings);
                if (!MarkerMatches(marker, _expectedMarker)) return false;
                foreach (var entry in _snapshot.Entries)
                {
                    var exists = ES3.KeyExists(entry.StoreKey, settings);
                    if (entry.Delete ? exists : !exists) return false;
                }
                return _snapshot.RunCommit == null ||
                       ValidateRunCommit(settings);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Gives 0 when the file or marker key is absent; a malformed marker still throws.
        /// </summary>
        public long ReadTransactionSequence(string path)
        {
            var marker = ReadTransactionMarker(path);
            return marker?.SlotTransactionSequence ?? 0;
        }

        /// <summary>
        /// Returns null when the file or key is missing. A marker that loads as null, has
        /// MarkerSchemaVersion other than 1, or a non-positive slot, sequence or schema, or an
        /// empty id or hash, throws InvalidDataException.
        /// </summary>
        public SlotTransactionMarker ReadTransactionMarker(string path)
        {
            var settings = new ES3Settings(path, _templateSettings);
            if (!ES3.FileExists(settings) ||
                !ES3.KeyExists(TransactionMarkerKey, settings))
                return null;
            var marker = ES3Compat.Load<SlotTransactionMarker>(
                TransactionMarkerKey, null, settings);
            if (marker == null ||
                marker.MarkerSchemaVersion != 1 ||
                marker.SlotIndex <= 0 ||
                string.IsNullOrEmpty(marker.TransactionId) ||
                marker.SlotTransactionSequence <= 0 ||
                string.IsNullOrEmpty(marker.BaseLiveSha256) ||
                marker.SaveSchemaVersion <= 0)
                throw new InvalidDataException(
                    "Slot transaction marker is invalid.");
            return marker;
        }

        /// <summary>
        /// The manifest must exist and be Complete. Its hash must equal the snapshot's, it must
        /// pass shape validation, and its recomputed hash must equal the stored one. Every required
        /// replica must exist with a payload digest equal to PayloadSha256. Both the run head and
        /// the active-run pointer must match the manifest's run id, sequence and hash.
        /// </summary>
        private bool ValidateRunCommit(ES3Settings settings)
        {
            var manifestKey = SaveUtilities.Es3RunCommitStore.ManifestKey(
                _snapshot.RunCommit.RunId, _snapshot.RunCommit.CommitSequence);
            if (!ES3.KeyExists(manifestKey, settings)) return false;
            var manifest = ES3Compat.Load<RunCommitManifest>(
                manifestKey, null, settings);
            if (manifest == null || manifest.State !=
                    RunCommitState.Complete ||
                !string.Equals(manifest.RunCommitHash,
                    _snapshot.RunCommit.RunCommitHash, StringComparison.Ordinal) ||
                !RunCheckpointCommitCoordinator.ValidateCompleteManifestShape(
                    manifest.RunId, manifest).IsValid ||
                !string.Equals(RunCommitHasher.Compute(manifest),
                    manifest.RunCommitHash, StringComparison.Ordinal))
                return false;
            foreach (var replica in manifest.Replicas.Where(r => r.Required))
            {
                if (!ES3.KeyExists(replica.StorageKey, settings)) return false;
                var payload = ES3Compat.Load<byte[]>(
                    replica.StorageKey, null, settings);
                if (payload == null || !string.Equals(
                        RunCommitHasher.ComputePayloadDigest(payload),
                        replica.PayloadSha256, StringComparison.Ordinal))
                    return false;
            }
            var head = ES3Compat.Load<RunCommitHead>(
                SaveUtilities.Es3RunCommitStore.HeadKey(manifest.RunId),
                null, settings);
            var active = ES3Compat.Load<RunCommitHead>(
                SaveUtilities.Es3RunCommitStore.ActiveRunKey(
                    _snapshot.LevelSaveKey), null, settings);
            return HeadMatches(head, manifest) && HeadMatches(active, manifest);
        }

        /// <summary>
        /// Compares identity fields ordinally. SaveSchemaVersion and MarkerSchemaVersion are not
        /// part of the match, and a null on either side fails.
        /// </summary>
        private static bool MarkerMatches(
            SlotTransactionMarker actual,
            SlotTransactionMarker expected)
            => actual != null && expected != null &&
               actual.SlotIndex == expected.SlotIndex &&
               actual.SlotTransactionSequence ==
                   expected.SlotTransactionSequence &&
               string.Equals(actual.TransactionId, expected.TransactionId,
                   StringComparison.Ordinal) &&
               string.Equals(actual.BaseLiveSha256,
                   expected.BaseLiveSha256, StringComparison.Ordinal) &&
               string.Equals(actual.RunId, expected.RunId,
                   StringComparison.Ordinal) &&
               actual.RunCommitSequence == expected.RunCommitSequence &&
               string.Equals(actual.RunCommitHash, expected.RunCommitHash,
                   StringComparison.Ordinal);

        /// <summary>
        /// A missing head fails; otherwise run id, commit sequence and hash must all equal the
        /// manifest's.
        /// </summary>
        private static bool HeadMatches(
            RunCommitHead head,
            RunCommitManifest manifest)
            => head != null &&
               head.CommitSequence == manifest.CommitSequence &&
               string.Equals(head.RunId, manifest.RunId,
                   StringComparison.Ordinal) &&
               string.Equals(head.RunCommitHash, manifest.RunCommitHash,
                   StringComparison.Ordinal);
    }
}
