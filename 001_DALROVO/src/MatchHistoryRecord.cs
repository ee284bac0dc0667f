/*
 * Serializable snapshot types for saved run history. MatchHistoryRecord gathers one finished run's
 * identity hashes, settings, outcome, statistics and end-of-run loadout. It uses the smaller
 * snapshot classes for weapons, card series, damage sources, weekly rules and relics.
 * MatchHistoryData keeps a newest-first list capped at MaxRecords. ContentReleaseHistoryRecord
 * stands apart, holding previous content values next to a release timestamp string.
 */
using System;
using System.Collections.Generic;
using DALROVO.CoreSystem;
using DALROVO.Utilities.BlueprintV2;

namespace DALROVO
{
    [Serializable]
    public sealed class ContentReleaseHistoryRecord
    {
        /// <summary>
        /// The timestamp is kept as a string; whoever fills it sets its format.
        /// </summary>
        public string ReleasedAtUtc;

        public string PreviousVersionId;

        public DALROVO.ClassData PreviousClassData;
        public ContentReleaseCardPlacement PreviousCardPlacement;
        public CardDataSO PreviousSelectableCardData;
        public CardDataSO PreviousAllCardsData;
        public CardDataSO PreviousHorseRaceCardData;
        /// <summary>
        /// Starts as an empty list, whereas PreviousNegativeCardPool below starts null and must be
        /// null-checked.
        /// </summary>
        public List<CardDataSO> PreviousNegativeCards = new List<CardDataSO>();
        public bool HadPreviousWeaponEntry;
        public DALROVO.WeaponCatalogEntry PreviousWeaponEntry;
        public List<CardDataSO> PreviousNegativeCardPool;
    }

    /// <summary>
    /// Marked Obsolete but still serializable, so MatchHistoryRecord.WeaponSnapshots can still hold
    /// and persist it.
    /// </summary>
    [Serializable]
    [Obsolete("Use SerializableWeaponDataStatus instead")]
    public class MatchHistoryWeaponSnapshot
    {
        public string WeaponId;
        public int EnhancementLevel;
        public List<string> AffixIds = new List<string>();
    }

    [Serializable]
    public class MatchHistoryCardSeriesSnapshot
    {
        public ItemSeries Series;
        public int CardCount;
        public float Synergy;
    }

    /// <summary>
    /// 伤害来源排行快照（单次统计）。
    /// </summary>
    [Serializable]
    public class MatchHistoryDamageSourceSnapshot
    {
        public string SourceId;
        public string SourceName;
        public float TotalDamage;
        public float MaxSingleDamage;
    }

    /// <summary>
    /// 每周挑战规则快照。
    /// </summary>
    [Serializable]
    public class MatchHistoryWeeklyRuleSnapshot
    {
        public string NameKey;
        public string DescriptionKey;
        public WeeklyChallengeRuleType RuleType;
    }

    [Serializable]
    public class MatchHistoryRelicSnapshot
    {
        public string RelicId;
        public int Count;
    }

    [Serializable]
    public class MatchHistoryRecord
    {
        /// <summary>
        /// Identity and eligibility data for the run. The hashes and revisions are stored as
        /// strings or integers and are not validated here.
        /// </summary>
        public int BlueprintSchemaVersion;
        public string CanonicalShareCode;
        public RunGenerationDescriptor GenerationDescriptor;
        public string BlueprintHash;
        public string HybridHash;
        public CompetitiveEligibility FinalEligibility;
        public int FinalEligibilityRevision;
        public string RunCommitHash;
        public long RunCommitSequence;
        public string CompetitiveBoardKey;
        public int BoardRevision;
        public int CompetitiveProfileVersion;
        public string ContentRevision;
        public string RulesetRevision;
        public string WeeklyGenerationProjectionHash;
        public string WeeklyFullRuleSetHash;
        public bool IsModded;
        public string ActiveModSetFingerprint;
        
        /// <summary>
        /// The DateTime is stored as is; its kind (local or UTC) depends on what the writer
        /// assigns.
        /// </summary>
        public DateTime RecordTime;
        public string Seed;
        public GameRunMode RunMode;
        public DifficultyType DifficultyType;
        public int DifficultyAmount;
        
