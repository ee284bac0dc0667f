/*
 * Classifies one save slot into a SaveHealthReport holding a status, reasons and a recommendation.
 * Analyze works through the stages in order: transaction journal, live file presence, schema
 * version, pending transaction evidence, active LevelSave, run commit recovery and integrity
 * ledger. A stage that finds a blocking problem returns the report early with a read-only or
 * corrupt status. A report whose Status is still Empty after all stages is marked healthy. The
 * private helpers gather transaction evidence: sibling candidate and rollback files, their digests
 * and readability, and the live file's transaction marker.
 */
using System;
using System.IO;
using System.Linq;

namespace DALROVO
{
    public sealed class SlotSaveHealthAnalyzer
    {
        /// <summary>
        /// Adapter for the digests, artifact enumeration and existence checks that feed the report.
        /// </summary>
        private readonly ISlotStorageAdapter _storage;

        public SlotSaveHealthAnalyzer(ISlotStorageAdapter storage)
        {
            _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        }

        /// <summary>
        /// Stages after the journal set Status only when they find a problem. The last step
        /// upgrades a Status still equal to Empty to a healthy value.
        /// </summary>
        public SaveHealthReport Analyze(
            int slotIndex,
            string livePath,
            ES3Settings templateSettings,
            string preferredLevelSaveKey = null)
        {
            // The digest and artifact count are taken once here and reused later as transaction
            // evidence.
            var report = new SaveHealthReport
            {
                SlotIndex = slotIndex,
                LiveSha256 = _storage.ComputeSha256(livePath),
                ArtifactCount = _storage.EnumerateTransactionArtifacts(livePath).Count
            };
            SlotTransactionJournal journal;
            try
            {
                // A missing journal gives state None. A journal that cannot be read stops the
                // analysis as ambiguous.
                journal = new SlotTransactionJournalStore(livePath, _storage).Read();
                report.JournalState = journal?.State ?? SlotTransactionState.None;
                report.TransactionId = journal?.TransactionId;
            }
            catch (Exception ex)
            {
                report.Status = SlotSaveHealthStatus.ReadOnlyAmbiguous;
                report.Reasons.Add("Transaction journal is unreadable: " + ex.Message);
                report.Recommendation = "export evidence; do not overwrite";
                return report;
            }

            // With no live file, no artifacts means an empty slot, while leftover artifacts mean a
            // write may have been interrupted, so the slot is reported as ambiguous.
            if (!_storage.FileExists(livePath))
            {
                report.Status = report.ArtifactCount == 0
                    ? SlotSaveHealthStatus.Empty
                    : SlotSaveHealthStatus.ReadOnlyAmbiguous;
                report.Recommendation = report.ArtifactCount == 0
                    ? "none"
                    : "recover transaction evidence before writing";
                return report;
            }

            try
            {
                var settings = new ES3Settings(livePath, templateSettings);
                string[] keys = ES3.GetKeys(settings) ?? Array.Empty<string>();
                // When the key is absent, the report keeps the SaveSchemaVersion it already held,
                // and that value is what gets classified.
                if (ES3.KeyExists("SaveSchemaVersion", settings))
                {
                    report.SaveSchemaVersion = ES3Compat.Load<int>("SaveSchemaVersion", 0, settings);
                }
                report.SchemaDisposition = SaveSchemaContracts.ClassifySlotSchema(report.SaveSchemaVersion);
                // A newer schema makes the slot read-only and an invalid one marks it corrupt; in
                // both cases nothing further is checked.
                if (report.SchemaDisposition == SaveSchemaDisposition.FutureReadOnly)
                {
                    report.Status = SlotSaveHealthStatus.ReadOnlyFutureSchema;
                    report.Reasons.Add("SaveSchemaVersion is newer than this build supports.");
                    report.Recommendation = "open with a newer build or export evidence";
                    return report;
                }
                if (report.SchemaDisposition == SaveSchemaDisposition.Invalid)
                {
                    report.Status = SlotSaveHealthStatus.Corrupt;
                    report.Reasons.Add("SaveSchemaVersion is invalid.");
                    report.Recommendation = "repair dry-run";
                    return report;
                }

                // Pending transaction evidence the resolver cannot settle makes the slot read-only
                // before the LevelSave is even loaded.
                var decision = AnalyzeTransaction(slotIndex, livePath, settings, journal, report);
                if (decision.Action == SlotRecoveryAction.ProtectReadOnly)
                {
                    report.Status = SlotSaveHealthStatus.ReadOnlyAmbiguous;
                    report.Reasons.Add(decision.Reason);
                    report.Recommendation = "recover transaction evidence before continuing; preserve the source";
                    return report;
                }

                var level = LoadActiveLevelSave(keys, settings, preferredLevelSaveKey);
                report.RunId = level?.generationDescriptor?.RunId;
                if (!string.IsNullOrEmpty(report.RunId))
                {
                    // Recovery is asked to match the LevelSave's commit header; a missing header
                    // is passed as sequence 0 with a null hash.
                    var recovery = RunCheckpointCommitCoordinator.Recover(
                        new SaveUtilities.Es3RunCommitStore(settings),
                        report.RunId,
                        level!.runCommitHeader?.CommitSequence ?? 0L,
                        level.runCommitHeader?.RunCommitHash);
                    report.RunRecoveryKind = recovery.Kind;
                    report.RunRecoveryFailure = recovery.FailureReason;
                    report.RequiresIntegrityDowngrade = recovery.RequiresIntegrityDowngrade;
                    // BP2 here means a descriptor with an Identity and a saveRunMode of Basic or
                    // WeeklyChallenge.
                    bool bp2 = level.generationDescriptor?.Identity != null
                        && level.saveRunMode is GameRunMode.Basic or GameRunMode.WeeklyChallenge;

                    // When a manifest was selected, its sequence and hash prefix are recorded.
                    // Status changes only when a BP2 run had to fall back to an earlier Complete
                    // commit that requires a downgrade.
                    if (recovery.Manifest != null)
                    {
                        report.SelectedCommitSequence = recovery.Manifest.CommitSequence;
                        report.SelectedCommitHashPrefix = Prefix(recovery.Manifest.RunCommitHash);
                        if (bp2
                            && recovery.Kind == RunRecoveryKind.PreviousCompleteAndRevoke
                            && recovery.RequiresIntegrityDowngrade)
                        {
                            report.Status = SlotSaveHealthStatus.RepairableNonCompetitive;
                            report.Reasons.Add(
                                "The active BP2 commit header does not identify the selected valid Complete generation.");
                            report.Recommendation = "preserve the source and build a noncompetitive salvage generation";
                        }
                    }
                    else if (bp2 && recovery.FailureReason == RunRecoveryFailureReason.NoCompleteCommit)
                    {
                        // This is the case DryRunStandard accepts: the BP2 LevelSave is readable
                        // but no Complete commit exists.
                        report.Status = SlotSaveHealthStatus.RepairableNonCompetitive;
                        report.Reasons.Add("A readable BP2 LevelSave exists without a valid Complete commit.");
                        report.Recommendation = "run repair dry-run, then explicit apply";
                    }
                    else if (recovery.FailureReason == RunRecoveryFailureReason.FutureSchema)
                    {
                        report.Status = SlotSaveHealthStatus.ReadOnlyFutureSchema;
                        report.Reasons.Add(recovery.Error ?? "Run manifest schema is newer than this build supports.");
                        report.Recommendation = "open with a newer build or export evidence";
                    }
                    else if (recovery.FailureReason != RunRecoveryFailureReason.None)
                    {
                        // Any other recovery failure, whether on a BP2 save or not, is reported as
                        // ambiguous.
                        report.Status = SlotSaveHealthStatus.ReadOnlyAmbiguous;
                        report.Reasons.Add(recovery.Error ?? "Run commit evidence is ambiguous.");
                        report.Recommendation = "export evidence; do not overwrite";
                    }

                    // The ledger is consulted for every run id, whatever status recovery produced.
                    var ledger = RunIntegrityRevocationStore.Query(slotIndex, report.RunId);
                    report.LedgerReadable = ledger.IsReadable;
                    report.RunRevoked = ledger.IsRevoked;
                    if (!ledger.IsReadable)
                    {
                        report.Reasons.Add("Integrity ledger is unreadable; competitive actions fail closed.");
                    }
                }
                else
                {
                    // Without a run id there is no ledger entry to consult, so the ledger counts
                    // as readable.
                    report.LedgerReadable = true;
                }

                if (report.Status == SlotSaveHealthStatus.Empty)
                {
                    // A legacy schema gives HealthyLegacy; every other supported schema gives
                    // HealthyTransactional.
                    report.Status = report.SchemaDisposition == SaveSchemaDisposition.Legacy
                        ? SlotSaveHealthStatus.HealthyLegacy
                        : SlotSaveHealthStatus.HealthyTransactional;
                    report.Recommendation = "none";
                }
                return report;
            }
            catch (Exception ex)
            {
                // Any exception while parsing the live file or its run data marks the slot
                // corrupt.
                report.Status = SlotSaveHealthStatus.Corrupt;
                report.Reasons.Add(ex.Message);
                report.Recommendation = "restore verified backup or export evidence";
                return report;
            }
        }

