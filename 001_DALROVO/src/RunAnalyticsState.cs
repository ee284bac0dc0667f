/*
 * Serializable data types that make up a run's analytics state. They cover weapon, start and
 * player-progress snapshots, per-source and per-weapon combat figures, and charge, boss,
 * frame-time and death state. Each "Pending…Event" type queues one event; every one carries an
 * EventId and an OccurredAtUnixMs timestamp, and all but the run-end event also carry run elapsed
 * seconds and a room index. The types hold no logic apart from the weapon snapshot's Clone. Nested
 * objects, strings and collections start non-null, so readers can read fields without null checks
 * on a new instance.
 */
using System;
using System.Collections.Generic;

namespace DALROVO
{
    [Serializable]
    public sealed class POBWeaponAnalyticsSnapshot
    {
        public string WeaponId = string.Empty;
        public string WeaponSeries = string.Empty;
        public int Enhancement;
        public int MaxEnhancement;
        public int ForgeCount;
        public int AffixCount;

        public POBWeaponAnalyticsSnapshot Clone()
        {
            // MemberwiseClone copies the fields one by one; since every field is a string or an
            // int, changing the copy never affects the original.
            return (POBWeaponAnalyticsSnapshot)MemberwiseClone();
        }
    }

    [Serializable]
    public sealed class POBRunStartSnapshot
    {
        public string Seed = string.Empty;
        public int ClassTier;
        public string PlayerClass = string.Empty;
        /// <summary>
        /// Both weapon snapshots start non-null and empty.
        /// </summary>
        public POBWeaponAnalyticsSnapshot Primary = new POBWeaponAnalyticsSnapshot();
        public POBWeaponAnalyticsSnapshot Secondary = new POBWeaponAnalyticsSnapshot();
        public string StartRoomId = string.Empty;
    }

    [Serializable]
    public sealed class POBPlayerProgressAnalyticsSnapshot
    {
        public int SaveSlotIndex;
        public bool IsAvailable;
        public int TotalKills;
        public int DeathTimes;
        public int FinishTimes;
        public float TotalPlaySeconds;
        public int HighestTotalRoomProgress;
        public string HighestLevelType = string.Empty;
        public int EntityKillEntityCount;
        /// <summary>
        /// A separate flag and count sit beside the EntityKills dictionary; this type does not keep
        /// them in step with it.
        /// </summary>
        public bool EntityKillsTruncated;
        public Dictionary<string, int> EntityKills = new Dictionary<string, int>();
    }

    [Serializable]
    public sealed class POBCombatSourceAnalyticsData
    {
        public string SourceId = string.Empty;
        /// <summary>
        /// Starts as "unknown" rather than empty.
        /// </summary>
        public string SourceKind = "unknown";
        public int SpawnCount;
        public int PlayerSideKillCount;
        public int HitCount;
        public float DamageTaken;
        public float MaxSingleDamageTaken;
        public bool CausedPlayerDeath;
    }

    [Serializable]
    public sealed class POBPendingCombatSourceSummaryEvent
    {
        public string EventId = string.Empty;
        public long OccurredAtUnixMs;
        public float ElapsedRunSeconds;
        public int RoomIndex;
        public POBCombatSourceAnalyticsData Summary = new POBCombatSourceAnalyticsData();
    }

    [Serializable]
    public sealed class POBFrameTimeAnalyticsState
    {
        /// <summary>
        /// The histogram is a fixed-length array created when the object is built; nothing here
        /// checks its length against loaded data.
        /// </summary>
        public int[] Histogram = new int[201];
        public int SampledFrameCount;
        public int LongFrame50MsCount;
        public int Hitch100MsCount;
        public int Over200MsCount;
    }

    [Serializable]
    public sealed class POBWeaponCombatSummaryData
    {
        /// <summary>
        /// A string key that identifies the summary; the save data's WeaponSummaries dictionary is
        /// also keyed by string.
        /// </summary>
        public string Key = string.Empty;
        public string WeaponSlot = string.Empty;
        public string WeaponId = string.Empty;
        public string WeaponSeries = string.Empty;
        public float EquippedSeconds;
        public float DamageDealt;
        public float MaxSingleDamage;
        public int ChargeStartedCount;
        public int ChargeReleasedCount;
        public int ChargeCancelledCount;
        public int ChargeInterruptedCount;
        public float DamageTakenWhileCharging;
    }

    [Serializable]
    public sealed class POBWeaponSlotBaseline
    {
        public string WeaponSlot = string.Empty;
        public float EquippedSinceElapsedSeconds;
        public POBWeaponAnalyticsSnapshot Snapshot = new POBWeaponAnalyticsSnapshot();
        /// <summary>
        /// Holds the key of the summary this slot's data goes to.
        /// </summary>
        public string SummaryKey = string.Empty;
    }

