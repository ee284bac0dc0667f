/*
 * Runs a backup-and-clean step for each detected legacy save slot and logs a warning when that
 * step returns a null or empty backup directory. The returned task is always already completed
 * with true, even for null or empty input and even when slots fail. The step goes through a
 * private router that calls a test delegate when one is installed and EndlessLegacySaveDetector
 * otherwise.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Endless 主线稀有度系统重构后的旧档清洁回调（POB.Runtime 侧）。
    /// </summary>
    public static class EndlessLegacySaveHandler
    {
        /// <summary>
        /// Static and shared by every caller, so a test that sets it should call
        /// ClearBackupAndCleanOverrideForTests afterwards.
        /// </summary>
        private static Func<int, string> backupAndCleanOverrideForTests;

        public static UniTask<bool> HandleDetectedLegacySlotsAsync(List<int> slots)
        {
            if (slots == null || slots.Count == 0)
            {
                return UniTask.FromResult(true);
            }

            foreach (int slotIndex in slots)
            {
                string backupDirectory = BackupAndClean(slotIndex);
                // A null or empty result is the only failure signal; the loop still continues to
                // the remaining slots.
                if (string.IsNullOrEmpty(backupDirectory))
                {
                    Debug.LogWarning($"[Endless][LegacyMigration] slot {slotIndex} backup failed or no data found.");
                }
            }

            return UniTask.FromResult(true);
        }

        public static void SetBackupAndCleanOverrideForTests(Func<int, string> backupAndClean)
        {
            backupAndCleanOverrideForTests = backupAndClean;
        }

        public static void ClearBackupAndCleanOverrideForTests()
        {
            backupAndCleanOverrideForTests = null;
        }

        private static string BackupAndClean(int slotIndex)
        {
            if (backupAndCleanOverrideForTests != null)
            {
                return backupAndCleanOverrideForTests(slotIndex);
            }

            return EndlessLegacySaveDetector.BackupAndClean(slotIndex);
        }
    }
}