        /// <summary>
        /// Gathers journal, artifact, digest and marker evidence and lets
        /// SlotTransactionRecoveryResolver choose the action. Any exception, including a journal
        /// for another slot or an unsafe sibling name, becomes ProtectReadOnly with the exception
        /// message as its reason.
        /// </summary>
        private SlotRecoveryDecision AnalyzeTransaction(
            int slotIndex,
            string livePath,
            ES3Settings settings,
            SlotTransactionJournal journal,
            SaveHealthReport report)
        {
            try
            {
                if (journal != null && journal.SlotIndex != slotIndex)
                {
                    throw new InvalidDataException(
                        $"Transaction journal belongs to Slot {journal.SlotIndex}, not Slot {slotIndex}.");
                }
                // A journal without file names, or no journal at all, gives null paths; those feed
                // the digest and readability checks below as absent files.
                string candidatePath = ResolveDiagnosticSibling(livePath, journal?.CandidateFileName);
                string rollbackPath = ResolveDiagnosticSibling(livePath, journal?.RollbackFileName);
                SlotTransactionMarker liveMarker = null;
                try
                {
                    // A marker that cannot be read is treated as absent and left null, without
                    // failing the analysis.
                    liveMarker = new Es3SlotTransactionWriter(settings, new SlotSnapshot()).ReadTransactionMarker(livePath);
                }
                catch { }
                // LiveValid is true because the caller has already parsed the live file's schema.
                // Artifacts count as unjournaled only when no journal exists.
                var evidence = new SlotRecoveryEvidence
                {
                    Journal = journal,
                    HasUnjournaledArtifacts = journal == null && report.ArtifactCount > 0,
                    LiveSha256 = report.LiveSha256,
                    CandidateSha256 = _storage.ComputeSha256(candidatePath),
                    RollbackSha256 = _storage.ComputeSha256(rollbackPath),
                    LiveTransactionMarker = liveMarker,
                    LiveValid = true,
                    CandidateValid = IsReadableDiagnosticSlot(candidatePath, settings),
                    RollbackValid = IsReadableDiagnosticSlot(rollbackPath, settings)
                };
                return SlotTransactionRecoveryResolver.Resolve(evidence);
            }
            catch (Exception ex)
            {
                return new SlotRecoveryDecision
                {
                    Action = SlotRecoveryAction.ProtectReadOnly,
                    Reason = ex.Message
                };
            }
        }