    [Serializable]
    public sealed class POBPendingWeaponProgressionEvent
    {
        public string EventId = string.Empty;
        public long OccurredAtUnixMs;
        public float ElapsedRunSeconds;
        public int RoomIndex;
        public string WeaponSlot = string.Empty;
        public string ChangeKind = string.Empty;
        /// <summary>
        /// The Before and After snapshots are separate objects; Clone on POBWeaponAnalyticsSnapshot
        /// can fill them without the two sharing state.
        /// </summary>
        public POBWeaponAnalyticsSnapshot Before = new POBWeaponAnalyticsSnapshot();
        public POBWeaponAnalyticsSnapshot After = new POBWeaponAnalyticsSnapshot();
        public bool ReachedEnhancementCap;
    }

    [Serializable]
    public sealed class POBPendingWeaponCombatSummaryEvent
    {
        public string EventId = string.Empty;
        public long OccurredAtUnixMs;
        public float ElapsedRunSeconds;
        public int RoomIndex;
        public POBWeaponCombatSummaryData Summary = new POBWeaponCombatSummaryData();
    }

    [Serializable]
    public sealed class POBPendingRunEndEvent
    {
        public string EventId = string.Empty;
        public long OccurredAtUnixMs;
        /// <summary>
        /// Property values are typed as object, so any serializer that handles this type has to
        /// deal with mixed value types.
        /// </summary>
        public Dictionary<string, object> Properties = new Dictionary<string, object>();
        public Dictionary<string, float> DamageDealtByType = new Dictionary<string, float>();
        public Dictionary<string, float> DamageTakenByType = new Dictionary<string, float>();
        public Dictionary<string, int> ResourcesSpent = new Dictionary<string, int>();
    }

    [Serializable]
    public sealed class POBChargeAnalyticsState
    {
        public bool Active;
        public bool HasChargeLayer;
        public int StartedCount;
        public int ReleasedCount;
        public int CancelledCount;
        public int InterruptedCount;
        public float DamageTakenWhileCharging;
        /// <summary>
        /// Holds the weapon summary key for the charge in progress; it is empty when no charge is
        /// recorded.
        /// </summary>
        public string WeaponSummaryKey = string.Empty;
    }

    [Serializable]
    public sealed class POBBossEncounterAnalyticsState
    {
        public bool Active;
        public string BossId = string.Empty;
        public int BossCount;
        public int EncounterIndex;
        public float StartedAtElapsedSeconds;
        public float DamageTakenAtStart;
        public int MaxPhaseReached;
        /// <summary>
        /// These fields keep the charge counters and charge damage as they stood when the encounter
        /// was recorded as started.
        /// </summary>
        public int ChargeStartedAtStart;
        public int ChargeReleasedAtStart;
        public int ChargeCancelledAtStart;
        public int ChargeInterruptedAtStart;
        public float ChargeDamageTakenAtStart;
    }

    [Serializable]
    public sealed class POBPendingBossEncounterEvent
    {
        public string EventId = string.Empty;
        public string BossId = string.Empty;
        public string Result = string.Empty;
        public long OccurredAtUnixMs;
        public float ElapsedRunSeconds;
        public int RoomIndex;
        /// <summary>
        /// Boss count, encounter index and max phase match the fields of the same names in
        /// POBBossEncounterAnalyticsState.
        /// </summary>
        public int BossCount;
        public int EncounterIndex;
        public float DurationSeconds;
        public POBWeaponAnalyticsSnapshot PrimaryWeapon = new POBWeaponAnalyticsSnapshot();
        public float PlayerDamageTaken;
        public int MaxPhaseReached;
        public int ChargeStartedCount;
        public int ChargeReleasedCount;
        public int ChargeCancelledCount;
        public int ChargeInterruptedCount;
        public float DamageTakenWhileCharging;
    }

    [Serializable]
    public sealed class POBPendingRunLifecycleEvent
    {
        public string EventName = string.Empty;
        public string EventId = string.Empty;
        public long OccurredAtUnixMs;
        public float ElapsedRunSeconds;
        public int RoomIndex;
        public string ReasonOrSource = string.Empty;
        /// <summary>
        /// Checkpoint fields are stored only for lifecycle events; nothing in this type requires
        /// them to be set.
        /// </summary>
        public long CheckpointCommitSequence;
        public string CheckpointId = string.Empty;
        public int CheckpointRoomIndex;
        public POBWeaponAnalyticsSnapshot ResumePrimaryWeapon = new POBWeaponAnalyticsSnapshot();
    }

    [Serializable]
    public sealed class POBDeathAnalyticsSnapshot
    {
        public bool IsValid;
        /// <summary>
        /// Defaults to "unknown" with IsValid false, so a death that was never recorded still
        /// yields a non-empty killer id.
        /// </summary>
        public string KillerId = "unknown";
        public string DeathRoomId = string.Empty;
        public float LethalHitDamage;
        public float HpBeforeLethalHit;
        public float MaxHpAtDeath;
        public string ActiveBossId = string.Empty;
    }
}
