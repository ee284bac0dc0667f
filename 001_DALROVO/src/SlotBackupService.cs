/*
 * Copies a live slot file into a verified backup and restores a slot from such a backup, staging
 * every write in a GUID-named candidate file that is persisted, hashed and validated before it
 * reaches its final path. Publishing keeps one older generation at a separate path. It rotates
 * that generation with an atomic replace when the storage adapter supports one, and otherwise
 * copies it in two checked steps. If the new backup fails after the rotation, the older generation
 * is copied back. Restoring goes through a transaction coordinator with the slot writer when the
 * adapter enables it, and otherwise uses a direct quarantine-and-copy path.
 */
namespace DALROVO
{
    /// <summary>
    /// Publishes and restores verified slot backups using candidate files.
    /// </summary>
    public sealed class SlotBackupService
    {
        /// <summary>
        /// Adapter behind every existence check, SHA-256 digest, durability flush, quarantine and
        /// deletion in this class; its capability flags choose between the atomic and copy-based
        /// branches.
        /// </summary>
        private readonly ISlotStorageAdapter _storage;

        public SlotBackupService(ISlotStorageAdapter storage)
        {
            _storage = storage ?? throw new System.ArgumentNullException(nameof(storage));
        }

        /// <summary>
        /// Returns true only after the backup at backupPath has been persisted, matches the live
        /// file's digest and passes validate. On failure it returns false with error set to the
        /// first exception's message.
        /// </summary>
        public bool TryPublishVerifiedBackup(
            string livePath,
            string backupPath,
            string previousBackupPath,
            System.Func<string, bool> validate,
            out string error)
        {
            error = null;
            if (!_storage.FileExists(livePath))
            {
                error = "Live slot does not exist.";
                return false;
            }
            // For backupPath "slot1.bak" this yields "slot1.bak.candidate." plus 32 hex digits,
            // which keeps concurrent attempts from sharing a staging file.
            string candidate = backupPath + ".candidate." + System.Guid.NewGuid().ToString("N");
            string previousCandidate = previousBackupPath + ".candidate." + System.Guid.NewGuid().ToString("N");
            string previousDigest = _storage.ComputeSha256(backupPath);
            // An existing backup counts as a previous generation only if it has a digest and
            // passes validation. A corrupt backup is therefore overwritten rather than rotated.
            bool hadPreviousBackup = previousDigest != "<missing>" && SafeValidate(backupPath, validate);
            bool previousPublished = false;
            try
            {
                string directory = System.IO.Path.GetDirectoryName(backupPath);
                if (!string.IsNullOrEmpty(directory))
                {
                    System.IO.Directory.CreateDirectory(directory);
                }

                // Overwrite is false, so a leftover file with the same candidate name makes the
                // copy throw instead of being reused.
                System.IO.File.Copy(livePath, candidate, false);
                var persist = _storage.PersistFile(candidate);
                if (!persist.Success)
                {
                    throw new System.IO.IOException("Backup candidate durability failed: " + persist.Error);
                }

                // The live digest is taken after the copy, so if the live file changes between
                // copy and hash, the comparison fails and nothing is published.
                string expectedDigest = _storage.ComputeSha256(livePath);
                if (!System.StringComparer.Ordinal.Equals(_storage.ComputeSha256(candidate), expectedDigest) || !validate(candidate))
                {
                    throw new System.IO.InvalidDataException("Backup candidate validation failed.");
                }

                if (hadPreviousBackup && _storage.Capabilities.SupportsAtomicReplace)
                {
                    // Moves the candidate onto backupPath and saves the old backup as
                    // previousBackupPath in one call. The final true ignores metadata merge
                    // errors.
                    System.IO.File.Replace(candidate, backupPath, previousBackupPath, true);
                    // In this branch hadPreviousBackup is already true, so the flag reduces to
                    // whether the rotated file still carries the digest recorded before
                    // publishing.
                    previousPublished = hadPreviousBackup && System.StringComparer.Ordinal.Equals(
                        _storage.ComputeSha256(previousBackupPath),
                        previousDigest);
                    if (hadPreviousBackup && !previousPublished)
                    {
                        throw new System.IO.InvalidDataException("Previous backup rotation digest failed.");
                    }
                }
                else if (_storage.FileExists(backupPath))
                {
                    // Two-step publish without atomic replace, or over a backup that failed validation.
                    // The previous generation is restored
                    // if the published copy fails its durability and validation pass.
                    if (hadPreviousBackup)
                    {
                        // The old backup is staged and checked against its recorded digest before
                        // previousBackupPath is overwritten. A bad copy therefore never replaces
                        // the existing older generation.
                        System.IO.File.Copy(backupPath, previousCandidate, false);
                        PersistAndValidate(
                            previousCandidate,
                            previousDigest,
                            validate,
                            "Previous backup candidate");
                        System.IO.File.Copy(previousCandidate, previousBackupPath, true);
                        PersistAndValidate(
                            previousBackupPath,
                            previousDigest,
                            validate,
                            "Previous backup");
                        // Set before backupPath is overwritten, so a failure in the next copy or
                        // in the final check triggers a rollback from the verified older
                        // generation.
                        previousPublished = true;
                    }

                    System.IO.File.Copy(candidate, backupPath, true);
                }
                else
                {
                    // With no backup present there is nothing to rotate, so the candidate is moved
                    // into place; the later delete of the candidate path then finds no file.
                    System.IO.File.Move(candidate, backupPath);
                }

                // Every branch ends here, and the published file must match the live digest
                // captured earlier, not the candidate's.
                PersistAndValidate(backupPath, expectedDigest, validate, "Published backup");

                return true;
            }
            catch (System.Exception ex)
            {
                error = ex.Message;
                // Rollback runs only after the older generation has been verified at
                // previousBackupPath, so a failed publish is never rolled back to an unchecked
                // copy.
                if (hadPreviousBackup && previousPublished && _storage.FileExists(previousBackupPath))
                {
                    TryRestorePreviousBackup(
                        previousBackupPath,
                        backupPath,
                        previousDigest,
                        validate);
                }

                return false;
            }
            finally
            {
                // Runs on success and failure alike; previousCandidate is removed even on paths
                // that never created it.
                _storage.DeleteFile(candidate);
                _storage.DeleteFile(previousCandidate);
            }
        }

