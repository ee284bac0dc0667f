/*
 * Finds endless-mode save entries in slots 1 to 3 whose stored version is below
 * LEGACY_VERSION_THRESHOLD. Per slot, it copies each such entry into a timestamped backup file and
 * removes it from the slot only after that backup has been persisted and read back. Detect only
 * reads. BackupAndClean runs BackupAndCleanKey for two keys, and that method writes and verifies
 * the backup, then hands the delete to TryDeleteLegacyKey, which uses a transaction coordinator
 * when the storage supports it. PurgeExpiredBackups deletes backups whose filename timestamp is
 * older than the retention window. When SlotSettingsFactory and BackupBasePath are set, they
 * replace the default slot file and backup folder for every method.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// 遗留无 version 存档迁移兼容层。
    /// 检测槽位存档数据格式，阻止不兼容的旧版存档被覆盖；
    /// 备份旧版关卡数据后移除。
    /// </summary>
    public static class EndlessLegacySaveDetector
    {
        /// <summary>
        /// An entry counts as legacy when its version field is below this value, so with 1 only
        /// entries whose version is 0 or less qualify.
        /// </summary>
        public const int LEGACY_VERSION_THRESHOLD = 1;
        /// <summary>
        /// Age limit for PurgeExpiredBackups, measured from the timestamp embedded in each backup
        /// filename rather than from file system dates.
        /// </summary>
        public const int BACKUP_RETENTION_DAYS = 30;
        /// <summary>
        /// PurgeExpiredBackups reads the timestamp directly after this prefix, so the filename
        /// built in BackupAndCleanKey must keep the timestamp immediately after it; the purge
        /// search pattern also repeats this text literally.
        /// </summary>
        public const string BACKUP_PREFIX = "endless_legacy_backup_";

        /// <summary>
        /// Optional replacement for the default slot file lookup; returning null makes Detect and
        /// BackupAndClean skip that slot.
        /// </summary>
        internal static Func<int, ES3Settings> SlotSettingsFactory;
        /// <summary>
        /// Optional backup directory; null falls back to Application.persistentDataPath.
        /// </summary>
        internal static string BackupBasePath;

        private static ES3Settings GetSlotSettings(int slotIndex)
        {
            if (SlotSettingsFactory != null) return SlotSettingsFactory(slotIndex);
            // Default slot file is Slot_{index}.es3 under the persistent data path, e.g. slot 2
            // maps to .../Slot_2.es3.
            return new ES3Settings(Application.persistentDataPath + $"/Slot_{slotIndex}.es3", (ES3Settings)null);
        }

        private static string GetBackupDir()
        {
            return BackupBasePath ?? Application.persistentDataPath;
        }

        /// <summary>
        /// Returns slot numbers in ascending order that hold at least one legacy key; an empty list
        /// means nothing needs migrating.
        /// </summary>
        public static List<int> Detect()
        {
            var result = new List<int>();
            for (int i = 1; i <= 3; i++)
            {
                try
                {
                    var slotSettings = GetSlotSettings(i);
                    if (slotSettings == null) continue;

                    // The || short-circuits, so the second key is not loaded once the first is
                    // legacy, and each slot is added at most once.
                    if (IsKeyLegacy(slotSettings, SaveUtilities.LevelSaveKeyEndless) ||
                        IsKeyLegacy(slotSettings, SaveUtilities.EndlessSaveKey))
                    {
                        result.Add(i);
                    }
                }
                catch (Exception e)
                {
                    // A read error on one slot is logged, that slot is left out of the result, and
                    // the loop continues.
                    Debug.LogWarning($"[EndlessLegacySaveDetector] Detect: slot {i} read error: {e.Message}");
                }
            }
            return result;
        }

        /// <summary>
        /// False when the key is absent; otherwise the entry is loaded, so a load exception
        /// propagates to the caller's catch.
        /// </summary>
        private static bool IsKeyLegacy(ES3Settings settings, string key)
        {
            if (!ES3.KeyExists(key, settings)) return false;
            var data = ES3.Load<EndlessSaveData>(key, settings);
            return data.version < LEGACY_VERSION_THRESHOLD;
        }

        /// <summary>
        /// 备份旧版关卡数据到备份目录并清除旧版键。
        /// 仅清除无 version 旧标记的关卡键；version 不低于阈值的键不动。
        /// 备份文件名附时间戳与槽位。备份校验成功后才移除旧键；若文件写入或校验失败则不删除旧键。
        /// </summary>
        public static string BackupAndClean(int slotIndex)
        {
            // Read-only slots return null before any backup file is written.
            if (!SlotWriteGuard.IsWriteAllowed(slotIndex))
            {
                Debug.LogWarning($"[EndlessLegacySaveDetector] Slot {slotIndex} is read-only; legacy cleanup skipped.");
                return null;
            }

            var slotSettings = GetSlotSettings(slotIndex);
            if (slotSettings == null) return null;

            // Both keys are processed even if the first fails; the result is the path of the first
            // key that was fully backed up and removed, or null if neither was.
            string firstBackup = null;
            string backup = BackupAndCleanKey(slotSettings, slotIndex, SaveUtilities.LevelSaveKeyEndless);
            firstBackup = firstBackup ?? backup;
            backup = BackupAndCleanKey(slotSettings, slotIndex, SaveUtilities.EndlessSaveKey);
            firstBackup = firstBackup ?? backup;

            return firstBackup;
        }

        /// <summary>
        /// Returns the backup path only when the key was legacy, its backup was persisted and
        /// verified, and the key was then removed from the slot; every other outcome returns null.
        /// </summary>
        private static string BackupAndCleanKey(ES3Settings slotSettings, int slotIndex, string saveKey)
        {
            if (!ES3.KeyExists(saveKey, slotSettings)) return null;

            var existing = ES3.Load<EndlessSaveData>(saveKey, slotSettings);
            // Entries at or above the threshold are current format and are neither backed up nor
            // deleted.
            if (existing.version >= LEGACY_VERSION_THRESHOLD) return null;

            // Local time to the second in yyyyMMdd_HHmmss form, the same format
            // PurgeExpiredBackups parses back.
            var timestamp = System.DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var backupDir = GetBackupDir();
            if (!Directory.Exists(backupDir)) Directory.CreateDirectory(backupDir);

            string backupFile = null;
            // Stays false until the backup is verified, so the catch block deletes only an
            // unverified backup and keeps a verified one even if a later step throws.
            bool backupCommitted = false;
            try
            {
                // For slot 2 this yields endless_legacy_backup_{timestamp}_slot2_{key}.es3 in the
                // backup directory.
                backupFile = Path.Combine(backupDir, $"{BACKUP_PREFIX}{timestamp}_slot{slotIndex}_{saveKey}.es3");
                var backupSettings = new ES3Settings(backupFile, ES3.Location.File);
                ES3.Save(saveKey, existing, backupSettings);
                var backupStorage = new FileSlotStorageAdapter();
                var backupResult = backupStorage.PersistFile(backupFile);
                // Committed requires the adapter to report the persist succeeded and the key to
                // read back from the backup file still carrying a legacy version; the property
                // pattern also fails on a null load result.
                backupCommitted = backupResult.Success &&
                                  ES3.KeyExists(saveKey, backupSettings) &&
                                  ES3.Load<EndlessSaveData>(saveKey, backupSettings) is { version: < LEGACY_VERSION_THRESHOLD };
                // Throwing routes to the catch block, which logs the failure and removes the
                // unverified backup file.
                if (!backupCommitted)
                    throw new IOException("Legacy backup readback or durability validation failed.");

                // The legacy key is deleted only after the backup is verified; if deletion fails
                // the backup stays on disk and null tells the caller the slot was not cleaned.
                if (!TryDeleteLegacyKey(slotSettings, slotIndex, saveKey, backupStorage))
                {
                    Debug.LogError($"[EndlessLegacySaveDetector] Slot {slotIndex} cleanup failed; " +
                                   $"verified backup retained at {backupFile}.");
                    return null;
                }

                return backupFile;
            }
            catch (Exception e)
            {
                Debug.LogError($"[EndlessLegacySaveDetector] BackupAndClean failed for slot {slotIndex}, " +
                               $"key {saveKey}: {e}");
                // Any failure to delete the partial file is swallowed, so the logged original
                // exception remains the reported cause.
                if (!backupCommitted && !string.IsNullOrEmpty(backupFile) && File.Exists(backupFile))
                {
                    try { File.Delete(backupFile); } catch { }
                }
                return null;
            }
        }

        /// <summary>
        /// Removes one key from the slot and reports whether the removal succeeded.
        /// </summary>
        private static bool TryDeleteLegacyKey(ES3Settings slotSettings, int slotIndex, string saveKey,
            FileSlotStorageAdapter storage)
        {
            // Checked again because the backup has already been written by this point; a read-only
            // slot returns false without deleting.
            if (!SlotWriteGuard.IsWriteAllowed(slotIndex))
                return false;

            // Without the transaction writer, or when the slot is not stored as a file, the key is
            // deleted directly and success means it no longer exists.
            if (!storage.Capabilities.TransactionWriterEnabled || slotSettings.location != ES3.Location.File)
            {
                ES3.DeleteKey(saveKey, slotSettings);
                return !ES3.KeyExists(saveKey, slotSettings);
            }

            // A one-entry snapshot that marks the key for deletion in the permanent scope, which
            // the transaction writer applies.
            var snapshot = new SlotSnapshot
            {
                Entries =
                {
                    new SlotSnapshotEntry
                    {
                        LogicalKey = saveKey,
                        StoreKey = saveKey,
                        Scope = SaveUtilities.SaveScope.Permanent,
                        Delete = true
                    }
                }
            };
            var writer = new Es3SlotTransactionWriter(slotSettings, snapshot);
            var coordinator = new SlotTransactionCoordinator(storage);
            // The coordinator gets the writer's sequence-read, candidate-write and validate
            // callbacks plus the live file path; only its Success flag is returned.
            return coordinator.Execute(new SlotTransactionRequest
            {
                SlotIndex = slotIndex,
                LivePath = slotSettings.FullPath,
                ReadLiveTransactionSequence = writer.ReadTransactionSequence,
                WriteCandidate = writer.WriteCandidate,
                ValidateSlot = writer.Validate
            }).Success;
        }

        /// <summary>
        /// 清理超过 BACKUP_RETENTION_DAYS 天的旧备份文件。
        /// </summary>
        public static int PurgeExpiredBackups()
        {
            // Counts files actually deleted; an error before the loop returns 0.
            int purged = 0;
            try
            {
                var backupDir = GetBackupDir();
                if (!Directory.Exists(backupDir)) return 0;

                // Matches only .es3 files starting with the same text as BACKUP_PREFIX.
                var backups = Directory.GetFiles(backupDir, "endless_legacy_backup_*.es3");
                var cutoff = System.DateTime.Now.AddDays(-BACKUP_RETENTION_DAYS);

                foreach (var file in backups)
                {
                    try
                    {
                        var fileName = Path.GetFileNameWithoutExtension(file);
                        // Skips names too short to hold the prefix plus the 15-character
                        // yyyyMMdd_HHmmss stamp.
                        if (fileName.Length < BACKUP_PREFIX.Length + 15)
                            continue;

                        // Takes the 15 characters right after the prefix; names whose text there
                        // doesn't parse exactly in that format are skipped, not deleted.
                        var dateStr = fileName.Substring(BACKUP_PREFIX.Length, 15);
                        var backup = DateTime.TryParseExact(dateStr, "yyyyMMdd_HHmmss",
                                                            CultureInfo.InvariantCulture,
                                                            DateTimeStyles.None, out var ts);
                        if (!backup) continue;

                        // Deleted only when strictly older than now minus BACKUP_RETENTION_DAYS,
                        // both compared as local times.
                        if (ts < cutoff)
                        {
                            File.Delete(file);
                            purged++;
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure on one file is logged and the remaining files are still
                        // processed.
                        Debug.LogWarning($"[EndlessLegacySaveDetector] PurgeExpiredBackups: skip '{file}': {e.Message}");
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[EndlessLegacySaveDetector] PurgeExpiredBackups error: {e.Message}");
            }
            return purged;
        }
    }
}
