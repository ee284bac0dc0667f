/*
 * Holds the inspector-set configuration for a summon-spawning ability component, typed to
 * SpawnSummonAbility, which is the runtime side that reads it. Each value is a serialized
 * auto-property with a private setter, so assets and the inspector fill it in and runtime code
 * only reads it. The settings cover what to spawn (SpawnMode with EntityName or the EntityNames
 * pool), how many (Count, or TargetCount with RespawnDelay under MaintainMode), and where. They
 * also cover capacity and grouping (SummonGroupKey, the overrides, ReplaceOldestWhenFull,
 * CapacityScope) and feedback on success or failure.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using DALROVO.FSMSystem;
using DALROVO.Summon;

namespace DALROVO.Summon
{
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Summon,
        "召唤召唤物",
        "按指定或随机模式生成召唤物，并可维持目标数量。",
        "默认 Count 为 1，指定召唤模式仍保持旧资产行为；在 SingleSpawn 下，Specific 会按 Count 重复生成 EntityName，Random 会按每个 EntityName 的 MaxSummonCount 构造容量池后抽取 Count 个。MaintainTargetCount 下忽略 Count，按 TargetCount 维持同组总数量。它会读取实体上的 SummonSettings，必要时也能在 Ability 里直接覆盖配置，并支持按组管理补召与清理。召唤物持续时间、种类上限以及运行时移动/仇恨/跳跃/飞行数值可由“修改召唤设置”Effect 按 EntityName 修改。"
    )]
    [System.Serializable]
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, null, "DALROVO.Runtime")]
    public class SpawnSummonAbilityData : EffectComponentData<SpawnSummonAbility>
    {
        /// <summary>
        /// Chooses between one named entity and a draw from the EntityNames pool; the two Show
        /// properties below derive their values from it.
        /// </summary>
        [field: SerializeField]
        [field: Tooltip("指定召唤保持旧 EntityName 逻辑；随机召唤会从随机实体池抽取。")]
        public SpawnSummonMode SpawnMode { get; private set; }

        [field: SerializeField]
        [field: SearchableString(nameof(SearchableProvider.GetAllEntityNames))]
        [field: Tooltip("要生成的实体名称（该实体的 BaseEntityData 应配置 SummonSettings）")]
        public string EntityName { get; private set; }

        /// <summary>
        /// Starts as an empty array instead of null, so a freshly created instance can be iterated
        /// without a null check.
        /// </summary>
        [field: SerializeField]
        [field: SearchableString(nameof(SearchableProvider.GetAllEntityNames))]
        [field: Tooltip("随机召唤模式下的候选实体名称池，只会从这里抽取。")]
        public string[] EntityNames { get; private set; } = System.Array.Empty<string>();
        /// <summary>
        /// True only in Specific mode. ShowRandomEntities is its counterpart for Random, and any
        /// mode value other than these two makes both false.
        /// </summary>
        private bool ShowSpecificEntity => SpawnMode == SpawnSummonMode.Specific;
        private bool ShowRandomEntities => SpawnMode == SpawnSummonMode.Random;

        /// <summary>
        /// Defaults to 1, so one summon per trigger unless raised. It applies to SingleSpawn, which
        /// is the only mode where ShowSingleSpawnCount is true.
        /// </summary>
        [field: SerializeField]
        [field: Tooltip("指定/随机 SingleSpawn 模式下生成或抽取的数量。MaintainTargetCount 模式下由 TargetCount 控制。")]
        public int Count { get; private set; } = 1;

        private bool ShowSingleSpawnCount => MaintainMode == SpawnSummonMaintainMode.SingleSpawn;

        [field: SerializeField]
        [field: Tooltip("使用触发源（如子弹）的位置作为生成基准。需配合 ProjectileTrigger 等传递上下文的 Trigger。")]
        public bool UseSourcePosition { get; private set; }

        /// <summary>
        /// Defaults to one unit along +X, applied relative to the summoner's position.
        /// </summary>
        [field: SerializeField]
        [field: Tooltip("相对于召唤者的生成偏移")]
        public Vector3 SpawnOffset { get; private set; } = new(1f, 0f, 0f);

        [field: SerializeField]
        [field: Tooltip("单次生成或常驻维持目标数量")]
        public SpawnSummonMaintainMode MaintainMode { get; private set; }

        /// <summary>
        /// TargetCount and RespawnDelay pair with MaintainMode: the count to hold and the throttle
        /// between refills, which defaults to 0.5.
        /// </summary>
        [field: SerializeField]
        [field: Tooltip("常驻模式下希望维持的召唤数量")]
        public int TargetCount { get; private set; } = 1;

        [field: SerializeField]
        [field: Tooltip("常驻模式下补召节流时间")]
        public float RespawnDelay { get; private set; } = 0.5f;

        [field: SerializeField]
        [field: Tooltip("用于区分职业无人机和其他 summon 的分组键")]
        public string SummonGroupKey { get; private set; }

        [field: SerializeField]
        [field: Tooltip("如果实体的 EntityData 没有配置 SummonSettings，使用此配置")]
        public SummonSettings SettingsOverride { get; private set; }

        /// <summary>
        /// Zero means no override, so only a positive value changes the cap taken from the entity's
        /// configuration.
        /// </summary>
        [field: SerializeField]
        [field: Tooltip("覆盖最大召唤数量（0 = 使用 EntityData 配置）")]
        public int MaxSummonCountOverride { get; private set; } = 0;

        /// <summary>
        /// Defaults to true, meaning a full group gives up its oldest summon instead of refusing
        /// the new one.
        /// </summary>
        [field: SerializeField]
        [field: Tooltip("超出数量时是否替换最老的召唤物")]
        public bool ReplaceOldestWhenFull { get; private set; } = true;

        [field: SerializeField]
        [field: Tooltip("旧资产默认按分组+EntityName；新构筑可选按整个分组共享上限。")]
        public SummonCapacityScope CapacityScope { get; private set; }

        [field: SerializeField]
        [field: Tooltip("生成时的粒子效果")]
        public GameObject SpawnEffect { get; private set; }

        [field: SerializeField]
        [field: Tooltip("生成时的音效")]
        public AudioInfo SpawnAudio { get; private set; }

        /// <summary>
        /// These three failure fields have no tooltips. They mirror SpawnEffect and SpawnAudio and
        /// match the same-named fields of SummonSpawnRequest.
        /// </summary>
        [field: SerializeField]
        public bool PlayFailureFeedback { get; private set; }

        [field: SerializeField]
        public GameObject FailureEffect { get; private set; }

        [field: SerializeField]
        public AudioInfo FailureAudio { get; private set; }
    }
}