        private void PersistAndValidate(
            string path,
            string expectedDigest,
            System.Func<string, bool> validate,
            string label)
        {
            // Checks run in order and short-circuit: flush, then digest, then caller validation.
            // The first failure throws with the label, and that message becomes the caller's
            // error.
            if (!_storage.PersistFile(path).Success ||
                !System.StringComparer.Ordinal.Equals(_storage.ComputeSha256(path), expectedDigest) ||
                !SafeValidate(path, validate))
            {
                throw new System.IO.InvalidDataException(label + " validation failed.");
            }
        }

        /// <summary>
        /// Tries to put the older generation back at backupPath, through the adapter's verified
        /// rollback when atomic replace is supported, or otherwise by copying and rechecking
        /// against its digest.
        /// </summary>
        private void TryRestorePreviousBackup(
            string previousBackupPath,
            string backupPath,
            string expectedDigest,
            System.Func<string, bool> validate)
        {
            try
            {
                if (_storage.Capabilities.SupportsAtomicReplace)
                {
                    _storage.RestoreVerifiedRollback(previousBackupPath, backupPath, expectedDigest);
                }
                else
                {
                    System.IO.File.Copy(previousBackupPath, backupPath, true);
                    PersistAndValidate(
                        backupPath,
                        expectedDigest,
                        validate,
                        "Restored previous backup");
                }
            }
            catch
            {
                // Preserve the original failure.
            }
        }

        private static bool SafeValidate(
            string path,
            System.Func<string, bool> validate)
        {
            // Any exception from the caller's validator counts as an invalid file instead of
            // escaping.
            try { return validate(path); }
            catch { return false; }
        }