        public float BattleTime;
        public float TotalTime;
        public int RoundKills;
        
        public MatchEndType EndType;
        public string Killer;
        
        // 深度统计字段
        public float TotalDamageDealt;
        public float TotalDamageTaken;
        public float TotalPoiseDamage;
        public string MaxHitSource;
        public float MaxHitDamage;
        public int TotalRoomCount;
        public LevelType HighestLevel;
        public string PlayerClassType;
        public int PlayerClassTier;
        public string EquippedKeepsake;
        
        // 伤害来源排行
        public List<MatchHistoryDamageSourceSnapshot> TopDamageSources = new List<MatchHistoryDamageSourceSnapshot>();
        /// <summary>
        /// Incoming counterpart of TopDamageSources, using the same snapshot type; the list order
        /// is whatever the writer stored.
        /// </summary>
        public List<MatchHistoryDamageSourceSnapshot> TopIncomingSources = new List<MatchHistoryDamageSourceSnapshot>();
        
        // 本局资源收支
        public Dictionary<ResourceType, int> ResourceReduce = new Dictionary<ResourceType, int>();
        public Dictionary<ResourceType, int> FinalResources = new Dictionary<ResourceType, int>();
        
        // 周挑战专属字段
        public string WeeklySeed;
        public string WeeklyLeaderboardName;

        /// <summary>
        /// Both Obsolete weapon lists remain part of the serialized shape next to
        /// WeaponDataSnapshots, so old records can still carry them.
        /// </summary>
        [Obsolete("Use WeaponDataSnapshots instead")]
        public List<string> WeaponIDs = new List<string>();
        public List<string> CardIDs = new List<string>();
        
        [Obsolete("Use WeaponDataSnapshots instead")]
        public List<MatchHistoryWeaponSnapshot> WeaponSnapshots = new List<MatchHistoryWeaponSnapshot>();
        public List<MatchHistoryCardSeriesSnapshot> CardSeriesSnapshots = new List<MatchHistoryCardSeriesSnapshot>();
        
        // 本局禁用的卡牌/武器系列
        public List<ItemSeries> BannedCardSeries = new List<ItemSeries>();
        public List<WeaponSeries> BannedWeaponSeries = new List<WeaponSeries>();

        // 结构化武器快照
        public List<SerializableWeaponDataStatus> WeaponDataSnapshots = new List<SerializableWeaponDataStatus>();
        public List<BuffHandlerSaveData> BuffSnapshots = new List<BuffHandlerSaveData>();
        public Dictionary<string, int> TalentSnapshots = new Dictionary<string, int>();
        public List<MatchHistoryRelicSnapshot> RelicSnapshots = new List<MatchHistoryRelicSnapshot>();
        public Dictionary<StatType, float> PlayerStatSnapshots = new Dictionary<StatType, float>();
        public Dictionary<StatType, float> PlayerStatCurrentSnapshots = new Dictionary<StatType, float>();
        public List<MatchHistoryWeeklyRuleSnapshot> WeeklyRuleSnapshots = new List<MatchHistoryWeeklyRuleSnapshot>();
    }

    [Serializable]
    public class MatchHistoryData
    {
        public List<MatchHistoryRecord> Records = new List<MatchHistoryRecord>();
        /// <summary>
        /// The cap that AddRecord enforces. Changing it affects only later adds; an existing list
        /// is trimmed on its next add.
        /// </summary>
        public const int MaxRecords = 50;

        /// <summary>
        /// Newest first: the record goes to index 0, and the oldest entries are dropped from the
        /// end. With 50 stored, adding one makes 51 and removes the last. A loaded list longer than
        /// 50 is trimmed fully in one call, and a null record is inserted like any other.
        /// </summary>
        public void AddRecord(MatchHistoryRecord record)
        {
            Records.Insert(0, record);
            while (Records.Count > MaxRecords)
            {
                Records.RemoveAt(Records.Count - 1);
            }
        }
    }
}
