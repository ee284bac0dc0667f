/*
 * Finds every file and directory under a save root that belongs to one numbered slot, and supports
 * deleting a slot in stages. Enumerate matches slot names by prefix in the root, plus evidence
 * under SaveRecovery, and removes duplicates by full path. A deletion goes through a hidden
 * ".slot-delete-<slot>-<guid>" directory. CreateDeletionStagingDirectory makes it,
 * WriteDeletionIntent stamps it, and CreateStagedPath gives numbered destinations in its payload
 * folder. EnumeratePendingDeletionDirectories only returns staging directories whose intent file
 * validates, so the intent must be written before that directory is counted as pending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DALROVO
{
    /// <summary>
    /// One inventory hit. IsDirectory tells later steps whether it must be handled as a folder.
    /// </summary>
    internal readonly struct SlotStorageEntry
    {
        public SlotStorageEntry(string fullPath, bool isDirectory)
        {
            FullPath = fullPath;
            IsDirectory = isDirectory;
        }

        public string FullPath { get; }
        public bool IsDirectory { get; }
    }

    internal static class SlotStorageInventory
    {
        private const string DeletionIntentFileName = "delete.intent";
        private const string DeletionIntentHeader = "DALROVO_SLOT_DELETE_V1";
        private const string DeletionPayloadDirectoryName = "payload";
        /// <summary>
        /// The number of newest Slot_&lt;n&gt;_CompletedTransaction_* directories kept per slot
        /// when pruning.
        /// </summary>
        private const int CompletedTransactionEvidenceRetention = 2;

        /// <summary>
        /// Returns an empty list for a null or missing root. excludedPath is compared after
        /// normalization and without regard to case. For slot 3, the file rules match "Slot_3.sav",
        /// "Slot_3_backup" and "endless_legacy_backup_x_slot3_y". They do not match "Slot_30.sav",
        /// because the character after "Slot_3" must be '.' or '_'.
        /// </summary>
        internal static IReadOnlyList<SlotStorageEntry> Enumerate(
            string root,
            int slotIndex,
            string excludedPath = null)
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            {
                return Array.Empty<SlotStorageEntry>();
            }
            string normalizedExcluded = Normalize(excludedPath);
            string canonicalBase = $"Slot_{slotIndex}";
            var entries = new List<SlotStorageEntry>();
            foreach (string filePath in Directory.GetFiles(root, "*", SearchOption.TopDirectoryOnly))
            {
                string name = Path.GetFileName(filePath);
                if ((name.StartsWith(canonicalBase + ".", StringComparison.OrdinalIgnoreCase)
                     || name.StartsWith(canonicalBase + "_", StringComparison.OrdinalIgnoreCase)
                     || (name.StartsWith("endless_legacy_backup_", StringComparison.OrdinalIgnoreCase)
                         && name.IndexOf($"_slot{slotIndex}_", StringComparison.OrdinalIgnoreCase) >= 0))
                    && !SamePath(filePath, normalizedExcluded))
                {
                    entries.Add(new SlotStorageEntry(filePath, false));
                }
            }
            // The trailing '-' stops slot 3 from matching ".slot-delete-30-…". Staging directories
            // are listed whether or not they hold a valid intent.
            string stagingPrefix = $".slot-delete-{slotIndex}-";
            foreach (string directoryPath in Directory.GetDirectories(root, "*", SearchOption.TopDirectoryOnly))
            {
                string name = Path.GetFileName(directoryPath);
                if ((string.Equals(name, canonicalBase, StringComparison.OrdinalIgnoreCase)
                     || name.StartsWith(canonicalBase + "_", StringComparison.OrdinalIgnoreCase)
                     || name.StartsWith(stagingPrefix, StringComparison.OrdinalIgnoreCase))
                    && !SamePath(directoryPath, normalizedExcluded))
                {
                    entries.Add(new SlotStorageEntry(directoryPath, true));
                }
            }
            // Recovery evidence is only searched one level down, and only under names starting
            // with "Slot_<n>_".
            string recoveryRoot = Path.Combine(root, "SaveRecovery");
            if (Directory.Exists(recoveryRoot))
            {
                foreach (string directoryPath in Directory.GetDirectories(
                    recoveryRoot,
                    canonicalBase + "_*",
                    SearchOption.TopDirectoryOnly))
                {
                    if (!SamePath(directoryPath, normalizedExcluded))
                    {
                        entries.Add(new SlotStorageEntry(directoryPath, true));
                    }
                }
                foreach (string filePath in Directory.GetFiles(
                    recoveryRoot,
                    canonicalBase + "_*",
                    SearchOption.TopDirectoryOnly))
                {
                    if (!SamePath(filePath, normalizedExcluded))
                    {
                        entries.Add(new SlotStorageEntry(filePath, false));
                    }
                }
            }
            // Duplicates are collapsed by normalized path, ignoring case. Files sort before
            // directories, because false orders before true, and then entries sort by path.
            return entries
                .GroupBy(entry => Normalize(entry.FullPath), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .OrderBy(entry => entry.IsDirectory)
                .ThenBy(entry => entry.FullPath, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// True for any trace of the slot, including staging directories and recovery evidence.
        /// </summary>
        internal static bool HasAny(string root, int slotIndex)
        {
            return Enumerate(root, slotIndex).Count > 0;
        }

        /// <summary>
        /// The GUID in "N" form makes the name unique. Its prefix matches Enumerate's staging rule,
        /// so the new directory is inventoried at once.
        /// </summary>
        internal static string CreateDeletionStagingDirectory(string root, int slotIndex)
        {
            string path = Path.Combine(
                root,
                $".slot-delete-{slotIndex}-{Guid.NewGuid():N}");
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Writes the header, a newline and the slot number, then reopens the file with
        /// write-through to flush it to disk. If that raises NotSupportedException, it falls back
        /// to an ordinary flush. Other exceptions propagate to the caller.
        /// </summary>
        internal static void WriteDeletionIntent(string stagingDirectory, int slotIndex)
        {
            string path = Path.Combine(stagingDirectory, DeletionIntentFileName);
            File.WriteAllText(
                path,
                DeletionIntentHeader + System.Environment.NewLine + slotIndex);
            try
            {
                using var stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.ReadWrite,
                    FileShare.Read,
                    4096,
                    FileOptions.WriteThrough);
                stream.Flush(true);
            }
            catch (NotSupportedException)
            {
                using var stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.ReadWrite,
                    FileShare.Read);
                stream.Flush();
            }
        }

        /// <summary>
        /// Any exception counts as invalid. For slot 3, a file whose first line is exactly the
        /// header and whose second line parses to 3 is valid. A second line of "4", or a missing
        /// line, makes it invalid.
        /// </summary>
        internal static bool HasValidDeletionIntent(string stagingDirectory, int slotIndex)
        {
            try
            {
                string path = Path.Combine(stagingDirectory, DeletionIntentFileName);
                if (!File.Exists(path))
                {
                    return false;
                }
                string[] lines = File.ReadAllLines(path);
                return lines.Length >= 2
                    && StringComparer.Ordinal.Equals(lines[0], DeletionIntentHeader)
                    && int.TryParse(lines[1], out int intentSlot)
                    && intentSlot == slotIndex;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Staging directories without a valid intent are left out. Enumerate still reports them as
        /// slot content.
        /// </summary>
        internal static IReadOnlyList<string> EnumeratePendingDeletionDirectories(string root, int slotIndex)
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            {
                return Array.Empty<string>();
            }
            return Directory.GetDirectories(root, $".slot-delete-{slotIndex}-*", SearchOption.TopDirectoryOnly)
                .Where(path => HasValidDeletionIntent(path, slotIndex))
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Creates the payload folder on demand. For ordinal 7 and ".../Slot_3.sav" it returns
        /// "payload/0007-Slot_3.sav". The prefix keeps sources with the same name from colliding.
        /// Ordinals above 9999 simply get more digits.
        /// </summary>
        internal static string CreateStagedPath(
            string stagingDirectory,
            string originalPath,
            int ordinal)
        {
            string payloadDirectory = Path.Combine(stagingDirectory, DeletionPayloadDirectoryName);
            Directory.CreateDirectory(payloadDirectory);
            return Path.Combine(
                payloadDirectory,
                $"{ordinal:D4}-{Path.GetFileName(originalPath)}");
        }

        /// <summary>
        /// Returns true when SaveRecovery is absent. Directories are ordered newest first by
        /// last-write time, with the name descending as tie-breaker. The first two are kept and the
        /// rest are deleted recursively, so five directories lose three. The first exception stops
        /// pruning and reports its message, but anything already deleted stays deleted.
        /// </summary>
        internal static bool TryPruneCompletedTransactionEvidence(
            string root,
            int slotIndex,
            out string error)
        {
            error = null;
            try
            {
                string recoveryRoot = Path.Combine(root, "SaveRecovery");
                if (!Directory.Exists(recoveryRoot))
                {
                    return true;
                }
                DirectoryInfo[] completed = new DirectoryInfo(recoveryRoot)
                    .GetDirectories($"Slot_{slotIndex}_CompletedTransaction_*", SearchOption.TopDirectoryOnly)
                    .OrderByDescending(directory => directory.LastWriteTimeUtc)
                    .ThenByDescending(directory => directory.Name, StringComparer.Ordinal)
                    .ToArray();
                foreach (DirectoryInfo stale in completed.Skip(CompletedTransactionEvidenceRetention))
                {
                    stale.Delete(true);
                }
                return true;
            }
            catch (Exception exception)
            {
                error = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Removes SaveRecovery only when it exists and is completely empty. The delete is not
        /// recursive.
        /// </summary>
        internal static void TryDeleteEmptyRecoveryRoot(string root)
        {
            string recoveryRoot = Path.Combine(root, "SaveRecovery");
            try
            {
                if (Directory.Exists(recoveryRoot)
                    && Directory.GetFileSystemEntries(recoveryRoot).Length == 0)
                {
                    Directory.Delete(recoveryRoot);
                }
            }
            catch
            {
                // A failed optional cleanup must not turn a committed deletion into a
                // falsely reported save failure. Content inventory remains authoritative.
            }
        }

        /// <summary>
        /// With no excluded path, the normalized value is null and nothing is ever excluded.
        /// </summary>
        private static bool SamePath(string path, string normalizedPath)
        {
            return !string.IsNullOrEmpty(normalizedPath)
                && StringComparer.OrdinalIgnoreCase.Equals(Normalize(path), normalizedPath);
        }

        /// <summary>
        /// Makes the path absolute and trims trailing separators, so "a/b/" and "a/b" compare
        /// equal. Null or empty input gives null.
        /// </summary>
        private static string Normalize(string path)
        {
            return string.IsNullOrEmpty(path)
                ? null
                : Path.GetFullPath(path).TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar);
        }
    }
}