        /// <summary>
        /// Result is Failed for a missing or invalid backup or for any exception; otherwise it is
        /// whatever the chosen restore path returns.
        /// </summary>
        public SlotTransactionResult RestoreVerifiedBackup(
            int slotIndex,
            string livePath,
            string backupPath,
            System.Func<string, bool> validate)
        {
            Es3SlotTransactionWriter writer;
            try
            {
                if (!_storage.FileExists(backupPath) || !SafeValidate(backupPath, validate))
                {
                    return new SlotTransactionResult
                    {
                        Status = SlotTransactionStatus.Failed,
                        Error = "Backup is missing or invalid.",
                    };
                }

                if (!_storage.Capabilities.TransactionWriterEnabled)
                {
                    return RestoreWithoutTransaction(slotIndex, livePath, backupPath, validate);
                }

                // The current live file is quarantined before the coordinator runs; its returned
                // location is not kept on this path.
                if (_storage.FileExists(livePath))
                {
                    _storage.Quarantine(livePath, "pre-backup-restore");
                }

                var writerSettings = new ES3Settings(livePath);
                // The writer is captured by the callbacks below, which read the transaction
                // sequence, stamp the marker and validate candidates.
                writer = new Es3SlotTransactionWriter(
                    writerSettings,
                    new SlotSnapshot { SlotIndex = slotIndex });
                var coordinator = new SlotTransactionCoordinator(_storage);
                return coordinator.Execute(
                    new SlotTransactionRequest
                    {
                        SlotIndex = slotIndex,
                        LivePath = livePath,
                        AllowProtectedSlotWrite = true,
                        ReadLiveTransactionSequence = path =>
                        {
                            // An unreadable sequence is reported as 0 rather than aborting the
                            // restore.
                            try { return writer.ReadTransactionSequence(path); }
                            catch { return 0L; }
                        },
                        WriteCandidate = (candidatePath, marker) =>
                        {
                            // The backup is copied first, and the writer then adds the transaction
                            // marker to that copy.
                            System.IO.File.Copy(backupPath, candidatePath, true);
                            writer.WriteCandidate(candidatePath, marker);
                        },
                        ValidateSlot = candidatePath =>
                            SafeValidate(candidatePath, validate) && writer.Validate(candidatePath),
                    });
            }
            catch (System.Exception ex)
            {
                return new SlotTransactionResult
                {
                    Status = SlotTransactionStatus.Failed,
                    Error = ex.Message,
                };
            }
        }

        private SlotTransactionResult RestoreWithoutTransaction(
            int slotIndex,
            string livePath,
            string backupPath,
            System.Func<string, bool> validate)
        {
            // The candidate sits next to the live file, named like "slot1.sav.backup-restore."
            // plus 32 hex digits.
            string candidate = livePath + ".backup-restore." + System.Guid.NewGuid().ToString("N");
            string previous = null;
            try
            {
                System.IO.File.Copy(backupPath, candidate, false);
                string backupDigest = _storage.ComputeSha256(backupPath);
                // The candidate is verified against the backup's digest before the live file is
                // touched, so a bad backup leaves the live slot as it was.
                PersistAndValidate(candidate, backupDigest, validate, "Backup restore candidate");
                if (_storage.FileExists(livePath))
                {
                    // The quarantine location is kept so the catch block can copy it back if the
                    // overwrite fails.
                    previous = _storage.Quarantine(livePath, "pre-backup-restore");
                }

                System.IO.File.Copy(candidate, livePath, true);
                PersistAndValidate(livePath, backupDigest, validate, "Restored live slot");
                // The slot's write guard is cleared only after the restored live file has passed
                // its checks.
                SlotWriteGuard.Clear(slotIndex);
                return new SlotTransactionResult { Status = SlotTransactionStatus.Committed };
            }
            catch (System.Exception ex)
            {
                // Only a quarantined copy that still exists is written back; if that copy fails
                // too, the original error is still returned.
                if (!string.IsNullOrEmpty(previous) && _storage.FileExists(previous))
                {
                    try
                    {
                        System.IO.File.Copy(previous, livePath, true);
                        _storage.PersistFile(livePath);
                    }
                    catch
                    {
                        // Best effort; the quarantined copy is kept.
                    }
                }

                return new SlotTransactionResult
                {
                    Status = SlotTransactionStatus.Failed,
                    Error = ex.Message,
                };
            }
            finally
            {
                // The staging copy is removed in every outcome; the live file and any quarantined
                // copy stay.
                _storage.DeleteFile(candidate);
            }
        }
    }
}
