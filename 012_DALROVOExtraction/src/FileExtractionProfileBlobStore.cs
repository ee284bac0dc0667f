/*
 * Stores the profile JSON in a single file, using revision checks and a temporary-file swap. Save
 * reads the live file to get its revision, then calls TryCommit. TryCommit checks the revision,
 * writes a ".tmp" sibling, reads it back to compare, checks the revision again, and then replaces
 * or moves the temp file over the live file. Each failing stage deletes the temp file and returns
 * its own failure kind instead of throwing. The default path comes from an optional directory
 * provider and falls back to Application.persistentDataPath.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;

namespace DALROVO.Extraction
{
    /// <summary>
    /// POB-local 本体持久化序列化盒，负责本地存档文件的读写和损坏备份。
    /// </summary>
    public class FileExtractionProfileBlobStore : IExtractionProfileBlobStore
    {
        /// <summary>
        /// The provider is static, so it is shared by every instance. It is read whenever
        /// DefaultFilePath is evaluated.
        /// </summary>
        private static Func<string> defaultDataDirectoryProvider;

        private readonly string filePath;
        private readonly string tempPath;

        public FileExtractionProfileBlobStore(string filePath)
        {
            this.filePath = filePath;
            // The temp file sits next to the live file, so the final replace or move stays within
            // one directory.
            tempPath = filePath + ".tmp";
        }

        /// <summary>
        /// The path is recomputed on each access, so a provider set later affects later
        /// CreateDefault calls.
        /// </summary>
        public static string DefaultFilePath => Path.Combine(
            GetDefaultDataDirectory(),
            "Extraction",
            "profile.json");

        public static void SetDefaultDataDirectoryProvider(Func<string> provider)
        {
            defaultDataDirectoryProvider = provider;
        }

        public static void ResetDefaultDataDirectoryProviderForTests()
        {
            defaultDataDirectoryProvider = null;
        }

        public static FileExtractionProfileBlobStore CreateDefault()
        {
            return new FileExtractionProfileBlobStore(DefaultFilePath);
        }

        private static string GetDefaultDataDirectory()
        {
            // A provider that returns null or empty, or that throws, falls back to
            // persistentDataPath; a throw is also logged.
            if (defaultDataDirectoryProvider != null)
            {
                try
                {
                    string directory = defaultDataDirectoryProvider();
                    if (!string.IsNullOrEmpty(directory))
                        return directory;
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"[Extraction] 获取存档目录失败，回退 persistentDataPath：{e.Message}");
                }
            }

            return Application.persistentDataPath;
        }

        public ExtractionProfileBlobLoadResult Load()
        {
            try
            {
                // A missing file is reported as Missing, which is distinct from Failed. Read
                // errors become a Failed result with Unreadable instead of an exception.
                if (!File.Exists(filePath))
                    return ExtractionProfileBlobLoadResult.Missing();
                return ExtractionProfileBlobLoadResult.Loaded(File.ReadAllText(filePath));
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Extraction] 读取存档失败，进入只读空档：{e.Message}");
                return ExtractionProfileBlobLoadResult.Failed(ExtractionProfileLoadFailure.Unreadable, e.Message);
            }
        }

        public bool TryLoad(out string json)
        {
            var result = Load();
            json = result.Json;
            // Returns true only when the read succeeded and the file existed.
            return result.Success && result.Found;
        }

        public void BackupCorrupted(string json)
        {
            if (string.IsNullOrEmpty(json))
                return;

            try
            {
                // The millisecond timestamp in the name keeps successive backups from overwriting
                // each other.
                string backupPath = $"{filePath}.corrupt-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.bak";
                string directory = Path.GetDirectoryName(backupPath);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);
                File.WriteAllText(backupPath, json);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Extraction] 备份损坏存档失败：{e.Message}");
            }
        }

        public ExtractionProfileBlobCommitResult Save(string json)
        {
            // Save uses whatever revision is on disk right now as the expected one. It therefore
            // overwrites earlier contents and conflicts only if the file changes during the commit
            // itself.
            var live = Load();
            if (!live.Success)
            {
                var failed = ExtractionProfileBlobCommitResult.Failed(ExtractionProfileCommitFailure.PrepareFailed, live.Message);
                LogCommitFailure(failed);
                return failed;
            }

            var result = TryCommit(live.Revision, json);
            if (!result.Success)
                LogCommitFailure(result);
            return result;
        }

        public ExtractionProfileBlobCommitResult TryCommit(string expectedRevision, string json)
        {
            // Only null is rejected here; an empty string is written like any other JSON.
            if (json == null)
                return ExtractionProfileBlobCommitResult.Failed(ExtractionProfileCommitFailure.PrepareFailed, "Profile JSON is required.");

            var live = Load();
            if (!live.Success)
                return ExtractionProfileBlobCommitResult.Failed(ExtractionProfileCommitFailure.PrepareFailed, live.Message);
            // The first ordinal revision check happens before anything is written, so a
            // conflicting caller leaves no temp file behind.
            if (!string.Equals(expectedRevision, live.Revision, StringComparison.Ordinal))
                return ExtractionProfileBlobCommitResult.Failed(ExtractionProfileCommitFailure.RevisionConflict, "The profile changed after it was loaded.");

            string directory;
            try
            {
                OnBeforeCommitStage(ExtractionProfileBlobCommitStage.PrepareDirectory);
                directory = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);
            }
            catch (Exception exception)
            {
                SafeDeleteTemp();
                return StageFailure(ExtractionProfileCommitFailure.PrepareFailed, exception);
            }

            try
            {
                OnBeforeCommitStage(ExtractionProfileBlobCommitStage.WriteTemporary);
                File.WriteAllText(tempPath, json);
            }
            catch (Exception exception)
            {
                SafeDeleteTemp();
                return StageFailure(ExtractionProfileCommitFailure.WriteTemporaryFailed, exception);
            }

            string readbackJson;
            try
            {
                OnBeforeCommitStage(ExtractionProfileBlobCommitStage.ReadbackTemporary);
                readbackJson = File.ReadAllText(tempPath);
                // The temp file is compared with the prepared JSON before the live file is
                // touched, so a bad write never replaces the profile.
                if (!string.Equals(json, readbackJson, StringComparison.Ordinal))
                    throw new InvalidDataException("Temporary profile readback did not match the prepared JSON.");
            }
            catch (Exception exception)
            {
                SafeDeleteTemp();
                return StageFailure(ExtractionProfileCommitFailure.ReadbackFailed, exception);
            }

            try
            {
                OnBeforeCommitStage(ExtractionProfileBlobCommitStage.ReplaceFinal);
                // A second revision check runs just before the swap, in case another writer
                // changed the file during the write and readback.
                var recheck = Load();
                if (!recheck.Success)
                    throw new IOException("Could not recheck the live profile: " + recheck.Message);
                if (!string.Equals(expectedRevision, recheck.Revision, StringComparison.Ordinal))
                {
                    SafeDeleteTemp();
                    return ExtractionProfileBlobCommitResult.Failed(ExtractionProfileCommitFailure.RevisionConflict, "The profile changed while the replacement was being prepared.");
                }

                // File.Replace needs an existing destination, so the first save moves the file
                // instead. The null backup name means Replace keeps no backup copy.
                if (File.Exists(filePath))
                    File.Replace(tempPath, filePath, null);
                else
                    File.Move(tempPath, filePath);

            }
            catch (Exception exception)
            {
                SafeDeleteTemp();
                return StageFailure(ExtractionProfileCommitFailure.ReplaceFailed, exception);
            }

            // The new revision is derived from the read-back text, which equals json at this
            // point.
            return ExtractionProfileBlobCommitResult.Succeeded(ExtractionProfileRevision.FromJson(readbackJson));
        }

        /// <summary>Test-only fault injection point. Production does nothing here.</summary>
        protected virtual void OnBeforeCommitStage(ExtractionProfileBlobCommitStage stage)
        {
        }

        private static ExtractionProfileBlobCommitResult StageFailure(ExtractionProfileCommitFailure failure, Exception exception)
            => ExtractionProfileBlobCommitResult.Failed(failure, exception.Message);

        private static void LogCommitFailure(ExtractionProfileBlobCommitResult result)
            => Debug.LogError($"[Extraction] 写入存档失败（{result.Failure}），本次未落盘：{result.Message}");

        /// <summary>
        /// Deletion errors are swallowed so the stage failure already being returned is the one the
        /// caller sees.
        /// </summary>
        private void SafeDeleteTemp()
        {
            try
            {
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
            catch
            {
                // Cleanup failure must not hide the original commit failure.
            }
        }
    }

}
