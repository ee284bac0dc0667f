/*
 * Serializable save record for a run in progress: seed, level and room counters, run mode,
 * weekly-tower data, generation hashes, commit header and migration state, plus the doors and
 * variants chosen so far, keyed by integer. It only holds data, and other code fills and reads it.
 */
using System.Collections.Generic;
using DALROVO.Utilities;
using DALROVO.Utilities.BlueprintV2;

namespace DALROVO
{
    [System.Serializable]
    public class LevelSaveData
    {
        public string saveSeed;
        /// <summary>
        /// Starts at 1, not 0, so a fresh record points at the first level.
        /// </summary>
        public int saveLevel = 1;
        public int saveLevelRoomCount;
        public int saveTotalRoomCount;
        public string saveRoomName;
        public GameRunMode saveRunMode;
        public bool saveWeeklyTower;
        public WeeklyTowerRetryData weeklyTowerRetry;
        public RunGenerationDescriptor generationDescriptor;
        public string blueprintHash;
        public string hybridHash;
        public RunCommitHeader runCommitHeader;
        public RunMigrationState migrationState;
        public SelectedWeeklyRuleSet selectedWeeklyRules;
        public bool savePreferHubOverEndlessCheckpoint;
        public int endlessCycleCount;

        /// <summary>
        /// Set inline so a new record starts with empty collections, not null.
        /// </summary>
        public Dictionary<int, DoorInfo> saveSelectedDoors = new();
        public Dictionary<int, string> saveVariantChoices = new();
        public List<VariantDecisionRecord> variantDecisionRecords = new();
    }
}
