/*
 * Keeps an append-only ledger of run revocations under one key in ES3's global settings storage.
 * Read loads and validates it; a missing file or key yields an empty readable ledger, and anything
 * else bad yields Corrupt or Unreadable. TryAppend reads, deduplicates, assigns the next revision
 * and saves, then confirms the record by persisting the file and reading back. Query returns the
 * highest-revision record for a slot and run. One static lock serializes reads and appends;
 * TryAppend re-enters it through Read, which C# monitors allow on the same thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;

namespace DALROVO
{
    /// <summary>
    /// One revocation entry, identified by slot, run and source transaction; TryAppend stamps
    /// CreatedBySaveSchema as 3 and the creation time in UTC ticks.
    /// </summary>
    [Serializable]
    public sealed class RunIntegrityRevocationRecord
    {
        public int SlotIndex;
        public string RunId;
        /// <summary>
        /// Counts up from 1 per slot and run pair, independent of other runs or slots.
        /// </summary>
        public int RevocationRevision;
        public RunIntegrityRevocationReason Reason;
        public string SourceTransactionId;
        public long SourceCommitSequence;
        public string SourceCommitHash;
        public long CreatedUtcTicks;
        public int CreatedBySaveSchema;
    }

    [Serializable]
    public sealed class RunIntegrityRevocationLedger
    {
        /// <summary>
        /// Read rejects any value other than 1 as Corrupt.
        /// </summary>
        public int SchemaVersion = 1;
        public List<RunIntegrityRevocationRecord> Records = new List<RunIntegrityRevocationRecord>();
    }

    public sealed class RunIntegrityLedgerReadResult
    {
        /// <summary>
        /// Ledger is set only when Status is Readable; Error is set only for Corrupt or Unreadable.
        /// </summary>
        public RunIntegrityLedgerReadStatus Status;
        public RunIntegrityRevocationLedger Ledger;
        public string Error;
        public bool IsReadable => Status == RunIntegrityLedgerReadStatus.Readable;
    }

    public sealed class RunIntegrityLedgerQueryResult
    {
        /// <summary>
        /// When false, Error holds the reason and IsRevoked is false only because no lookup
        /// happened, not because the run is clear.
        /// </summary>
        public bool IsReadable;
        public bool IsRevoked;
        /// <summary>
        /// Null when IsRevoked is false; otherwise the record with the highest revision for that
        /// slot and run.
        /// </summary>
        public RunIntegrityRevocationRecord LatestRecord;
        public string Error;
    }

    public static class RunIntegrityRevocationStore
    {
        internal const string LedgerRootKey = "RunIntegrityRevocationLedgerV1";
        private static readonly object Sync = new object();

        public static RunIntegrityLedgerReadResult Read()
        {
            lock (Sync)
            {
                try
                {
                    // An absent file or key is a normal first-use state, so it reads as an empty
                    // ledger, which Query reports as not revoked.
                    if (!ES3.FileExists(SaveUtilities.GlobalSettings)
                        || !ES3.KeyExists(LedgerRootKey, SaveUtilities.GlobalSettings))
                    {
                        return Readable(new RunIntegrityRevocationLedger());
                    }

                    var ledger = ES3Compat.Load<RunIntegrityRevocationLedger>(LedgerRootKey, null, SaveUtilities.GlobalSettings);
                    // Loaded but structurally invalid data is reported as Corrupt, distinct from
                    // Unreadable, which means loading threw.
                    if (ledger == null || ledger.SchemaVersion != 1 || ledger.Records == null)
                    {
                        return new RunIntegrityLedgerReadResult
                        {
                            Status = RunIntegrityLedgerReadStatus.Corrupt,
                            Error = "Revocation ledger root is invalid."
                        };
                    }

                    return Readable(ledger);
                }
                catch (Exception exception)
                {
                    // Any exception from the existence checks or load becomes Unreadable with its
                    // message, so callers never see the throw.
                    return new RunIntegrityLedgerReadResult
                    {
                        Status = RunIntegrityLedgerReadStatus.Unreadable,
                        Error = exception.Message
                    };
                }
            }
        }

        /// <summary>
        /// Returns true with the stored record on success, or false with record null and error set.
        /// Slot must be positive and runId and sourceTransactionId non-empty.
        /// </summary>
        public static bool TryAppend(
            int slotIndex,
            string runId,
            RunIntegrityRevocationReason reason,
            string sourceTransactionId,
            long sourceCommitSequence,
            string sourceCommitHash,
            out RunIntegrityRevocationRecord record,
            out string error)
        {
            record = null;
            error = null;
            if (slotIndex <= 0 || string.IsNullOrEmpty(runId) || string.IsNullOrEmpty(sourceTransactionId))
            {
                error = "Revocation identity is incomplete.";
                return false;
            }

            // Holding the lock across read, modify, save and verify keeps two appends from both
            // reading the same ledger and losing one record.
            lock (Sync)
            {
                RunIntegrityLedgerReadResult readResult = Read();
                if (!readResult.IsReadable)
                {
                    error = readResult.Error ?? readResult.Status.ToString();
                    return false;
                }

                // Retrying the same slot, run and transaction is idempotent: the existing record
                // is returned instead of a second one, but only after durability is re-checked.
                RunIntegrityRevocationRecord existing = readResult.Ledger.Records.FirstOrDefault(value =>
                    value.SlotIndex == slotIndex
                    && StringComparer.Ordinal.Equals(value.RunId, runId)
                    && StringComparer.Ordinal.Equals(value.SourceTransactionId, sourceTransactionId));
                if (existing != null)
                {
                    record = existing;
                    if (!TryVerifyDurableRecord(slotIndex, runId, sourceTransactionId, out error))
                    {
                        record = null;
                        return false;
                    }
                    return true;
                }

                // Example: records for this slot and run with revisions 1 and 2 give 3; with none,
                // DefaultIfEmpty(0) gives 1.
                int nextRevision = readResult.Ledger.Records
                    .Where(value => value.SlotIndex == slotIndex && StringComparer.Ordinal.Equals(value.RunId, runId))
                    .Select(value => value.RevocationRevision)
                    .DefaultIfEmpty(0)
                    .Max() + 1;
                record = new RunIntegrityRevocationRecord
                {
                    SlotIndex = slotIndex,
                    RunId = runId,
                    RevocationRevision = nextRevision,
                    Reason = reason,
                    SourceTransactionId = sourceTransactionId,
                    SourceCommitSequence = sourceCommitSequence,
                    SourceCommitHash = sourceCommitHash,
                    CreatedUtcTicks = DateTime.UtcNow.Ticks,
                    CreatedBySaveSchema = 3
                };
                readResult.Ledger.Records.Add(record);
                try
                {
                    // Saves the whole ledger list, including the new record; a failed readback is
                    // turned into an IOException so both failure paths share the catch below.
                    ES3.Save(LedgerRootKey, readResult.Ledger, SaveUtilities.GlobalSettings);
                    if (!TryVerifyDurableRecord(slotIndex, runId, sourceTransactionId, out string verificationError))
                    {
                        throw new IOException(verificationError);
                    }
                    return true;
                }
                catch (Exception exception)
                {
                    // On failure the record out value is cleared so callers can't mistake it for a
                    // stored one.
                    error = exception.Message;
                    record = null;
                    return false;
                }
            }
        }

        /// <summary>
        /// Does not lock itself; the read it depends on is serialized inside Read.
        /// </summary>
        public static RunIntegrityLedgerQueryResult Query(int slotIndex, string runId)
        {
            RunIntegrityLedgerReadResult readResult = Read();
            if (!readResult.IsReadable)
            {
                return new RunIntegrityLedgerQueryResult
                {
                    IsReadable = false,
                    Error = readResult.Error ?? readResult.Status.ToString()
                };
            }

            RunIntegrityRevocationRecord record = readResult.Ledger.Records
                .Where(value => value.SlotIndex == slotIndex && StringComparer.Ordinal.Equals(value.RunId, runId))
                .OrderByDescending(value => value.RevocationRevision)
                .FirstOrDefault();
            return new RunIntegrityLedgerQueryResult
            {
                IsReadable = true,
                IsRevoked = record != null,
                LatestRecord = record
            };
        }

        /// <summary>
        /// For file storage, asks the slot adapter to persist the settings file before re-reading.
        /// The record counts as durable only if a fresh Read finds a record matching slot, run and
        /// transaction.
        /// </summary>
        private static bool TryVerifyDurableRecord(int slotIndex, string runId, string sourceTransactionId, out string error)
        {
            error = null;
            if (SaveUtilities.GlobalSettings.location == ES3.Location.File)
            {
                var store = new FileSlotStorageAdapter();
                SlotStorageOperationResult barrier = store.PersistFile(SaveUtilities.GlobalSettings.FullPath);
                if (!barrier.Success)
                {
                    error = "Ledger durability barrier failed: " + barrier.Error;
                    return false;
                }
            }
            // Reads back from storage rather than trusting the in-memory list that was just saved.
            RunIntegrityLedgerReadResult result = Read();
            if (result.IsReadable
                && result.Ledger.Records.Any(value =>
                    value.SlotIndex == slotIndex
                    && StringComparer.Ordinal.Equals(value.RunId, runId)
                    && StringComparer.Ordinal.Equals(value.SourceTransactionId, sourceTransactionId)))
            {
                return true;
            }
            error = "Ledger readback did not contain the appended record.";
            return false;
        }

        private static RunIntegrityLedgerReadResult Readable(RunIntegrityRevocationLedger ledger)
        {
            return new RunIntegrityLedgerReadResult
            {
                Status = RunIntegrityLedgerReadStatus.Readable,
                Ledger = ledger
            };
        }
    }

    /// <summary>
    /// Pass-through to the store's Query, with the same result and error behaviour.
    /// </summary>
    public static class RunIntegrityRevocationGate
    {
        public static RunIntegrityLedgerQueryResult Query(int slotIndex, string runId)
        {
            return RunIntegrityRevocationStore.Query(slotIndex, runId);
        }
    }

    public sealed class RunMigrationResult
    {
        public bool Success;
        public RunMigrationKind Kind;
        public DALROVO.Utilities.BlueprintV2.LegacyRunPrefix Prefix;
        public DALROVO.Utilities.BlueprintV2.BlueprintGenerationResult Generation;
        public RunCommitManifest CommitManifest;
        public string Error;
    }
}
