/*
 * Serializable state for one run's analytics, holding identifiers, settings, start and progress
 * snapshots, running counters and queues of events not yet sent. These queues cover run end, boss
 * encounters, weapon progression, weapon and combat-source summaries and lifecycle events. The
 * type has no logic; other code fills it and reads it back. Field initializers give a new instance
 * empty strings or fixed placeholder strings, empty collections and non-null nested objects.
 * PendingEndEvent and LifecycleState are the exceptions: they are left at their defaults.
 */
using System;
using System.Collections.Generic;

namespace DALROVO
{
    [Serializable]
    public sealed class POBRunAnalyticsSaveData
    {
        public const int CurrentSchemaVersion = 2;

        /// <summary>
        /// A new instance is tagged with the current schema version, so only loaded data can carry
        /// an older number.
        /// </summary>
        public int StateSchemaVersion = CurrentSchemaVersion;
        public POBRunAnalyticsLifecycleState LifecycleState;
        public string RunId = string.Empty;
        public string RunMode = "unknown";
        public int DifficultyAmount;
        public string DifficultyType = "unknown";
        /// <summary>
        /// Starts as "fresh" for a newly created instance; other values are set elsewhere.
        /// </summary>
        public string AnalyticsStateOrigin = "fresh";
        public bool HasGameStart;
        public bool IsDebugRun;
        public int RoomIndex;
        public float LastElapsedRunSeconds;
        public POBRunStartSnapshot StartSnapshot = new POBRunStartSnapshot();
        public POBPlayerProgressAnalyticsSnapshot PlayerProgressSnapshot = new POBPlayerProgressAnalyticsSnapshot();
        public string StartSnapshotQuality = "unknown";
        public bool ExtractionRareLootDisabled;
        public string ExtractionCorpseLossTier = string.Empty;
        public string ExtractionEnemyDamageTier = string.Empty;
        public long StartOccurredAtUnixMs;
        /// <summary>
        /// Each of the start and end events has its own timestamp, enqueued flag and event id.
        /// </summary>
        public bool StartEnqueued;
        public string StartEventId = string.Empty;
        public long EndOccurredAtUnixMs;
        public bool EndEnqueued;
        public string EndEventId = string.Empty;
        /// <summary>
        /// Has no initializer, so it stays null until a run-end event is pending; readers must
        /// check for null.
        /// </summary>
        public POBPendingRunEndEvent PendingEndEvent;
        public POBBossEncounterAnalyticsState ActiveBossEncounter = new POBBossEncounterAnalyticsState();
        public List<POBPendingBossEncounterEvent> PendingBossEvents = new List<POBPendingBossEncounterEvent>();
        public int BossEncounterCount;
        public int BossKillCount;
        /// <summary>
        /// Weapon baselines and summaries are both keyed by string; the baseline's SummaryKey field
        /// holds a string that names a summary entry.
        /// </summary>
        public Dictionary<string, POBWeaponSlotBaseline> WeaponBaselines = new Dictionary<string, POBWeaponSlotBaseline>();
        public Dictionary<string, POBWeaponCombatSummaryData> WeaponSummaries = new Dictionary<string, POBWeaponCombatSummaryData>();
        public Dictionary<string, string> SourceToWeaponSummary = new Dictionary<string, string>();
        /// <summary>
        /// Sets of ids; adding an id a second time leaves the set unchanged.
        /// </summary>
        public HashSet<string> AmbiguousWeaponSourceIds = new HashSet<string>();
        public HashSet<string> EnhancementCapReachedLineages = new HashSet<string>();
        public List<POBPendingWeaponProgressionEvent> PendingWeaponEvents = new List<POBPendingWeaponProgressionEvent>();
        public int WeaponProgressionCount;
        public List<POBPendingWeaponCombatSummaryEvent> PendingWeaponCombatSummaries = new List<POBPendingWeaponCombatSummaryEvent>();
        /// <summary>
        /// Flags kept beside the pending summary lists; this type never sets them itself.
        /// </summary>
        public bool WeaponCombatSummariesPrepared;
        public Dictionary<string, POBCombatSourceAnalyticsData> CombatSources = new Dictionary<string, POBCombatSourceAnalyticsData>();
        /// <summary>
        /// A plain counter stored alongside the CombatSources dictionary.
        /// </summary>
        public int CombatSourceOverflowObservationCount;
        public List<POBPendingCombatSourceSummaryEvent> PendingCombatSourceSummaries = new List<POBPendingCombatSourceSummaryEvent>();
        public bool CombatSourceSummariesPrepared;
        public POBChargeAnalyticsState Charge = new POBChargeAnalyticsState();
        public POBFrameTimeAnalyticsState FrameTime = new POBFrameTimeAnalyticsState();
        public List<POBPendingRunLifecycleEvent> PendingLifecycleEvents = new List<POBPendingRunLifecycleEvent>();
        /// <summary>
        /// Starts as a non-null snapshot with IsValid false.
        /// </summary>
        public POBDeathAnalyticsSnapshot Death = new POBDeathAnalyticsSnapshot();
    }
}
