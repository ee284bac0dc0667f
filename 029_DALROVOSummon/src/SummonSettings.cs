/*
 * Declares the enums that classify summon movement, removal reasons and their presentation,
 * body-collision policy and target entity kinds. Alongside them is SummonSettings, the serialized
 * per-entity summon configuration. It groups movement form, the nested FloatingSettings, follow
 * and placement, lifetime, aggro and targeting, count limits and jump tuning as Inspector-editable
 * properties that other code only reads. Target kinds fall back to a shared read-only default of
 * Enemy, BossEnemy and Dummy whenever the serialized list is null or empty. The private Show…
 * properties each combine EnableSummonBehavior with one feature toggle.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Summon
{
    /// <summary>
    /// Unity serializes enums as integers, so these implicit values (Ground 0, Floating 1,
    /// Stationary 2) are what saved assets hold, and reordering the members would change their
    /// meaning.
    /// </summary>
    [MovedFrom(true, null, "POB.Runtime")]
    public enum SummonMovementType
    {
        Ground,
        Floating,
        Stationary,
    }

    [MovedFrom(true, null, "POB.Runtime")]
    public enum SummonRemovalReason
    {
        SystemClear,
        OwnerEnded,
        LifetimeExpired,
        Replaced,
    }

    /// <summary>
    /// DeathEffects is 0, the default for a field of this type with no initializer.
    /// </summary>
    [MovedFrom(true, null, "POB.Runtime")]
    public enum SummonRemovalPresentation
    {
        DeathEffects,
        Silent,
    }

    /// <summary>
    /// The explicit numbers pin the serialized integers, so renaming or reordering members keeps
    /// saved assets stable.
    /// </summary>
    public enum SummonBodyInteractionPolicy
    {
        Legacy = 0,
        NonBlockingDynamicBodies = 1,
    }

    /// <summary>
    /// The explicit values 0–7 fix what each saved integer means, in the same way as the policy
    /// enum above.
    /// </summary>
    public enum SummonTargetEntityType
    {
        Enemy = 0,
        BossEnemy = 1,
        Friendly = 2,
        Summon = 3,
        Player = 4,
        Trap = 5,
        Neutral = 6,
        Dummy = 7
    }

    [Serializable]
    [MovedFrom(true, null, "POB.Runtime")]
    public class SummonSettings
    {
        /// <summary>
        /// This one array seeds both the read-only default view and the initial TargetEntityTypes
        /// list. The List constructor copies the elements, so edits to the list never reach this
        /// array.
        /// </summary>
        private static readonly SummonTargetEntityType[] DefaultTargetEntityTypeArray =
        {
            SummonTargetEntityType.Enemy,
            SummonTargetEntityType.BossEnemy,
            SummonTargetEntityType.Dummy,
        };

        /// <summary>
        /// Array.AsReadOnly wraps the array in a ReadOnlyCollection, so callers can't change the
        /// shared defaults through the returned interface.
        /// </summary>
        private static readonly IReadOnlyList<SummonTargetEntityType> DefaultTargetEntityTypesReadOnly =
            Array.AsReadOnly(DefaultTargetEntityTypeArray);

        /// <summary>
        /// Each call returns the same static wrapper instance.
        /// </summary>
        public static IReadOnlyList<SummonTargetEntityType> DefaultTargetEntityTypes =>
            DefaultTargetEntityTypesReadOnly;

        /// <summary>
        /// This starts false, so each Show… property below is false on a freshly created instance.
        /// </summary>
        [field: SerializeField, Tooltip("勾选后，当此 Entity 被设置为 Summon 类型时，将使用以下配置")]
        public bool EnableSummonBehavior { get; private set; }


        // ========== 移动形态 ==========
        [field: SerializeField, Tooltip("地面=传统地面召唤物，漂浮=环绕飞行召唤物")]
        public SummonMovementType MovementType { get; private set; }
        /// <summary>
        /// MovementType has no initializer, so a new instance is Ground (0), and both of these are
        /// false.
        /// </summary>
        public bool IsFloating => MovementType == SummonMovementType.Floating;
        public bool IsStationary => MovementType == SummonMovementType.Stationary;

        // ========== 漂浮专属配置 ==========
        private bool ShowFloatingSettings => EnableSummonBehavior && MovementType == SummonMovementType.Floating;

        /// <summary>
        /// The initializer means a freshly constructed SummonSettings never holds a null
        /// FloatingSettings. Unity stores it inline because FloatingSettings is Serializable.
        /// </summary>
        [field: SerializeField, Tooltip("漂浮召唤物的专属配置")]
        public FloatingSettings FloatingSettings { get; private set; } = new FloatingSettings();

        // ========== 跟随配置 ==========
        [field: Header("跟随配置")]
        [field: SerializeField, Tooltip("与召唤者保持的最小距离")]
        public float FollowDistance { get; private set; } = 3f;

        /// <summary>
        /// The defaults are 3 for FollowDistance and 15 for this leash distance.
        /// </summary>
        [field: SerializeField, Tooltip("超过此距离将强制返回召唤者身边")]
        public float MaxLeashDistance { get; private set; } = 15f;

        /// <summary>
        /// Header on the field: target places the Inspector heading above this backing field.
        /// SeparationRadius and PlacementSearchRadius start at 0.
        /// </summary>
        [field: Header("落点与身体交互")]
        [field: SerializeField, Tooltip("同一召唤者的召唤物生成和恢复时保持的最小半径。0 表示旧行为。")]
        public float SeparationRadius { get; private set; }

        [field: SerializeField, Tooltip("围绕期望位置寻找合法落点的最大水平距离。0 表示不搜索。")]
        public float PlacementSearchRadius { get; private set; }

        /// <summary>
        /// With no initializer this starts as Legacy (0).
        /// </summary>
        [field: SerializeField, Tooltip("Legacy 保持旧资产碰撞；非阻挡动态身体仅忽略非 Trigger 身体碰撞，不影响 Hitbox/Hurtbox。")]
        public SummonBodyInteractionPolicy BodyInteractionPolicy { get; private set; }

        [field: SerializeField, Tooltip("超出绳索距离时瞬移回召唤者身边（否则使用速度移动）")]
        public bool TeleportWhenTooFar { get; private set; } = true;

        /// <summary>
        /// Both flags must be true. With defaults TeleportWhenTooFar is true but
        /// EnableSummonBehavior is false, so this yields false.
        /// </summary>
        private bool ShowTeleportOffset => EnableSummonBehavior && TeleportWhenTooFar;
        [field: SerializeField, Tooltip("瞬移到召唤者身边的偏移位置")]
        public Vector2 TeleportOffset { get; private set; } = new Vector2(1.5f, 0f);

        [field: SerializeField, Tooltip("召唤物的基础移动速度")]
        public float MoveSpeed { get; private set; } = 5f;

        /// <summary>
        /// A new instance starts with an empty mask, which the tooltip ties to keeping the old
        /// position behaviour.
        /// </summary>
        [field: SerializeField, Tooltip("非空时将候选位置向下投影到这些平台层；空掩码保持旧位置语义。")]
        public LayerMask PlacementGroundLayers { get; private set; }

        // ========== 生命周期 ==========
        [field: Header("生命周期")]
        [field: SerializeField, Tooltip("勾选后召唤物会在指定时间后消失")]
        public bool EnableLifeTime { get; private set; } = true;

        /// <summary>
        /// This is true only when EnableSummonBehavior and EnableLifeTime are both set. The default
        /// LifeTime is 30 seconds.
        /// </summary>
        private bool ShowLifeTime => EnableSummonBehavior && EnableLifeTime;
        [field: SerializeField, Tooltip("召唤物存在时间（秒）")]
        public float LifeTime { get; private set; } = 30f;

        /// <summary>
        /// This defaults to DeathEffects, set explicitly even though it is also the enum's zero
        /// value.
        /// </summary>
        [field: SerializeField, Tooltip("系统清理、主人结束、替换、生命周期结束等非真实死亡场景的表现。默认保留死亡表现。")]
        public SummonRemovalPresentation ProgrammaticRemovalPresentation { get; private set; } = SummonRemovalPresentation.DeathEffects;

        [field: SerializeField]
        public bool DieWithOwner { get; private set; } = true;

        // ========== 仇恨配置 ==========
        [field: Header("仇恨配置")]
        [field: SerializeField, Tooltip("自动寻敌的范围")]
        public float AggroRange { get; private set; } = 10f;

        /// <summary>
        /// This is a mutable List, so edits made in the Inspector or at runtime change this
        /// instance only and not the static defaults.
        /// </summary>
        [field: SerializeField, Tooltip("召唤物自动索敌允许锁定的实体类型。默认 Enemy/BossEnemy/Dummy；跑酷机关和 Trap 默认不锁定。")]
        public List<SummonTargetEntityType> TargetEntityTypes { get; private set; } =
            new List<SummonTargetEntityType>(DefaultTargetEntityTypeArray);

        /// <summary>
        /// Returns the serialized list itself, not a copy, when it has any entries. For example,
        /// [Trap] yields [Trap]. An empty list or null yields the shared Enemy, BossEnemy, Dummy
        /// view.
        /// </summary>
        public IReadOnlyList<SummonTargetEntityType> ResolvedTargetEntityTypes =>
            TargetEntityTypes != null && TargetEntityTypes.Count > 0
                ? TargetEntityTypes
                : DefaultTargetEntityTypes;

        [field: SerializeField, Tooltip("召唤者受伤时，召唤物也会累积对攻击者的仇恨")]
        public bool ShareOwnerAggro { get; private set; } = true;

        /// <summary>
        /// Range clamps only the Inspector slider to 0.1–3. The default of 1 leaves threat
        /// unscaled.
        /// </summary>
        [field: SerializeField, Range(0.1f, 3f)]
        public float ThreatMultiplier { get; private set; } = 1f;

        // ========== 数量限制 ==========
        [field: Header("数量限制")]
        [field: SerializeField, Tooltip("同一召唤者最多可拥有的此类型召唤物数量")]
        public int MaxSummonCount { get; private set; } = 3;

        /// <summary>
        /// This starts true, alongside a MaxSummonCount of 3.
        /// </summary>
        [field: SerializeField]
        public bool ReplaceOldestWhenFull { get; private set; } = true;

        // ========== 跳跃配置 ==========
        [field: Header("跳跃配置")]
        [field: SerializeField, Tooltip("启用后召唤物会尝试跳跃跟随玩家")]
        public bool EnableJump { get; private set; } = true;

        /// <summary>
        /// This is true only when EnableSummonBehavior and EnableJump are both set.
        /// </summary>
        private bool ShowJumpSettings => EnableSummonBehavior && EnableJump;
        [field: SerializeField, Tooltip("跳跃初速度（Y轴）")]
        public float JumpVelocity { get; private set; } = 14f;

        [field: SerializeField, Tooltip("两次跳跃之间的最小间隔（秒）")]
        public float JumpCooldown { get; private set; } = 0.3f;

        [field: SerializeField, Tooltip("召唤物能够跳跃到达的最大高度差")]
        public float MaxJumpHeight { get; private set; } = 6f;

        /// <summary>
        /// Range limits only the Inspector slider to 0.3–1, with a default of 0.8.
        /// </summary>
        [field: SerializeField, Tooltip("空中 X 轴移动速度相对于地面的比例"), Range(0.3f, 1f)]
        public float AirControlMultiplier { get; private set; } = 0.8f;

        [field: SerializeField, Tooltip("是否可以下落穿过单向平台")]
        public bool CanDropThroughPlatform { get; private set; } = true;

        [field: SerializeField, Tooltip("检测前方障碍物/悬崖的距离")]
        public float GroundAheadCheckDistance { get; private set; } = 1.5f;

        [field: SerializeField, Tooltip("玩家高于此值时才触发跳跃")]
        public float JumpHeightThreshold { get; private set; } = 1.2f;

        /// <summary>
        /// The default is 3 seconds.
        /// </summary>
        [field: SerializeField, Tooltip("召唤物卡住超过此时间后瞬移（秒）")]
        public float StuckTimeout { get; private set; } = 3f;

    }
}
