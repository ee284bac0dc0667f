/*
 * Decides whether a slot's stored level save must be sent back to the hub, and if so rewrites the
 * slot as one transaction. The rewrite holds a fresh hub level save, the resource dictionary
 * filtered to meta types, and deletions for fixed run keys plus every session-prefixed key. Before
 * writing, it copies the live file into a unique evidence folder, persists the copy and checks by
 * SHA-256 that the copy and the live file still match the digest taken first. The coordinator's
 * read callback refuses a live file whose digest has changed, and its validator reloads the
 * candidate and checks it against the expected hub state. Failures come back as a result carrying
 * an Error, not as exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DALROVO.Utilities.BlueprintV2;

namespace DALROVO
{
    /// <summary>
    /// Stages a clean hub aggregate and its committed meta ledger as one slot
    /// transaction after staging an immutable recovery-evidence copy.
    /// </summary>
    public sealed class RunToHubRecoveryService
    {
        /// <summary>
        /// Permanent keys deleted on every repair; they are merged with the session keys found in
        /// the slot, then sorted ordinally and deduplicated.
        /// </summary>
        private static readonly string[] RunPermanentKeysToClear =
        {
            SaveUtilities.CardKey,
            SaveUtilities.StatForgeKey,
            SaveUtilities.WeaponKey,
            SaveUtilities.RelicKey,
            "__RUN_PROJECTION_OWNERSHIP_V1"
        };

        /// <summary>
        /// Marks session-scope store keys; it decides the scope of each deletion entry and is
        /// stripped to form its logical key.
        /// </summary>
        private const string SessionStorePrefix = "__S__:";
        /// <summary>
        /// When this key is absent the slot counts as writable.
        /// </summary>
        private const string SchemaVersionKey = "SaveSchemaVersion";

        private readonly FileSlotStorageAdapter _storage;

        public RunToHubRecoveryService(FileSlotStorageAdapter storage)
        {
            _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        }

        public RunToHubRecoveryResult Recover(
            int slotIndex,
            string livePath,
            ES3Settings templateSettings,
            string levelSaveKey,
            string baseRoomName,
            string rememberedHubRoomName,
            bool activeWeeklyCycleReady = false,
            string activeWeeklyBoardKey = null,
            SelectedWeeklyRuleSet activeWeeklyRules = null,
            bool weeklyTowerRun = false)
        {
            // The result starts as Failed, so every early return that only sets Error reports
            // failure; only the success path sets Repaired.
            var result = new RunToHubRecoveryResult { Status = RunToHubRecoveryStatus.Failed };
            try
            {
                // Zero and negative indices are rejected; like the other argument checks, the
                // exception ends up in the result's Error through the catch below.
                if (slotIndex <= 0) throw new ArgumentOutOfRangeException(nameof(slotIndex));
                if (string.IsNullOrEmpty(livePath)) throw new ArgumentException("Live slot path is required.", nameof(livePath));
                if (templateSettings == null) throw new ArgumentNullException(nameof(templateSettings));
                if (string.IsNullOrEmpty(levelSaveKey)) throw new ArgumentException("Level save key is required.", nameof(levelSaveKey));

                // Binds the template's options to the live file path.
                var settings = new ES3Settings(livePath, templateSettings);
                // A missing file or level key means there is nothing to repair, so this reports
                // NotRequired rather than Failed.
                if (!ES3.FileExists(settings) || !ES3.KeyExists(levelSaveKey, settings))
                {
                    result.Status = RunToHubRecoveryStatus.NotRequired;
                    return result;
                }

                // The loaded save is put on the result even when no repair follows; a null load is
                // classified as None.
                var save = ES3Compat.Load<LevelSaveData>(levelSaveKey, null, settings);
                result.LevelSave = save;
                var trigger = ClassifyRecovery(
                    save,
                    baseRoomName,
                    rememberedHubRoomName,
                    activeWeeklyCycleReady,
                    activeWeeklyBoardKey,
                    activeWeeklyRules,
                    weeklyTowerRun);
                result.Trigger = trigger;
                if (trigger == RunToHubRecoveryTrigger.None)
                {
                    result.Status = RunToHubRecoveryStatus.NotRequired;
                    return result;
                }

                // The write guard and schema check run only after classification, so a protected
                // slot that needs no repair still reports NotRequired.
                if (!SlotWriteGuard.IsWriteAllowed(slotIndex))
                {
                    result.Error = "The slot is protected read-only.";
                    return result;
                }

                if (!HasWritableSchema(settings, out var schemaError))
                {
                    result.Error = schemaError;
                    return result;
                }

                // The remembered hub room wins when set; for example an empty remembered name with
                // base "Hub" gives "Hub".
                var hubRoomName = !string.IsNullOrEmpty(rememberedHubRoomName) ? rememberedHubRoomName : baseRoomName;
                if (string.IsNullOrEmpty(hubRoomName))
                {
                    result.Error = "No valid hub room is available for recovery.";
                    return result;
                }

                // The key list is read before anything is written; session keys to delete are
                // chosen from it, and null is treated as empty.
                var storeKeys = ES3.GetKeys(settings) ?? Array.Empty<string>();
                var preservedResources = ES3Compat.Load<Dictionary<global::ResourceType, int>>(
                    SaveUtilities.ResourcesKey,
                    new Dictionary<global::ResourceType, int>(),
                    settings) ?? new Dictionary<global::ResourceType, int>();
                // Non-meta resource types are dropped; the validator later requires the written
                // dictionary to equal this filtered one exactly.
                preservedResources = preservedResources
                    .Where(pair => pair.Key.IsMeta())
                    .ToDictionary(pair => pair.Key, pair => pair.Value);

                var repairedSave = HubNavigationService.CreateHubLevelSave(hubRoomName);
                // Only an interrupted weekly tower run sets this flag on the new hub save.
                repairedSave.saveWeeklyTower = trigger == RunToHubRecoveryTrigger.WeeklyTowerInterrupted;
                var entries = new List<SlotSnapshotEntry>
                {
                    new SlotSnapshotEntry
                    {
                        LogicalKey = levelSaveKey,
                        StoreKey = levelSaveKey,
                        Scope = SaveUtilities.SaveScope.Permanent,
                        Value = repairedSave
                    },
                    new SlotSnapshotEntry
                    {
                        LogicalKey = SaveUtilities.ResourcesKey,
                        StoreKey = SaveUtilities.ResourcesKey,
                        Scope = SaveUtilities.SaveScope.Permanent,
                        Value = preservedResources
                    }
                };
                // Duplicates between the fixed keys and the slot's keys are removed, and ordinal
                // sorting gives a stable order for the same inputs.
                var clearedStoreKeys = RunPermanentKeysToClear
                    .Concat(storeKeys.Where(key => key.StartsWith(SessionStorePrefix, StringComparison.Ordinal)))
                    .OrderBy(key => key, StringComparer.Ordinal)
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
                // Each cleared key becomes a Delete entry, for example "__S__:Foo" gives logical
                // key "Foo" with Session scope, and an unprefixed key stays Permanent.
                entries.AddRange(clearedStoreKeys.Select(storeKey => new SlotSnapshotEntry
                {
                    LogicalKey = ToLogicalKey(storeKey),
                    StoreKey = storeKey,
                    Scope = storeKey.StartsWith(SessionStorePrefix, StringComparison.Ordinal)
                        ? SaveUtilities.SaveScope.Session
                        : SaveUtilities.SaveScope.Permanent,
                    Delete = true
                }));

                var sourceSha256 = _storage.ComputeSha256(livePath);
                if (!TryArchiveEvidence(
                        slotIndex,
                        livePath,
                        sourceSha256,
                        trigger,
                        out var evidenceDirectory,
                        out var evidenceError))
                {
                    result.Error = evidenceError;
                    return result;
                }

                if (!StringComparer.Ordinal.Equals(_storage.ComputeSha256(livePath), sourceSha256))
                {
                    result.Error = "The live slot changed while recovery evidence was archived.";
                    return result;
                }

                // Captures the repair entries into the snapshot that the writer stages as the
                // candidate.
                var snapshot = SlotSnapshotBuilder.Capture(slotIndex, entries);
                var writer = new Es3SlotTransactionWriter(templateSettings, snapshot);
                // A writer with an empty snapshot, used only to read the live file's transaction
                // sequence.
                var markerReader = new Es3SlotTransactionWriter(templateSettings, new SlotSnapshot());
                var transaction = new SlotTransactionCoordinator(_storage).Execute(new SlotTransactionRequest
                {
                    SlotIndex = slotIndex,
                    LivePath = livePath,
                    ReadLiveTransactionSequence = path =>
                    {
                        // Rechecks the digest at the moment the coordinator reads the live file
                        // and throws instead of returning a sequence if the file has changed.
                        if (!StringComparer.Ordinal.Equals(_storage.ComputeSha256(path), sourceSha256))
                            throw new IOException("The live slot changed before hub recovery commit.");
                        return markerReader.ReadTransactionSequence(path);
                    },
                    WriteCandidate = writer.WriteCandidate,
                    ValidateSlot = path => writer.Validate(path) &&
                        ValidateRecoveredSlot(path, templateSettings, levelSaveKey, repairedSave, preservedResources, clearedStoreKeys)
                });
                // Transaction and evidence folder are recorded before the success check, so a
                // failed commit still points to the archived copy.
                result.Transaction = transaction;
                result.EvidenceDirectory = evidenceDirectory;
                result.Error = transaction.Error;
                if (!transaction.Success) return result;

                result.Status = RunToHubRecoveryStatus.Repaired;
                // On success the reported LevelSave switches from the loaded save to the repaired
                // one.
                result.LevelSave = repairedSave;
                result.PreservedResources = preservedResources;
                result.ClearedStoreKeys = clearedStoreKeys;
                return result;
            }
            catch (Exception ex)
            {
                // Any exception, including the argument checks above, leaves Status as Failed with
                // the message as Error.
                result.Error = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Checks run in order: null gives None, a weekly save during a weekly tower run gives
        /// WeeklyTowerInterrupted, and a Training save sitting in the base or remembered hub room
        /// gives TrainingStateInHub. A weekly save with no migration under way gives
        /// LegacyWeeklyUnsupported if it reads as Legacy, or as Bp2 bound to a different board or
        /// rules than the active cycle; everything else gives None.
        /// </summary>
        internal static RunToHubRecoveryTrigger ClassifyRecovery(
            LevelSaveData save,
            string baseRoomName,
            string rememberedHubRoomName,
            bool activeWeeklyCycleReady = false,
            string activeWeeklyBoardKey = null,
            SelectedWeeklyRuleSet activeWeeklyRules = null,
            bool weeklyTowerRun = false)
        {
            if (save == null) return RunToHubRecoveryTrigger.None;
            if (weeklyTowerRun && save.saveRunMode == DALROVO.GameRunMode.WeeklyChallenge)
                return RunToHubRecoveryTrigger.WeeklyTowerInterrupted;
            // A Training save in a non-hub room falls through, and the weekly checks below do not
            // apply to it, so it ends as None.
            if (save.saveRunMode == DALROVO.GameRunMode.Training)
            {
                if (IsSameRoom(save.saveRoomName, baseRoomName) || IsSameRoom(save.saveRoomName, rememberedHubRoomName))
                    return RunToHubRecoveryTrigger.TrainingStateInHub;
            }

            // A migration state whose phase is anything other than None blocks the weekly recovery
            // below.
            var noAuthoritativeMigration = save.migrationState == null ||
                save.migrationState.Phase == RunMigrationPhase.None;
            var read = BlueprintSaveCompatibility.Read(save);
            if (save.saveRunMode == DALROVO.GameRunMode.WeeklyChallenge && noAuthoritativeMigration)
            {
                // A Bp2 mismatch counts only when the active cycle is fully known: ready, a
                // non-empty board key, and rules that are present and valid.
                var unsupportedBp2Weekly = read.Kind == BlueprintSaveReadKind.Bp2 &&
                    activeWeeklyCycleReady &&
                    !string.IsNullOrEmpty(activeWeeklyBoardKey) &&
                    activeWeeklyRules != null &&
                    activeWeeklyRules.Validate(out _) &&
                    IsUnsupportedBp2Weekly(save, activeWeeklyBoardKey, activeWeeklyRules);
                if (read.Kind == BlueprintSaveReadKind.Legacy || unsupportedBp2Weekly)
                    return RunToHubRecoveryTrigger.LegacyWeeklyUnsupported;
            }

            return RunToHubRecoveryTrigger.None;
        }

        private static bool IsUnsupportedBp2Weekly(
            LevelSaveData save,
            string activeWeeklyBoardKey,
            SelectedWeeklyRuleSet activeWeeklyRules)
        {
            // A save whose descriptor is null or not weekly, has no board key, or has missing or
            // invalid rules is never flagged here.
            if (save.generationDescriptor?.RunMode != DALROVO.GameRunMode.WeeklyChallenge ||
                string.IsNullOrEmpty(save.generationDescriptor.CompetitiveBoardKey) ||
                save.selectedWeeklyRules == null || !save.selectedWeeklyRules.Validate(out _)) return false;
            // Either an ordinal board-key difference or a difference in rule content is enough to
            // flag the save.
            return !StringComparer.Ordinal.Equals(save.generationDescriptor.CompetitiveBoardKey, activeWeeklyBoardKey) ||
                   !SelectedWeeklyRuleSet.ContentEquals(save.selectedWeeklyRules, activeWeeklyRules);
        }

        private static bool HasWritableSchema(ES3Settings settings, out string error)
        {
            error = null;
            if (!ES3.KeyExists(SchemaVersionKey, settings)) return true;
            // A stored version is classified; any disposition other than Supported blocks the
            // write and is named in the error.
            var disposition = SaveSchemaContracts.ClassifySlotSchema(
                ES3Compat.Load<int>(SchemaVersionKey, 0, settings));
            if (disposition == SaveSchemaDisposition.Supported) return true;
            error = $"Slot schema disposition is {disposition}.";
            return false;
        }

        private bool TryArchiveEvidence(
            int slotIndex,
            string livePath,
            string expectedSha256,
            RunToHubRecoveryTrigger trigger,
            out string evidenceDirectory,
            out string error)
        {
            evidenceDirectory = null;
            error = null;
            try
            {
                // Evidence goes to a SaveRecovery folder next to the live file.
                var root = Path.Combine(Path.GetDirectoryName(livePath) ?? string.Empty, "SaveRecovery");
                // Any trigger not listed here, including TrainingStateInHub, is filed under
                // TrainingHubRecovery.
                var exactKind = trigger switch
                {
                    RunToHubRecoveryTrigger.LegacyWeeklyUnsupported => "LegacyWeeklyRecovery",
                    RunToHubRecoveryTrigger.WeeklyTowerInterrupted => "WeeklyTowerRetry",
                    _ => "TrainingHubRecovery"
                };
                // A UTC timestamp plus a GUID without hyphens keeps the folder unique even for
                // repeated recoveries in the same millisecond.
                evidenceDirectory = Path.Combine(
                    root,
                    $"Slot_{slotIndex}_{exactKind}_" +
                    $"{DateTime.UtcNow:yyyyMMddTHHmmssfffZ}_{Guid.NewGuid():N}");
                Directory.CreateDirectory(evidenceDirectory);
                var stagingPath = Path.Combine(evidenceDirectory, Path.GetFileName(livePath));
                // Copies without overwrite into the new folder, keeping the live file's name.
                File.Copy(livePath, stagingPath, false);
                // The copy is persisted before its digest is checked, and a failed persist aborts
                // the archive.
                var durability = _storage.PersistFile(stagingPath);
                if (!durability.Success)
                    throw new IOException("Recovery evidence durability barrier failed: " + durability.Error);
                // Both the copy and the live file must still match the first digest, so a write to
                // the live file during copying is caught.
                if (!StringComparer.Ordinal.Equals(_storage.ComputeSha256(stagingPath), expectedSha256) ||
                    !StringComparer.Ordinal.Equals(_storage.ComputeSha256(livePath), expectedSha256))
                    throw new IOException("Recovery evidence digest verification failed.");
                return true;
            }
            catch (Exception ex)
            {
                // Every failure, including IO exceptions thrown above, becomes a prefixed message
                // and a false return.
                error = "Run-to-hub recovery evidence archive failed: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Reloads the candidate and requires the hub shape: the expected room, level 2, Training
        /// mode, an empty seed, zero room counts, and door and variant collections that are present
        /// and empty (a null collection fails, since null is not 0). Resources must equal the
        /// expected set and hold only meta types, and every cleared key must be gone. Any exception
        /// counts as invalid.
        /// </summary>
        private static bool ValidateRecoveredSlot(
            string path,
            ES3Settings templateSettings,
            string levelSaveKey,
            LevelSaveData expectedSave,
            IReadOnlyDictionary<global::ResourceType, int> expectedResources,
            IReadOnlyCollection<string> clearedStoreKeys)
        {
            try
            {
                var settings = new ES3Settings(path, templateSettings);
                var savedLevel = ES3Compat.Load<LevelSaveData>(levelSaveKey, null, settings);
                if (savedLevel == null ||
                    !IsSameRoom(savedLevel.saveRoomName, expectedSave.saveRoomName) ||
                    savedLevel.saveLevel != 2 ||
                    savedLevel.saveRunMode != DALROVO.GameRunMode.Training ||
                    !string.IsNullOrEmpty(savedLevel.saveSeed) ||
                    savedLevel.saveLevelRoomCount != 0 ||
                    savedLevel.saveTotalRoomCount != 0 ||
                    savedLevel.saveSelectedDoors?.Count != 0 ||
                    savedLevel.saveVariantChoices?.Count != 0) return false;
                var resources = ES3Compat.Load<Dictionary<global::ResourceType, int>>(
                    SaveUtilities.ResourcesKey,
                    new Dictionary<global::ResourceType, int>(),
                    settings);
                if (resources == null || resources.Count != expectedResources.Count ||
                    expectedResources.Any(pair => !resources.TryGetValue(pair.Key, out var value) || value != pair.Value) ||
                    resources.Keys.Any(type => !type.IsMeta())) return false;
                return clearedStoreKeys.All(key => !ES3.KeyExists(key, settings));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Null or empty names never match, so a save without a room name never counts as being in
        /// the hub.
        /// </summary>
        private static bool IsSameRoom(string left, string right)
        {
            return !string.IsNullOrEmpty(left) &&
                   !string.IsNullOrEmpty(right) &&
                   StringComparer.Ordinal.Equals(left, right);
        }

        /// <summary>
        /// For example "__S__:X" maps to "X"; keys without the prefix are returned unchanged.
        /// </summary>
        private static string ToLogicalKey(string storeKey)
        {
            return storeKey.StartsWith(SessionStorePrefix, StringComparison.Ordinal)
                ? storeKey.Substring(SessionStorePrefix.Length)
                : storeKey;
        }
    }
}