        /// <summary>
        /// Returns false for a missing or unparsable file. A file without SaveSchemaVersion counts
        /// as readable; otherwise its schema must classify as Supported.
        /// </summary>
        private bool IsReadableDiagnosticSlot(string path, ES3Settings template)
        {
            if (!_storage.FileExists(path))
            {
                return false;
            }
            try
            {
                var settings = new ES3Settings(path, template);
                // Listing the keys forces the file to be parsed, so a corrupt file throws here and
                // returns false.
                ES3.GetKeys(settings);
                return !ES3.KeyExists("SaveSchemaVersion", settings)
                    || SaveSchemaContracts.ClassifySlotSchema(
                           ES3Compat.Load<int>("SaveSchemaVersion", 0, settings))
                       == SaveSchemaDisposition.Supported;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns null for an empty name. A rooted name, or one containing either slash, throws,
        /// so for example "../x" is rejected and the journal cannot point outside the slot's
        /// directory.
        /// </summary>
        private static string ResolveDiagnosticSibling(string livePath, string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return null;
            }
            if (Path.IsPathRooted(fileName)
                || fileName.IndexOfAny(new[] { '/', '\\' }) >= 0)
            {
                throw new InvalidDataException(
                    "Transaction evidence must stay beside its live slot.");
            }
            return SlotTransactionPaths.ResolveSibling(livePath, fileName);
        }

        /// <summary>
        /// Tries the preferred key, then the three standard LevelSave keys, loading the first one
        /// present. Empty and duplicate candidates are dropped, so a preferred key equal to a
        /// standard key is checked only once. Returns null if none is present.
        /// </summary>
        private static LevelSaveData LoadActiveLevelSave(string[] keys, ES3Settings settings, string preferredLevelSaveKey)
        {
            foreach (string candidate in new[]
                     {
                         preferredLevelSaveKey,
                         SaveUtilities.LevelSaveKeyEndlessNew,
                         SaveUtilities.LevelSaveKey,
                         SaveUtilities.LevelSaveKeyEndless
                     }.Where(static value => !string.IsNullOrEmpty(value)).Distinct(StringComparer.Ordinal))
            {
                if (keys.Contains(candidate, StringComparer.Ordinal))
                {
                    return ES3Compat.Load<LevelSaveData>(candidate, null!, settings);
                }
            }
            return null;
        }

        private static string Prefix(string value)
        {
            // Keeps at most the first 12 characters; a shorter value, such as 8 characters, is
            // returned whole, and an empty or null value gives null.
            return string.IsNullOrEmpty(value) ? null : value[..Math.Min(12, value.Length)];
        }
    }
}
