/*
 * Handles the on-disk side of slot transactions with plain files. It copies the live slot to a
 * candidate, forces data to disk with write-through flushes, takes a rollback copy checked by
 * SHA-256, and swaps files with File.Replace or File.Move. Capabilities is fixed once in the
 * constructor, and ReplaceLiveWithBackup refuses to run unless it reports atomic replace. Digests
 * are lowercase hex strings, and MissingDigest stands for an absent file, so callers can compare
 * digests without checking existence first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace DALROVO
{
    public sealed class FileSlotStorageAdapter : ISlotStorageAdapter
    {
        /// <summary>
        /// Sentinel digest for an absent file. The angle brackets mean it can never equal a real
        /// 64-character hex digest.
        /// </summary>
        public const string MissingDigest = "<missing>";

        /// <summary>
        /// Null takes the platform default. Passing true off Windows still leaves
        /// TransactionWriterEnabled false, because it is ANDed with nativeAtomicWindows. Passing
        /// false on Windows disables the writer, but SupportsAtomicReplace stays true, so
        /// ReplaceLiveWithBackup would still run.
        /// </summary>
        public FileSlotStorageAdapter(bool? forceEnableTransactionWriter = null)
        {
            bool nativeAtomicWindows = System.Environment.OSVersion.Platform == PlatformID.Win32NT;
            bool enabled = forceEnableTransactionWriter ?? nativeAtomicWindows;
            // DisabledReason is empty only when the writer is enabled. ReplaceLiveWithBackup
            // reuses it as its exception message.
            Capabilities = new SlotStorageCapabilities
            {
                SupportsAtomicReplace = nativeAtomicWindows,
                SupportsFileDurabilityBarrier = true,
                SupportsDirectoryDurabilityBarrier = false,
                TransactionWriterEnabled = enabled && nativeAtomicWindows,
                DisabledReason = enabled && nativeAtomicWindows
                    ? string.Empty
                    : "Transactional slot publishing is enabled only on verified Windows storage."
            };
        }

        public SlotStorageCapabilities Capabilities { get; }

        /// <summary>
        /// The stale candidate is deleted first so that the non-overwriting File.Copy cannot fail
        /// on it. When there is no live file, the candidate is left absent rather than created
        /// empty.
        /// </summary>
        public void CreateCandidateFromLive(string livePath, string candidatePath)
        {
            EnsureParent(candidatePath);
            if (File.Exists(candidatePath))
            {
                File.Delete(candidatePath);
            }
            if (File.Exists(livePath))
            {
                File.Copy(livePath, candidatePath, false);
            }
        }

        /// <summary>
        /// FileMode.Open means a missing file yields Failed rather than creating one. Every
        /// exception is turned into a Failed result carrying its message, never rethrown.
        /// </summary>
        public SlotStorageOperationResult PersistFile(string path)
        {
            try
            {
                using var stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.ReadWrite,
                    FileShare.Read,
                    4096,
                    FileOptions.WriteThrough);
                // Flush(true) asks the OS to push its own buffers to the device, not just the
                // stream's buffer.
                stream.Flush(true);
                return new SlotStorageOperationResult(SlotStorageOperationStatus.Supported);
            }
            catch (Exception exception)
            {
                return new SlotStorageOperationResult(SlotStorageOperationStatus.Failed, exception.Message);
            }
        }

        /// <summary>
        /// Always Unsupported, so Success is false and callers cannot treat the directory entry as
        /// persisted.
        /// </summary>
        public SlotStorageOperationResult PersistDirectoryIfSupported(string directoryPath)
        {
            return new SlotStorageOperationResult(
                SlotStorageOperationStatus.Unsupported,
                "Managed Windows runtime does not expose a portable directory fsync primitive.");
        }

        /// <summary>
        /// Returns MissingDigest with no rollback file when there is no live slot. Otherwise it
        /// overwrites any existing rollback, flushes it, and compares both digests. Any failure
        /// throws IOException instead of returning a value.
        /// </summary>
        public string CreateVerifiedRollback(string livePath, string rollbackPath)
        {
            if (!File.Exists(livePath))
            {
                return MissingDigest;
            }

            EnsureParent(rollbackPath);
            File.Copy(livePath, rollbackPath, true);
            SlotStorageOperationResult persisted = PersistFile(rollbackPath);
            if (!persisted.Success)
            {
                throw new IOException("Rollback durability barrier failed: " + persisted.Error);
            }

            string liveDigest = ComputeSha256(livePath);
            string rollbackDigest = ComputeSha256(rollbackPath);
            if (!StringComparer.Ordinal.Equals(liveDigest, rollbackDigest))
            {
                throw new IOException("Rollback digest does not match the live slot.");
            }
            return rollbackDigest;
        }

        /// <summary>
        /// If a rollback file already exists, it is deleted so File.Replace can write the old live
        /// file there as its backup. When there is no live file, the candidate is simply moved in
        /// and no backup is produced. In both branches the candidate path no longer exists
        /// afterwards.
        /// </summary>
        public void ReplaceLiveWithBackup(string candidatePath, string livePath, string rollbackPath)
        {
            if (!Capabilities.SupportsAtomicReplace)
            {
                throw new PlatformNotSupportedException(Capabilities.DisabledReason);
            }
            EnsureParent(livePath);
            if (File.Exists(livePath))
            {
                if (File.Exists(rollbackPath))
                {
                    File.Delete(rollbackPath);
                }
                File.Replace(candidatePath, livePath, rollbackPath, true);
            }
            else
            {
                File.Move(candidatePath, livePath);
            }
        }

        /// <summary>
        /// Binds the real PersistFile. The internal overload exists so the flush step can be
        /// substituted.
        /// </summary>
        public bool RestoreVerifiedRollback(string rollbackPath, string livePath, string expectedSha256)
        {
            return RestoreVerifiedRollback(
                rollbackPath,
                livePath,
                expectedSha256,
                PersistFile);
        }

        /// <summary>
        /// Returns false, without throwing, when the rollback is missing, its digest differs, or a
        /// flush fails. Exceptions from the copy or replace still propagate, after the finally
        /// block runs. The rollback file itself is copied, not consumed.
        /// </summary>
        internal bool RestoreVerifiedRollback(
            string rollbackPath,
            string livePath,
            string expectedSha256,
            Func<string, SlotStorageOperationResult> persistFile)
        {
            if (persistFile == null)
            {
                throw new ArgumentNullException(nameof(persistFile));
            }
            // Because the file must exist first, an expected value of MissingDigest can never
            // match here.
            if (!File.Exists(rollbackPath)
                || !StringComparer.Ordinal.Equals(ComputeSha256(rollbackPath), expectedSha256))
            {
                return false;
            }
            // The staged copy sits next to the live file with a unique GUID suffix, so the replace
            // happens within one directory and never collides with a previous attempt.
            string staged = livePath + ".restore." + Guid.NewGuid().ToString("N");
            try
            {
                File.Copy(rollbackPath, staged, false);
                SlotStorageOperationResult stagedPersist = persistFile(staged);
                if (!stagedPersist.Success)
                {
                    return false;
                }
                if (File.Exists(livePath))
                {
                    // The current live file is kept aside under a unique .failed name. Nothing in
                    // this method removes it.
                    string failedLive = livePath + ".failed." + Guid.NewGuid().ToString("N");
                    File.Replace(staged, livePath, failedLive, true);
                }
                else
                {
                    File.Move(staged, livePath);
                }
                SlotStorageOperationResult restoredPersist = persistFile(livePath);
                if (!restoredPersist.Success)
                {
                    return false;
                }
                // True only if the final live file hashes to the expected digest after the swap.
                return StringComparer.Ordinal.Equals(
                    ComputeSha256(livePath),
                    expectedSha256);
            }
            finally
            {
                // Removes the staged copy only when an earlier step failed before it was consumed.
                // After a successful Replace or Move it no longer exists.
                if (File.Exists(staged))
                {
                    File.Delete(staged);
                }
            }
        }

        /// <summary>
        /// Each hash byte becomes two lowercase hex digits, for example 0x0A gives "0a", for 64
        /// characters in all.
        /// </summary>
        public string ComputeSha256(string path)
        {
            if (!File.Exists(path))
            {
                return MissingDigest;
            }

            using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var hasher = SHA256.Create();
            byte[] hash = hasher.ComputeHash(stream);
            return string.Concat(hash.Select(value => value.ToString("x2")));
        }

        /// <summary>
        /// FileMode.Open throws if the file is missing. The caller owns the returned stream and
        /// must dispose it.
        /// </summary>
        public Stream OpenReadback(string path)
        {
            return File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        /// <summary>
        /// Returns null when there is nothing to quarantine. The original is copied, not moved, so
        /// it stays in place. An empty reason becomes "unknown", and invalid filename characters
        /// become underscores. The millisecond UTC stamp keeps names distinct, but a second call
        /// within the same millisecond would throw, since the copy does not overwrite.
        /// </summary>
        public string Quarantine(string path, string reason)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            string safeReason = string.IsNullOrEmpty(reason) ? "unknown" : reason;
            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                safeReason = safeReason.Replace(invalid, '_');
            }
            string targetPath = path + ".quarantine." + safeReason + "." +
                DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
            File.Copy(path, targetPath, false);
            if (!StringComparer.Ordinal.Equals(ComputeSha256(path), ComputeSha256(targetPath)))
            {
                throw new IOException("Quarantine digest verification failed.");
            }
            return targetPath;
        }

        /// <summary>
        /// Matches files named "&lt;live file name&gt;.txn.*" in the live file's directory only, in
        /// ordinal order. A missing directory, including the empty string from a root path, yields
        /// an empty list.
        /// </summary>
        public IReadOnlyList<string> EnumerateTransactionArtifacts(string livePath)
        {
            string directory = Path.GetDirectoryName(livePath) ?? string.Empty;
            if (!Directory.Exists(directory))
            {
                return Array.Empty<string>();
            }
            string fileName = Path.GetFileName(livePath);
            return Directory.GetFiles(directory, fileName + ".txn.*", SearchOption.TopDirectoryOnly)
                .OrderBy(path => path, StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>
        /// Null or empty paths report false instead of reaching File.Exists.
        /// </summary>
        public bool FileExists(string path)
        {
            return !string.IsNullOrEmpty(path) && File.Exists(path);
        }

        /// <summary>
        /// Null, empty or already missing paths are ignored silently.
        /// </summary>
        public void DeleteFile(string path)
        {
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// A bare file name has no directory part, so nothing is created and the current directory
        /// is used.
        /// </summary>
        private static void EnsureParent(string path)
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }
    }
}
