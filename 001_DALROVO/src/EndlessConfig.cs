/*
 * A ScriptableObject asset of endless-mode tuning: start and random items, wave timing and spawn
 * ranges, cycle rules for inserting special rooms and replacing battles, extra-spawn chances,
 * per-type spawn limits and weights, wave unlocks, boss lists, resource rewards, shop price steps,
 * spawn intervals and enemy caps. The insertion settings are private serialized fields exposed
 * through read-only properties and read-only list views. CalculateResources combines a base
 * dictionary and a per-step increase dictionary into one amount per resource. EntityNameAndType
 * pairs an entity name with a spawn type and HUD mode, and BattleReplacementEntry pairs a room
 * type with a chance.
 */
using System;
using DALROVO.FSMSystem;
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO
{
    [CreateAssetMenu(fileName = "EndlessConfig", menuName = "POB/ConfigData/EndlessConfig")]
    public class EndlessConfig : ConfigInitSingleton<EndlessConfig>
    {
        /// <summary>
        /// The global:: prefix is needed because the property RandomItem declared just below would
        /// otherwise be found first when the simple name RandomItem is resolved inside this class.
        /// </summary>
        [field: SerializeField] public global::DALROVO.RandomItem StartWeapon { get; private set; }
        [field: SerializeField] public global::DALROVO.RandomItem[] RandomItem { get; private set; }
        [field: SerializeField] public int BossPerWave { get; private set; }
        /// <summary>
        /// MinMaxInt gives the wave duration as a range; WaveDurationIncreasePerWave holds a
        /// separate per-wave step.
        /// </summary>
        [field: SerializeField] public MinMaxInt WaveDuration { get; private set; }
        [field: SerializeField] public int WaveDurationIncreasePerWave { get; private set; }
        [field: SerializeField] public MinMaxInt SpawnRange { get; private set; }
        [field: SerializeField] public MinMaxInt LowEnemySpawnRange { get; private set; }

        #region 插入式无尽模式配置

        [SerializeField, Tooltip("进入新版无尽模式时应用到玩家身上的 AbilityData 列表，替代普通模式的难度选择。留空则不应用任何难度。")]
        private List<POBItemDataSO> endlessDifficultyData = new List<POBItemDataSO>();
        [SerializeField, Tooltip("从第几个周期开始增加额外 Boss 数量（0-based）。")]
        private int extraBossStartCycle = 2;
        [SerializeField, Tooltip("单次 Boss 房额外增加的 Boss 数量上限。")]
        private int maxExtraBosses = 3;
        [SerializeField, Tooltip("周期结束时插入的特殊房间名称，需在 LevelConfig 中配置对应房间。")]
        private string cycleEndRoomName = "Room_End";
        /// <summary>
        /// Min(1f) keeps the inspector value at 1 or more, so the interval can never be set to zero
        /// there.
        /// </summary>
        [SerializeField, Min(1f), Tooltip("每隔多少个步骤（含战斗和随机替换），从插入序列中取一个特殊房间。最小为 1。")]
        private int battlesBetween = 5;
        /// <summary>
        /// Default sequence: Shop, then Boss.
        /// </summary>
        [SerializeField, Tooltip("循环使用的特殊房间类型序列。例如 [Shop, Boss] 表示交替出商店和 Boss。")]
        private List<RoomType> insertSequence = new List<RoomType> { RoomType.Shop, RoomType.Boss };
        [SerializeField, Tooltip("在普通步骤中，有概率把战斗房替换为其他类型。多条按顺序匹配，命中即停。\n留空则 Cycle 1+ 不会出特殊房。")]
        private List<BattleReplacementEntry> battleReplacements = new List<BattleReplacementEntry>();
        /// <summary>
        /// With the defaults, the 0.5 cap is reached after eight 0.05 steps above the 0.1 base.
        /// </summary>
        [SerializeField, Range(0f, 1f), Tooltip("Cycle 1 时每个生怪点额外生成一只敌人的基础概率。")]
        private float extraSpawnBaseChance = 0.1f;
        [SerializeField, Tooltip("每多一个周期，额外生怪概率增加的值。")]
        private float extraSpawnChancePerCycle = 0.05f;
        [SerializeField, Range(0f, 1f), Tooltip("额外生怪概率的硬上限。")]
        private float extraSpawnMaxChance = 0.5f;
        [SerializeField, Tooltip("额外生成的敌人相对原始生怪点的偏移距离（世界单位），会避开墙壁。")]
        private float extraSpawnOffset = 1.5f;

        /// <summary>
        /// Returns the serialized list typed as IReadOnlyList, so callers see inspector edits but
        /// cannot add or remove items through this property.
        /// </summary>
        public IReadOnlyList<POBItemDataSO> EndlessDifficultyData => endlessDifficultyData;
        public int ExtraBossStartCycle => extraBossStartCycle;
        public int MaxExtraBosses => maxExtraBosses;
        public string CycleEndRoomName => cycleEndRoomName;
        public int BattlesBetween => battlesBetween;
        public IReadOnlyList<RoomType> InsertSequence => insertSequence;
        public IReadOnlyList<BattleReplacementEntry> BattleReplacements => battleReplacements;
        public float ExtraSpawnBaseChance => extraSpawnBaseChance;
        public float ExtraSpawnChancePerCycle => extraSpawnChancePerCycle;
        public float ExtraSpawnMaxChance => extraSpawnMaxChance;
        public float ExtraSpawnOffset => extraSpawnOffset;

        #endregion

        /// <summary>
        /// Target-typed new() gives each dictionary an empty instance, so a fresh asset has no
        /// entries rather than null.
        /// </summary>
        [field: SerializeField] public Dictionary<EntitySpawnType, int> SpawnLimit { get; private set; } = new();
        [field: SerializeField] public Dictionary<EntitySpawnType, float> SpawnWeight { get; private set; } = new();
        [field: SerializeField] public Dictionary<int, List<EntityNameAndType>> WaveUnlockNameConfig { get; private set; } = new();
        [field: SerializeField] public List<EntityNameAndType> BossNameConfig { get; private set; } = new();
        /// <summary>
        /// Default 4; a separate setting from MaxExtraBosses above.
        /// </summary>
        [field: SerializeField] public int ExtraBossPerBossWave { get; private set; } = 4;

        [field: SerializeField] public Dictionary<ResourceType, int> BaseResourcePerWave { get; private set; }= new();
        [field: SerializeField] public Dictionary<ResourceType, int> IncreaseResourcePerWave { get; private set; } = new();
        /// <summary>
        /// Nested map: spawn type, then resource type, then the amount granted per kill of that
        /// type.
        /// </summary>
        [field: SerializeField] public Dictionary<EntitySpawnType, Dictionary<ResourceType, int>> VetorPerKill { get; private set; }= new();
        /// <summary>
        /// Default 10, paired with the MetaRewardPerPeriod amounts.
        /// </summary>
        [field: SerializeField] public int MetaRewardPeriod { get; private set; } = 10;
        [field: SerializeField] public Dictionary<ResourceType, int> MetaRewardPerPeriod { get; private set; } = new();


        // --- 商店配置 ---
        [field: SerializeField] public Dictionary<ResourceType, int> IncreasePricePerWave { get; private set; } = new();
        [field: SerializeField] public Dictionary<ResourceType, int> IncreaseRefreshPricePerWave { get; private set; } = new();
        [field: SerializeField] public int ShopPerWave { get; private set; } = 5;

        // --- 通用间隔配置 ---
        [field: SerializeField] public float WaitTimePerWave { get; private set; } = 2.0f;
        [field: SerializeField] public float InitialSpawnInterval { get; private set; } = 5.0f;
        [field: SerializeField] public float MinSpawnInterval { get; private set; } = 2.0f;

        // --- 敌人上限 ---
        [field: SerializeField] public int MaxEnemiesPerWave { get; private set; } = 50;
        [field: SerializeField] public int LowEnemyThreshold { get; private set; } = 2;
        [field: SerializeField] public float LowEnemyCooldown { get; private set; } = 3.0f;

        /// <summary>
        /// 计算加成后的资源字典
        /// </summary>
        public Dictionary<ResourceType, int> CalculateResources(int vector, 
            Dictionary<ResourceType, int> baseResource, 
            Dictionary<ResourceType, int> increaseResource)
        {
            // With vector 0 the passed baseResource instance itself is returned rather than a
            // copy, so writes to the result change the caller's dictionary; a null baseResource is
            // returned as null here but throws on the loop below for any other vector.
            if (vector == 0) return baseResource;
            // For any nonzero vector a fresh dictionary is built, so the inputs are never
            // modified.
            Dictionary<ResourceType, int> dictionary = new();
            // Only keys of baseResource reach the result; a type present only in increaseResource
            // is dropped.
            foreach (var type in baseResource.Keys)
            {
                // The first value is the base and the second is the per-step increase.
                // Example: base 10, increase 3, vector 4 gives 10 + 3 × 4 = 22.
                var baseResourcePerWave = baseResource.GetValueOrDefault(type);
                // A type missing from increaseResource reads as 0 through GetValueOrDefault and
                // keeps just its base amount.
                var increaseResourcePerWave = increaseResource.GetValueOrDefault(type);
                // A negative vector subtracts, for example base 10, increase 3 and vector -2 give
                // 4; this int arithmetic is unchecked by default, so very large products wrap.
                dictionary[type] = baseResourcePerWave + increaseResourcePerWave * vector;
            }

            return dictionary;
        }
    }

    public struct EntityNameAndType
    {
        [SearchableString(nameof(SearchableProvider.GetAllEntityNames))] public string Name;
        [field: SerializeField] public EntitySpawnType SpawnType { get; private set; }
        public CoreSystem.EntityHudMode HudMode { get; private set; }

        /// <summary>
        /// hudMode is Auto when the caller leaves it out.
        /// </summary>
        public EntityNameAndType(string newName, EntitySpawnType spawnType, CoreSystem.EntityHudMode hudMode = CoreSystem.EntityHudMode.Auto)
        {
            Name = newName;
            SpawnType = spawnType;
            HudMode = hudMode;
        }
    }

    [Serializable]
    public class BattleReplacementEntry
    {
        [Tooltip("替换战斗房的目标房间类型。")]
        public RoomType RoomType;
        [Range(0f, 1f), Tooltip("每个普通步骤触发此替换的概率（0~1）。")]
        public float Chance;
    }
}
