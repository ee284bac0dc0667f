/*
 * Loads and saves an extraction profile as JSON through a blob store that tracks revisions. Load
 * turns a missing store, a read error, bad JSON or a newer schema into a failed result with saves
 * marked read-only, while a missing profile gives a writable blank. Commit serializes a draft,
 * reads the JSON back, then hands it to the store with the draft's base revision; each failure
 * carries a fresh Load as its snapshot. LoadProfile and SaveProfile serve callers that pass plain
 * profiles, and share the last load result in a field so that each save builds its draft from the
 * load or save before it.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace DALROVO.Extraction
{
    public class ExtractionJsonProfileStore : IExtractionProfileStore
    {
        /// <summary>
        /// Profiles above this version load read-only and are refused on commit; equal or lower
        /// versions pass.
        /// </summary>
        private const int SupportedSchemaVersion = 2;

        private readonly IExtractionProfileBlobStore blobStore;
        /// <summary>
        /// Null until LoadProfile or SaveProfile runs, and replaced after each successful save so
        /// the next draft uses the new revision.
        /// </summary>
        private ExtractionProfileLoadResult lastLegacyLoad;

        public ExtractionJsonProfileStore(IExtractionProfileBlobStore blobStore)
        {
            this.blobStore = blobStore;
        }

        public ExtractionProfileLoadResult Load()
        {
            if (blobStore == null)
            {
                return ExtractionProfileLoadResult.Failed(
                    ExtractionProfileSaveData.CreateEmpty(),
                        "missing",
                        ExtractionProfileLoadFailure.ReadFailed,
                    "Profile blob store is unavailable.",
                        savesReadOnly: true);
            }

            ExtractionProfileBlobLoadResult read;
            try
            {
                read = blobStore.Load();
            }
                catch (Exception exception)
            {
                Debug.LogWarning("[Extraction] 读取存档失败，进入只读空档：" + exception.Message);
                return ExtractionProfileLoadResult.Failed(
                    ExtractionProfileSaveData.CreateEmpty(),
                            "missing",
                            ExtractionProfileLoadFailure.ReadFailed,
                    exception.Message,
                            savesReadOnly: true);
            }

            // A failure reported by the store keeps its revision, failure kind and message, but
            // the profile returned is blank and saves are read-only.
            if (!read.Success)
            {
                return ExtractionProfileLoadResult.Failed(
                    ExtractionProfileSaveData.CreateEmpty(),
                    read.Revision,
                    read.Failure,
                    read.Message,
                    savesReadOnly: true);
            }

            // A missing profile yields a blank profile that is writable, so the first profile can
            // be saved.
            if (!read.Found)
            {
                return ExtractionProfileLoadResult.Loaded(
                    ExtractionProfileSaveData.CreateEmpty(),
                    read.Revision,
                    savesReadOnly: false);
            }

            ExtractionProfileSaveData parsed;
            try
            {
                parsed = ExtractionProfileSerialization.FromJson(read.Json);
            }
                catch (Exception exception)
            {
                Debug.LogWarning("[Extraction] 存档反序列化失败，进入只读空档：" + exception.Message);
                // The unparsable JSON is copied aside only when the store is the file-based one.
                BackupCorrupted(read.Json);
                return ExtractionProfileLoadResult.Failed(
                    ExtractionProfileSaveData.CreateEmpty(),
                    read.Revision,
                        ExtractionProfileLoadFailure.Corrupted,
                    exception.Message,
                            savesReadOnly: true);
            }

            if (parsed is null)
            {
                BackupCorrupted(read.Json);
                return ExtractionProfileLoadResult.Failed(
                    ExtractionProfileSaveData.CreateEmpty(),
                    read.Revision,
                            ExtractionProfileLoadFailure.Corrupted,
                    "Profile JSON did not contain a valid object.",
                            savesReadOnly: true);
            }

            // Example: version 3 against supported 2 fails as UnsupportedSchema, yet the parsed
            // profile itself is returned, with saves read-only.
            if (parsed.SchemaVersion > SupportedSchemaVersion)
            {
                string message = "存档版本 " + parsed.SchemaVersion + " 高于当前客户端支持的 " +
                                 SupportedSchemaVersion + "。";
                return ExtractionProfileLoadResult.Failed(
                    parsed,
                    read.Revision,
                        ExtractionProfileLoadFailure.UnsupportedSchema,
                    message,
                    savesReadOnly: true);
            }

            return ExtractionProfileLoadResult.Loaded(parsed, read.Revision, savesReadOnly: false);
        }

        public ExtractionProfileSaveData LoadProfile()
        {
            lastLegacyLoad = Load();
            return lastLegacyLoad.Profile;
        }

        public ExtractionProfileCommitResult SaveProfile(ExtractionProfileSaveData profile)
        {
            // Calling SaveProfile before LoadProfile runs a Load first, so the draft still has a
            // base revision.
            if (lastLegacyLoad is null)
                lastLegacyLoad = Load();

            // The snapshot decides whether the profile may be written; on refusal the failure is
            // NotWritable and reuses the snapshot's message, such as the earlier read or schema
            // error.
            if (!lastLegacyLoad.TryCreateDraft(profile, out ExtractionProfileDraft draft))
            {
                ExtractionProfileCommitResult failed = ExtractionProfileCommitResult.Failed(
                    ExtractionProfileCommitFailure.NotWritable,
                    lastLegacyLoad.Message,
                    lastLegacyLoad);
                LogCommitFailure(failed);
                return failed;
            }

            ExtractionProfileCommitResult committed = Commit(draft);
            // Only a success advances the snapshot; after a failure the old snapshot stays, so a
            // retry drafts against the same base revision.
            if (committed.Success)
                lastLegacyLoad = committed.Snapshot;
            else
                LogCommitFailure(committed);
            return committed;
        }

        public ExtractionProfileCommitResult Commit(ExtractionProfileDraft draft)
        {
            // Every failure result from Commit carries a fresh Load, showing what is stored at
            // that moment.
            if (draft is null)
            {
                return ExtractionProfileCommitResult.Failed(
                    ExtractionProfileCommitFailure.InvalidDraft,
                    "Profile draft is required.",
                    Load());
            }

            ExtractionProfileSaveData profile = draft.Profile;
            // A draft claiming a newer schema is refused before anything is serialized or written.
            if (profile.SchemaVersion > SupportedSchemaVersion)
            {
                return ExtractionProfileCommitResult.Failed(
                    ExtractionProfileCommitFailure.NotWritable,
                    "存档版本 " + profile.SchemaVersion + " 高于当前客户端支持的 " +
                    SupportedSchemaVersion + "，拒绝覆盖。",
                    Load());
            }

            string json;
            ExtractionProfileSaveData verified;
            try
            {
                // Initialization, serialization and read-back share one try, so an exception in
                // any of them becomes SerializationFailed.
                profile.EnsureInitialized();
                json = ExtractionProfileSerialization.ToJson(profile);
                // The JSON is parsed back, and this parsed copy, not the draft's object, becomes
                // the profile in the success snapshot.
                verified = ExtractionProfileSerialization.FromJson(json);
                if (verified is null)
                    throw new InvalidOperationException("Serialized profile could not be read back.");
            }
                catch (Exception exception)
            {
                return ExtractionProfileCommitResult.Failed(
                    ExtractionProfileCommitFailure.SerializationFailed,
                    exception.Message,
                    Load());
            }

            // This check comes after serialization, so a serialization error is reported ahead of
            // a missing store.
            if (blobStore is null)
            {
                return ExtractionProfileCommitResult.Failed(
                    ExtractionProfileCommitFailure.WriteFailed,
                    "Profile blob store is unavailable.",
                    Load());
            }

            ExtractionProfileBlobCommitResult committed;
            try
            {
                // The store receives the draft's base revision with the JSON; its result decides
                // success, and its failure kind and message are passed through unchanged.
                committed = blobStore.TryCommit(draft.BaseRevision, json);
            }
                catch (Exception exception)
            {
                return ExtractionProfileCommitResult.Failed(
                        ExtractionProfileCommitFailure.WriteFailed,
                    exception.Message,
                    Load());
            }

            if (!committed.Success)
            {
                return ExtractionProfileCommitResult.Failed(
                    committed.Failure,
                    committed.Message,
                    Load());
            }

            // Success returns a writable snapshot at the revision the store reports for the write.
            return ExtractionProfileCommitResult.Succeeded(
                ExtractionProfileLoadResult.Loaded(
                    verified,
                    committed.Revision,
                    savesReadOnly: false));
        }

        private void BackupCorrupted(string json)
        {
            // Any other store type gets no backup, and nothing is logged for it.
            if (blobStore is FileExtractionProfileBlobStore fileStore)
                fileStore.BackupCorrupted(json);
        }

        private static void LogCommitFailure(ExtractionProfileCommitResult result)
        {
            // Only SaveProfile calls this; Commit returns its failures without logging them.
            Debug.LogError($"[Extraction] 存档提交失败（{result.Failure}）：{result.Message}");
        }
    }
}
