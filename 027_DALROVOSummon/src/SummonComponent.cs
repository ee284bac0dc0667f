/*
 * Acts as the hub of a summoned creature's AI. It holds tuning values copied from a SummonSettings
 * asset, with numeric values adjusted per entity name by SummonSettingsModifierManager and clamped
 * to non-negative, plus the owner, the current target and several timestamps. Most decisions go to
 * static policy classes that receive this instance; the internal Initialization*, Activation*,
 * Navigation*, Runtime* and similar members expose private state and helpers to them under
 * per-caller names. Setup runs either through an explicit Initialize call or from Start via
 * AutoInitialize. Enable and disable go through an activation policy, and each LogicUpdate is
 * handed to a runtime update policy. The component owns a navigation controller, a recovery
 * controller and a list of collider pairs whose collisions it has switched off, so cleanup can
 * restore exactly those pairs.
 */
using System;
using System.Collections.Generic;
using DALROVO.CoreSystem;
using MoreMountains.Tools;
using DALROVO.FSMSystem;
using DALROVO.PlatformNavigation;
using DALROVO.Utilities;
using DALROVO.Utilities.Interfaces;
using UnityEngine;
using TelnoLio.Pathfinding2D;

namespace DALROVO.Summon
{
    // ==================== SummonComponent（召唤物核心组件）====================
    // 通用的召唤物AI控制组件，可挂载到任何召唤物上
    public class SummonComponent : CoreSystem.CoreComponent, ISummonRuntimeHandle
    {
        // ==================== 常量 ====================
        private const float MinFollowDistance = 1.5f;
        /// <summary>
        /// Horizontal dead band used by IsMoveTargetInBack: the jump target must lie more than 0.5
        /// units to one side before the current facing counts as wrong.
        /// </summary>
        public const float TurnThreshold = 0.5f;
        public const float StopDistanceEnter = 1.5f;
        public const float StopDistanceExit = 2.5f;
        /// <summary>
        /// TryFlip refuses to flip again within this many seconds of lastTurnTime, and the value is
        /// also exposed to the turn policy through TurnPolicyTurnCooldown.
        /// </summary>
        private const float TurnCooldown = 1f;
        /// <summary>
        /// Not read in this class except through NavigationMinPathfindingDistance, which hands it
        /// to the navigation code.
        /// </summary>
        private const float MinPathfindingDistance = 1f;

        // ==================== 静态设置 ====================
        public static bool DebugFloating
        {
            // The flag is stored on SummonRuntime, so it is shared by every summon rather than
            // being held per instance.
            get => SummonRuntime.DebugFloating;
            set => SummonRuntime.DebugFloating = value;
        }

        // ==================== 配置字段 ====================
        // 配置来源：SO / 脚本指定。组件本身不提供运行时滑块调参。

        // 牵引配置
        public float FollowDistance { get; private set; } = 3f;
        /// <summary>
        /// Compared against DistanceToOwner in IsOwnerTooFar; like the other defaults here, it
        /// holds only until ApplyRuntimeSettings overwrites it during initialization.
        /// </summary>
        public float MaxLeashDistance { get; private set; } = 15f;
        public bool EnableLifeTime { get; private set; } = true;
        /// <summary>
        /// GetRemainingLifeTime treats a value of zero or below as an unlimited lifetime, and
        /// OverrideLifeTime clamps negative input to zero.
        /// </summary>
        public float LifeTime { get; private set; } = 30f;
        public bool DieWithOwner { get; private set; } = true;

        // 仇恨配置
        public float AggroRange { get; private set; } = 10f;
        /// <summary>
        /// Starts as a read-only view of the default array; after ApplyTargetEntityTypes it points
        /// at the mutable mappedTargetEntityTypes list, so each later apply changes the same list
        /// in place.
        /// </summary>
        public IReadOnlyList<EntityType> TargetEntityTypes { get; private set; }
            = DefaultRuntimeTargetEntityTypes;
        public bool ShareOwnerAggro { get; private set; } = true;
        /// <summary>
        /// HandleOwnerDamage multiplies the owner's incoming damage by this value to get the threat
        /// it emits.
        /// </summary>
        public float ThreatMultiplier { get; private set; } = 1f;

        // 传送配置
        public float MoveSpeed { get; private set; } = 5f;
        public bool TeleportWhenTooFar { get; private set; } = true;
        /// <summary>
        /// TeleportToOwner mirrors the x part by the summon's facing direction, while the y part is
        /// added as is.
        /// </summary>
        public Vector2 TeleportOffset { get; private set; } = new Vector2(1.5f, 0f);

        // 浮空移动
        public float FloatingChaseSpeed { get; private set; } = 12f;
        public float FloatingMaxFollowDistance { get; private set; } = 15f;
        public float FloatingLosLostTimeout { get; private set; } = 1.5f;
        public float FloatingTiltAngle { get; private set; } = 15f;
        public float FloatingRotationSmoothSpeed { get; private set; } = 8f;
        public float FloatingAimMaxTilt { get; private set; } = 30f;
        public float FloatingAimDeadZone { get; private set; } = 3f;
        public float FloatingOrbitRadius { get; private set; } = 2f;
        public float FloatingOrbitSpeed { get; private set; } = 45f;
        public float FloatingPositionSmoothSpeed { get; private set; } = 5f;

        // 跳跃配置
        public bool EnableJump { get; private set; } = true;
        public float JumpVelocity { get; private set; } = 14f;
        public float JumpCooldown { get; private set; } = 0.3f;
        public float MaxJumpHeight { get; private set; } = 4f;
        public float AirControlMultiplier { get; private set; } = 0.8f;
        public bool CanDropThroughPlatform { get; private set; } = true;

        // 高级移动配置
        public float GroundAheadCheckDistance { get; private set; } = 1.5f;
        public float JumpHeightThreshold { get; private set; } = 1.2f;
        public float StuckTimeout { get; private set; } = 3f;
        /// <summary>
        /// Copied into the policy classes through the JumpPolicy, PlatformProbe and Navigation
        /// debug accessors; it has no effect in this class itself.
        /// </summary>
        [SerializeField] public bool debugPathfinding = false;

        // ==================== 私有字段 ====================
        private float spawnTime;
        /// <summary>
        /// Guards one-time setup: once true, Initialize only refreshes settings and AutoInitialize
        /// does nothing, and pool reactivation sets it back to false.
        /// </summary>
        private bool isInitialized;
        /// <summary>
        /// The settings asset applied most recently; it stays null until initialization, and while
        /// null IsFloating, IsStationary and FloatingConfig all report false or null.
        /// </summary>
        private SummonSettings settings;
        private float lastJumpTime;
        private float lastTurnTime;
        /// <summary>
        /// Set by the removal policy and cleared on pool reactivation, so each spawn can send its
        /// before-remove notification again.
        /// </summary>
        private bool hasNotifiedBeforeRemove;
        /// <summary>
        /// Passed by ref to the orbit policy through FloatingOrbitSmoothedFacingX, so that code
        /// updates this field directly instead of a copy.
        /// </summary>
        private float smoothedFacingX;
        /// <summary>
        /// Exposed by ref through SpringVelocity so the spring-follow step can keep its velocity
        /// between frames; it is zeroed on pool reactivation.
        /// </summary>
        private Vector3 _springVelocity;
        private float lastFlipTime;

        // 平台寻路
        private readonly SummonPlatformNavigationController _navigationController
            = new SummonPlatformNavigationController();
        private readonly SummonRecoveryController _recoveryController = new SummonRecoveryController();
        /// <summary>
        /// Holds only the collider pairs this component switched to ignore, so
        /// CleanupBodyInteractionRuntimeSetup can re-enable exactly those.
        /// </summary>
        private readonly List<IgnoredBodyColliderPair> ignoredBodyColliderPairs = new List<IgnoredBodyColliderPair>();
        /// <summary>
        /// Static readonly fields are initialized before any instance exists, so the default array
        /// below is already filled when this copy is made, even though it is declared later.
        /// </summary>
        private readonly List<EntityType> mappedTargetEntityTypes
            = new List<EntityType>(DefaultRuntimeTargetEntityTypeArray);
        private static readonly EntityType[] DefaultRuntimeTargetEntityTypeArray =
        {
            EntityType.Enemy,
            EntityType.BossEnemy,
            EntityType.Dummy
        };
        /// <summary>
        /// A read-only wrapper over the same default array, so code reading TargetEntityTypes
        /// before settings are applied cannot change the defaults through it.
        /// </summary>
        private static readonly IReadOnlyList<EntityType> DefaultRuntimeTargetEntityTypes =
            Array.AsReadOnly(DefaultRuntimeTargetEntityTypeArray);

        // 平台寻路调试配置
        [SerializeField] private bool showPathGizmo = true;
        [SerializeField] private float gizmoNodeSize = 0.4f;

        // 平台寻路配置
        public float SeparationRadius { get; private set; }
        public float PlacementSearchRadius { get; private set; }
        /// <summary>
        /// Set in ApplySettings; only NonBlockingDynamicBodies makes the body-interaction methods
        /// below switch off any collisions.
        /// </summary>
        public SummonBodyInteractionPolicy BodyInteractionPolicy { get; private set; }
        /// <summary>
        /// Cleared to null by ActivationResetPooledRuntimeState, so a pooled summon must receive
        /// its key again before each initialization.
        /// </summary>
        public string SummonGroupKey { get; private set; }

        /// <summary>
        /// 由 SO 在 <see cref="Initialize"/> 之前调用，用于标记同组召唤物。
        /// </summary>
        public void SetSummonGroupKey(string key)
        {
            // Does no validation; any string, including null, is stored as is.
            SummonGroupKey = key;
        }
        // ==================== 外部接口 ====================
        public new Core Core => core;
        /// <summary>
        /// Spawn, jump and turn timestamps in this class all come from this clock through
        /// SummonNow, so they should only be compared with other SummonNow readings.
        /// </summary>
        internal IGameplayClock SummonClock => CoreGameplayClock;
        internal float SummonNow => SummonClock.Now;
        internal float SummonDeltaTime => SummonClock.DeltaTime;
        internal float SummonFixedDeltaTime => SummonClock.FixedDeltaTime;
        public Core OwnerCore { get; private set; }
        /// <summary>
        /// Null whenever there is no OwnerCore; callers below check HasOwner or test for null
        /// before reading its position.
        /// </summary>
        public Transform OwnerTransform => OwnerCore?.Root.transform;
        public string SummonEntityName { get; private set; }
        /// <summary>
        /// Copied from settings in ApplySettings; it is not read in this class.
        /// </summary>
        public SummonRemovalPresentation ProgrammaticRemovalPresentation { get; private set; }

        public void OverrideLifeTime(float lifeTime)
        {
            // Clamps a negative value to zero, which GetRemainingLifeTime then reads as an
            // unlimited lifetime. A later ApplyRuntimeSettings, for example from re-initializing a
            // named summon, overwrites this value.
            LifeTime = Mathf.Max(0f, lifeTime);
        }
/// <summary>
/// Example: with MaxLeashDistance 15, an owner 16 units away makes this true; with no active owner
/// it is always false.
/// </summary>
public bool IsOwnerTooFar => HasOwner && DistanceToOwner > MaxLeashDistance;
        public bool IsNearOwner
        {
            get
            {
                // With no active owner the summon counts as already arrived, so follow logic does
                // not try to move toward a missing target.
                if (!HasOwner) return true;
                float dx = Mathf.Abs(OwnerTransform.position.x - core.Position.x);
                float dy = Mathf.Abs(OwnerTransform.position.y - core.Position.y);

                // 高度检查优先级最高：
                // 如果Y轴方向距离超过跳跃阈值（说明在不同平台层），
                // 即使X轴距离在FollowDistance内，也不能认为已到达
                // 这样确保需要跳跃的场景会触发跳跃而非误判为到达
                if (dy > JumpHeightThreshold) return false;

                // Example with FollowDistance 3 and JumpHeightThreshold 1.2: dx 2.5 and dy 0.5
                // counts as near, while dx 1 and dy 2 does not because of the height check above.
                return dx <= FollowDistance;
            }
        }
public bool IsTooCloseToOwner
        {
            get
            {
                if (!HasOwner) return false;
                float dx = Mathf.Abs(OwnerTransform.position.x - core.Position.x);
                float dy = Mathf.Abs(OwnerTransform.position.y - core.Position.y);
                // Both tests are strict. Example: dx 1 and dy 0.5 is too close, but dx 1 with dy
                // 1.2 or more is not, since the owner is then on another level.
                return dx < MinFollowDistance && dy < JumpHeightThreshold;
            }
        }
        /// <summary>
        /// A target that still exists but is inactive in the hierarchy counts as having no target,
        /// which makes UpdateTarget pick a new one.
        /// </summary>
        public bool HasTarget => core.CurrentTarget != null && core.CurrentTarget.gameObject.activeInHierarchy;
        /// <summary>主人是否已正常死亡（空引用或被禁用即视为死亡）</summary>
public bool IsOwnerDead => OwnerCore == null || !OwnerCore.Root.activeInHierarchy;

        /// <summary>
        /// IsOwnerDead above is the exact negation of this property: both test for a null OwnerCore
        /// and an inactive root.
        /// </summary>
        public bool HasOwner => OwnerCore != null && OwnerCore.Root.activeInHierarchy;

        /// <summary>
        /// 召唤物与主人之间的平面距离；没有主人时返回 float.MaxValue。
        /// </summary>
        public float DistanceToOwner =>
            OwnerTransform != null
                ? Vector2.Distance(core.Position, OwnerTransform.position)
                : float.MaxValue;
        // 简化：区分「主人」与「目标/敌人」在背后的情形
public bool IsOwnerInBack => SummonTurnConditionPolicy.IsOwnerInBack(this);

/// <summary>
/// Like IsOwnerInBack and NeedsTurn, this is worked out entirely by SummonTurnConditionPolicy using
/// this instance's state.
/// </summary>
public bool IsTargetInBack => SummonTurnConditionPolicy.IsTargetInBack(this);

public bool NeedsTurn => SummonTurnConditionPolicy.NeedsTurn(this);
public bool IsMoveTargetInBack
        {
            get
            {
                var navigationCommand = CurrentNavigationCommandFrame;
                // Without a current navigation command there is nothing to face, so the answer is
                // false.
                if (!navigationCommand.HasCommand) return false;
                // 只有 ExecuteJump 才需要检查方向一致性（本函数是 JumpCommandMoveTargetInFront 的 BT 条件）
                if (navigationCommand.CommandType
                    != PlatformNavigationCommandType.ExecuteJump) return false;
                var movement_ref = Movement;
                // Without a Movement component the facing is unknown, so the property reports no
                // turn needed.
                if (movement_ref == null) return false;
                float dx = navigationCommand.Target.x - core.Position.x;
                // Targets within MinFollowDistance (1.5) horizontally are ignored. Past that gate
                // |dx| already exceeds TurnThreshold (0.5), so the result depends only on the sign
                // of dx and the facing.
                if (Mathf.Abs(dx) < MinFollowDistance) return false;
                // Example: a jump target 3 units to the right (dx = 3) while facing -1 gives true;
                // the same target while facing 1 gives false.
                return (dx > TurnThreshold && movement_ref.FacingDirection < 0)
                    || (dx < -TurnThreshold && movement_ref.FacingDirection > 0);
            }
        }

        // ==================== 组件缓存（性能优化） ====================
        private CollisionSenses _collisionSenses;
        private Movement _movement;

public bool HasJumpCommand => SummonCommandConditionPolicy.HasJumpCommand(this);

public bool HasDropCommand => SummonCommandConditionPolicy.HasDropCommand(this);

        /// <summary>
        /// Looked up lazily and cached on first success; a null lookup is not cached, so later
        /// reads try again, and with no core the result is null without touching the cache.
        /// </summary>
        private CollisionSenses CollisionSenses => core != null
            ? (_collisionSenses ?? (_collisionSenses = core.GetCoreComponent<CollisionSenses>()))
            : null;

        private Movement Movement => core != null
            ? (_movement ?? (_movement = core.GetCoreComponent<Movement>()))
            : null;

        /// <summary>
        /// These internal aliases all return the same cached components and flags, under names used
        /// by the jump, turn, command, platform-probe and floating helpers.
        /// </summary>
        internal CollisionSenses JumpPolicyCollisionSenses => CollisionSenses;
        internal Movement JumpPolicyMovement => Movement;
        internal bool JumpPolicyDebugPathfinding => debugPathfinding;
        internal float LastJumpTime => lastJumpTime;
        internal Movement TurnPolicyMovement => Movement;
        internal float LastTurnTime => lastTurnTime;
        internal float TurnPolicyTurnCooldown => TurnCooldown;
        internal CollisionSenses CommandPolicyCollisionSenses => CollisionSenses;
        internal Movement CommandPolicyMovement => Movement;
        internal CollisionSenses PlatformProbeCollisionSenses => CollisionSenses;
        internal Movement PlatformProbeMovement => Movement;
        internal Movement FloatingPipelineMovement => Movement;
        internal bool PlatformProbeDebugPathfinding => debugPathfinding;

        internal bool PlatformProbeIsOwnerJumpingInPlace() => IsOwnerJumpingInPlace();

        // 平台寻路初始化
        private void InitPathfinding()
        {
            // Hands the root GameObject to the navigation controller; this runs as part of
            // initialization through InitializationInitPathfinding.
            _navigationController.Initialize(core.Root);
        }

        // 以下属性供 BT 节点 / 调试代码读取
        public PlatformNavigationCommandFrame CurrentNavigationCommandFrame =>
            _navigationController.CurrentFrame;
        /// <summary>
        /// These two calls let behaviour-tree code check whether a jump or drop leg of the path is
        /// still waiting, and mark it done so it is not run twice.
        /// </summary>
        internal bool HasUnexecutedNavigationTraversal(PlatformNavigationCommandType commandType) =>
            _navigationController.HasUnexecutedTraversal(commandType);
        internal void MarkNavigationTraversalExecuted(PlatformNavigationCommandType commandType) =>
            _navigationController.MarkTraversalExecuted(commandType);
        private Platform2DPath CurrentNavigationPath => _navigationController.CurrentPath;
        internal Vector3 NavigationPosition => core.Position;
        internal bool NavigationIsGrounded => CollisionSenses != null && CollisionSenses.Ground;
        internal bool NavigationDebugPathfinding => debugPathfinding;
        internal float NavigationMinPathfindingDistance => MinPathfindingDistance;

        /// <summary>
        /// The raw navigation target is chosen by SummonNavigationTargetPolicy; the bool result
        /// reports whether any target exists this frame.
        /// </summary>
        internal bool TryGetNavigationTarget(out Vector3 rawTarget) =>
            SummonNavigationTargetPolicy.TryGetNavigationTarget(this, out rawTarget);
        internal Vector3 ProjectNavigationTargetToGround(Vector3 rawTarget) =>
            SummonNavigationTargetPolicy.ProjectNavigationTargetToGround(this, rawTarget);
        internal Vector2? GetNavigationEdgePositionForJump() =>
            SummonNavigationTargetPolicy.GetNavigationEdgePositionForJump(this);
        internal bool ShouldLogNavigationNoPathWarning(bool isDoingDetour) =>
            SummonNavigationTargetPolicy.ShouldLogNavigationNoPathWarning(this, isDoingDetour);

        /// <summary>
        /// Hooks for the per-frame update code: leash and stuck checks go to the recovery
        /// controller, path refresh goes to the navigation controller, and target refresh goes to
        /// UpdateTarget.
        /// </summary>
        internal float RuntimeSpawnTime => spawnTime;
        internal void RuntimeCheckLeashDistance() => _recoveryController.CheckLeashDistance(this);
        internal void RuntimeUpdateTarget() => UpdateTarget();
        internal void RuntimeUpdateNavigationPath() => _navigationController.UpdatePath(this);
        internal void RuntimeCheckStuck() => _recoveryController.CheckStuck(this);

        internal void InitializationApplySettings(SummonSettings value)
        {
            // The field is assigned before ApplySettings runs, because IsFloating, IsStationary
            // and FloatingConfig read settings rather than the argument.
            settings = value;
            ApplySettings(settings);
        }
        internal void InitializationMarkInitialized()
        {
            // Resets the lifetime baseline to the moment of initialization, so time spent between
            // Awake and Initialize does not count against LifeTime.
            spawnTime = SummonNow;
            isInitialized = true;
        }
        internal void InitializationRegisterConditions() => RegisterSummonConditions();
        internal void InitializationInitPathfinding() => InitPathfinding();
        internal void InitializationApplyFloatingRuntimeSetup() => ApplyFloatingRuntimeSetup();
        internal void InitializationRefreshFriendlyMarkVisibility() =>
            RefreshEntityFriendlyMarkVisibility();
        internal Core InitializationFindOwnerCoreFromSpawnPoint(Transform spawnPoint) =>
            FindOwnerCoreFromSpawnPoint(spawnPoint);
        /// <summary>
        /// Sets the owner directly and registers with the SummonManager singleton when one exists;
        /// no SummonManager means no registration and no error.
        /// </summary>
        internal void InitializationAssignOwnerFromSpawnPoint(Core ownerCore)
        {
            OwnerCore = ownerCore;
            MonoSingleton<SummonManager>.Instance?.Register(ownerCore, this);
        }

        /// <summary>
        /// These assign or clear the owner without any registration or event work.
        /// </summary>
        internal void OwnerLifecycleAssignOwner(Core newOwner) => OwnerCore = newOwner;
        internal void OwnerLifecycleClearOwner() => OwnerCore = null;

        internal bool RemovalLifecycleHasNotifiedBeforeRemove => hasNotifiedBeforeRemove;
        internal void RemovalLifecycleMarkNotifiedBeforeRemove() => hasNotifiedBeforeRemove = true;
        internal void RemovalLifecycleInvokeBeforeDeath() => OnBeforeDeath?.Invoke(this);
        /// <summary>
        /// Invokes the class-typed OnBeforeRemove subscribers first, then the interface-typed
        /// BeforeRemove ones; both receive this instance.
        /// </summary>
        internal void RemovalLifecycleInvokeBeforeRemove()
        {
            OnBeforeRemove?.Invoke(this);
            BeforeRemove?.Invoke(this);
        }
        /// <summary>
        /// Fetched from core on each read instead of being cached like Movement and
        /// CollisionSenses.
        /// </summary>
        internal Death RemovalLifecycleDeath => core.GetCoreComponent<Death>();
        internal GameObject RemovalLifecycleRoot => core?.Root;

        /// <summary>
        /// Returns a pooled instance to its pre-initialization state. Unity runs Start only once
        /// per component, so after this reset a reused summon is set up again only when something
        /// calls Initialize or AutoInitialize.
        /// </summary>
        internal void ActivationResetPooledRuntimeState()
        {
            isInitialized = false;
            OwnerCore = null;
            SummonEntityName = null;
            SummonGroupKey = null;
            spawnTime = SummonNow;
            // The recovery controller is reset with the current position as its reference point,
            // for use by the leash and stuck checks.
            _recoveryController.ResetRuntimeState(transform.position);
            lastJumpTime = 0f;
            lastTurnTime = 0f;
            hasNotifiedBeforeRemove = false;
            lastFlipTime = 0f;
            smoothedFacingX = 0f;
            _springVelocity = Vector3.zero;
            if (core?.Root != null)
            {
                // Removes any rotation left on the root, so a reused summon starts upright.
                core.Root.transform.rotation = Quaternion.identity;
            }
            _navigationController.ResetRuntimeState();
        }

        internal void ActivationClearTargetState()
        {
            // Clears both the target transform and the target core, so HasTarget is false and
            // UpdateTarget starts a fresh search.
            if (core == null) return;
            core.SetTarget(null);
            core.SetTargetCore(null);
        }

        internal void ActivationSubscribeCoreLifecycleEvents()
        {
            // Each += here needs the matching -= in ActivationUnsubscribeCoreLifecycleEvents;
            // without it, a re-enabled summon would handle owner death and disable events twice.
            Core.OnCoreDeath += HandleOwnerDeath;
            Core.OnCoreDisable += HandleOwnerDisable;
        }
        internal void ActivationUnsubscribeCoreLifecycleEvents()
        {
            Core.OnCoreDeath -= HandleOwnerDeath;
            Core.OnCoreDisable -= HandleOwnerDisable;
        }
        /// <summary>
        /// Owner damage is listened to only when ShareOwnerAggro is enabled; the same flag should
        /// decide both subscribe and unsubscribe, so the pair stays balanced.
        /// </summary>
        internal bool ActivationShouldSubscribeOwnerDamage => ShareOwnerAggro;
        internal void ActivationSubscribeOwnerDamage() => DamageReceiver.OnDamage += HandleOwnerDamage;
        internal void ActivationUnsubscribeOwnerDamage() => DamageReceiver.OnDamage -= HandleOwnerDamage;
        internal void ActivationNotifyBeforeRemove() => NotifyBeforeRemove();

        // ==================== 目标 ====================

        public Transform SelectTarget()
        {
            // Selection rules live in SummonTargetSelector; a null return means no valid candidate
            // was found.
            return SummonTargetSelector.SelectBestTarget(this);
        }

        public void ClearTarget()
        {
            core.SetTarget(null);
            core.SetTargetCore(null);
        }

        /// <summary>
        /// Three cases: no live target means search for one; a target that fails validation is
        /// dropped without a new search until the next call; a valid target whose core has changed
        /// gets its cached core updated.
        /// </summary>
        private void UpdateTarget()
        {
            if (!HasTarget)
            {
                // Any stale or inactive target is cleared before the search, so a failed search
                // leaves no target at all.
                core.SetTarget(null);
                core.SetTargetCore(null);
                Transform newTarget = SelectTarget();
                if (newTarget != null)
                {
                    core.SetTarget(newTarget);
                    // The target core is resolved from the chosen transform and may be null if
                    // PhysicUtilities finds none.
                    Core newTargetCore = PhysicUtilities.GetCore(newTarget);
                    core.SetTargetCore(newTargetCore);
                }
                return;
            }

            // Checks the current target against TargetEntityTypes using SummonTargetSelector,
            // which returns the Core to cache when the target passes.
            if (!SummonTargetSelector.TryGetValidTargetCore(core.CurrentTarget, core, TargetEntityTypes, out Core validTargetCore))
            {
                core.SetTarget(null);
                core.SetTargetCore(null);
                return;
            }

            if (core.CurrentTargetCore != validTargetCore)
            {
                core.SetTargetCore(validTargetCore);
            }
        }

        // ==================== 主人事件 ====================

        private void HandleOwnerDeath(Core deadCore)
        {
            SummonOwnerLifecyclePolicy.HandleOwnerDeath(this, deadCore);
        }

        private void HandleOwnerDisable(Core disabledCore)
        {
            SummonOwnerLifecyclePolicy.HandleOwnerDisable(this, disabledCore);
        }

        private void HandleOwnerDamage(Core target, DamageData data)
        {
            // OnDamage reports damage to any receiver, so everything except hits on this summon's
            // owner is ignored here.
            if (target != OwnerCore) return;
            // Damage with no source core, or from a friendly source, produces no threat.
            if (data.SourceCore == null || data.SourceCore.IsFriendly) return;

            AggroManager aggroManager = MonoSingleton<AggroManager>.Instance;
            if (aggroManager is null) return;

            // Example: the owner takes 20 damage and ThreatMultiplier is 1.5, so an event of 30
            // Damage-type threat is emitted, with the summon's root as the first transform and the
            // attacker's root as the second.
            var aggroEvent = new AggroEvent(
                core.Root.transform,
                data.SourceCore.Root.transform,
                data.DamageAmount * ThreatMultiplier,
                ThreatType.Damage);
            aggroManager.Emit(ref aggroEvent);
        }

        // ==================== 移除 ====================

        public event Action<SummonComponent> OnBeforeDeath;
        public event Action<SummonComponent> OnBeforeRemove;
        /// <summary>
        /// Same moment as OnBeforeRemove, but typed by the runtime-handle interface for code that
        /// does not reference SummonComponent.
        /// </summary>
        public event Action<ISummonRuntimeHandle> BeforeRemove;

        public void Die()
        {
            // Die and Remove pass the work to SummonRemovalLifecyclePolicy; the private wrappers
            // below give that policy the death-effect, silent and notify paths.
            SummonRemovalLifecyclePolicy.Die(this);
        }

        public void Remove(SummonRemovalReason reason)
        {
            SummonRemovalLifecyclePolicy.Remove(this, reason);
        }

        private void RemoveWithDeathEffects()
        {
            SummonRemovalLifecyclePolicy.RemoveWithDeathEffects(this);
        }

        private void RemoveSilently()
        {
            SummonRemovalLifecyclePolicy.RemoveSilently(this);
        }

        private void NotifyBeforeRemove()
        {
            SummonRemovalLifecyclePolicy.NotifyBeforeRemove(this);
        }

        public float GetRemainingLifeTime()
        {
            // An unlimited lifetime is reported as float.MaxValue, which keeps comparisons like
            // "remaining < x" false.
            if (!EnableLifeTime || LifeTime <= 0f) return float.MaxValue;
            // Example: LifeTime 30, spawned at 10, now 25 gives 15; at now 45 the raw value would
            // be -5, which is clamped to 0.
            return Mathf.Max(0f, LifeTime - (SummonNow - spawnTime));
        }

        public void ExtendLifeTime(float seconds)
        {
            // Pushing spawnTime forward adds the same amount to the remaining lifetime; a negative
            // argument shortens it. Example: remaining 5 plus ExtendLifeTime(10) gives 15.
            spawnTime += seconds;
        }

        public void SetOwner(Core newOwner)
        {
            // Changing owners goes through SummonOwnerLifecyclePolicy rather than setting
            // OwnerCore directly.
            SummonOwnerLifecyclePolicy.SetOwner(this, newOwner);
        }

        // ==================== 生命周期 ====================

        protected override void Awake()
        {
            // spawnTime gets a baseline here so lifetime reads are meaningful even before
            // initialization, where it is reset again.
            base.Awake();
            spawnTime = SummonNow;
            RegisterSummonConditions();
        }

        private void Start()
        {
            // Start runs after Awake and OnEnable but before the first update, so a spawner that
            // calls Initialize right after instantiating wins, and this fallback is skipped.
            if (!isInitialized && core != null)
            {
                AutoInitialize(core);
            }
        }

        private void OnEnable()
        {
            SummonActivationLifecyclePolicy.OnEnable(this);
        }

        private void OnDisable()
        {
            SummonActivationLifecyclePolicy.OnDisable(this);
        }

        // ==================== 初始化 ====================

        /// <summary>
        /// 手动初始化（供 BossEmpowermentWeaponSO 等工具使用）
        /// </summary>
        public void Initialize(Core owner)
        {
            // Both short overloads forward to the three-argument form with null for the missing
            // values.
            Initialize(owner, null, null);
        }

        /// <summary>
        /// 手动初始化（供 BossEmpowermentWeaponSO 等工具使用）
        /// </summary>
        public void Initialize(Core owner, SummonSettings summonSettings)
        {
            Initialize(owner, summonSettings, null);
        }

        /// <summary>
        /// 手动初始化（供 BossEmpowermentWeaponSO 等工具使用）
        /// </summary>
        public void Initialize(Core owner, SummonSettings summonSettings, string summonEntityName)
        {
            // The entity name is taken only when it is not blank, and it is set before any
            // settings are applied because modifier lookups use it as their key.
            if (!string.IsNullOrWhiteSpace(summonEntityName))
            {
                SummonEntityName = summonEntityName;
            }

            // A null owner, or the owner already assigned, leaves ownership unchanged.
            if (owner != null && owner != OwnerCore)
            {
                SetOwner(owner);
            }

            if (isInitialized)
            {
                // Re-initializing an initialized summon only re-applies settings; it does not run
                // the initialization policy again.
                RefreshRuntimeSettingsForEntityModifiers(summonSettings);
                return;
            }

            // First-time setup, with summonSettings possibly null, is left to
            // SummonInitializationPolicy.
            SummonInitializationPolicy.InitializeWithSettings(this, summonSettings);
        }

        /// <summary>
        /// 自动初始化（从 spawnPoint 查找 owner）
        /// </summary>
        public void AutoInitialize(Core selfCore)
        {
            // Does nothing once initialized, so an explicit Initialize done earlier is not
            // overridden by the Start fallback.
            if (isInitialized) return;

            SummonInitializationPolicy.AutoInitialize(this, selfCore);
        }

        private void RefreshEntityFriendlyMarkVisibility()
        {
            var summonRoot = core != null ? core.Root : null;
            var entityBase = summonRoot != null ? summonRoot.GetComponent<EntityBase>() : null;
            // Summons whose root has no EntityBase are skipped without error.
            if (entityBase == null) return;
            entityBase.RefreshPresentationVisibility();
        }

        private static Core FindOwnerCoreFromSpawnPoint(Transform spawnPoint)
        {
            if (spawnPoint == null) return null;

            // Search order: the spawn point itself, then its parents (GetComponentInParent also
            // checks the object itself), then its children, including inactive ones.
            return spawnPoint.TryGetComponent(out Core ownCore) ? ownCore
                : spawnPoint.GetComponentInParent<Core>()
                ?? spawnPoint.GetComponentInChildren<Core>(true);
        }

        private void RegisterSummonConditions()
        {
            // Called from Awake and also exposed through InitializationRegisterConditions;
            // SummonConditionRegistrar decides what registering does.
            SummonConditionRegistrar.Register(this);
        }

        /// <summary>
        /// 将 SO 配置应用到组件字段。
        /// 数值类配置经实体级修改器（SummonSettingsModifierManager）按 <see cref="SummonEntityName"/> 修正。
        /// </summary>
        private void ApplySettings(SummonSettings s)
        {
            // 这些字段没有实体级修改器 SO 入口，保持静态
            EnableLifeTime = s.EnableLifeTime;
            // These non-numeric values and switches are copied as they are; the caller must pass a
            // non-null settings object because s is dereferenced without a check.
            DieWithOwner = s.DieWithOwner;
            ProgrammaticRemovalPresentation = s.ProgrammaticRemovalPresentation;
            ApplyTargetEntityTypes(s.ResolvedTargetEntityTypes);
            ShareOwnerAggro = s.ShareOwnerAggro;
            TeleportWhenTooFar = s.TeleportWhenTooFar;
            TeleportOffset = s.TeleportOffset;
            // Both radii are clamped, so a negative value in the asset becomes 0.
            SeparationRadius = Mathf.Max(0f, s.SeparationRadius);
            PlacementSearchRadius = Mathf.Max(0f, s.PlacementSearchRadius);
            BodyInteractionPolicy = s.BodyInteractionPolicy;
            EnableJump = s.EnableJump;
            CanDropThroughPlatform = s.CanDropThroughPlatform;

            // Numeric values go last, through the modifier manager, so ApplySettings always ends
            // with current modifier values.
            ApplyRuntimeSettings(s);
        }

        private void ApplyTargetEntityTypes(IReadOnlyList<SummonTargetEntityType> targetEntityTypes)
        {
            mappedTargetEntityTypes.Clear();

            // A null or empty list from the asset falls back to
            // SummonSettings.DefaultTargetEntityTypes.
            IReadOnlyList<SummonTargetEntityType> sourceTargetEntityTypes =
                targetEntityTypes != null && targetEntityTypes.Count > 0
                    ? targetEntityTypes
                    : SummonSettings.DefaultTargetEntityTypes;

            for (int i = 0; i < sourceTargetEntityTypes.Count; i++)
            {
                EntityType entityType = MapTargetEntityType(sourceTargetEntityTypes[i]);
                // Duplicates are skipped, and unknown enum values all map to Enemy. Example:
                // [Enemy, Enemy, Player] becomes [Enemy, Player].
                if (!mappedTargetEntityTypes.Contains(entityType))
                {
                    mappedTargetEntityTypes.Add(entityType);
                }
            }

            // The list can be empty here only if the default source list is empty too; then the
            // same three types as the static default are used.
            if (mappedTargetEntityTypes.Count == 0)
            {
                mappedTargetEntityTypes.Add(EntityType.Enemy);
                mappedTargetEntityTypes.Add(EntityType.BossEnemy);
                mappedTargetEntityTypes.Add(EntityType.Dummy);
            }

            // Exposes the live list, so TargetEntityTypes changes whenever this method runs again.
            TargetEntityTypes = mappedTargetEntityTypes;
        }

        private static EntityType MapTargetEntityType(SummonTargetEntityType targetEntityType)
        {
            switch (targetEntityType)
            {
                case SummonTargetEntityType.Enemy:
                    return EntityType.Enemy;
                case SummonTargetEntityType.BossEnemy:
                    return EntityType.BossEnemy;
                case SummonTargetEntityType.Dummy:
                    return EntityType.Dummy;
                case SummonTargetEntityType.Player:
                    return EntityType.Player;
                case SummonTargetEntityType.Friendly:
                    return EntityType.Friendly;
                case SummonTargetEntityType.Summon:
                    return EntityType.Summon;
                case SummonTargetEntityType.Neutral:
                    return EntityType.Neutral;
                case SummonTargetEntityType.Trap:
                    return EntityType.Trap;
                default:
                    // Any value not listed above maps to Enemy.
                    return EntityType.Enemy;
            }
        }

        private void RefreshRuntimeSettingsForEntityModifiers(SummonSettings summonSettings)
        {
            // Without an entity name there is nothing to refresh, and even a new settings object
            // passed in is ignored.
            if (string.IsNullOrWhiteSpace(SummonEntityName))
            {
                return;
            }

            // A different settings instance gets the full apply path, including floating setup and
            // friendly-mark refresh; the same or a null instance only recomputes modified numbers
            // below.
            if (summonSettings != null && !ReferenceEquals(summonSettings, settings))
            {
                settings = summonSettings;
                ApplySettings(settings);
                ApplyFloatingRuntimeSetup();
                RefreshEntityFriendlyMarkVisibility();
                return;
            }

            if (settings != null)
            {
                // Re-reading the same asset picks up modifier changes for this entity name without
                // redoing non-numeric setup.
                ApplyRuntimeSettings(settings);
            }
        }

        private void ApplyRuntimeSettings(SummonSettings s)
        {
            // Each value is the asset's base value run through SummonSettingsModifierManager for
            // this entity name, then clamped at zero by ResolveNonNegativeSetting.
            FollowDistance = ResolveNonNegativeSetting(SummonSettingStatType.FollowDistance, s.FollowDistance);
            MaxLeashDistance = ResolveNonNegativeSetting(SummonSettingStatType.MaxLeashDistance, s.MaxLeashDistance);
            LifeTime = ResolveNonNegativeSetting(SummonSettingStatType.LifeTime, s.LifeTime);
            AggroRange = ResolveNonNegativeSetting(SummonSettingStatType.AggroRange, s.AggroRange);
            ThreatMultiplier = ResolveNonNegativeSetting(SummonSettingStatType.ThreatMultiplier, s.ThreatMultiplier);
            MoveSpeed = ResolveNonNegativeSetting(SummonSettingStatType.MoveSpeed, s.MoveSpeed);
            JumpVelocity = ResolveNonNegativeSetting(SummonSettingStatType.JumpVelocity, s.JumpVelocity);
            JumpCooldown = ResolveNonNegativeSetting(SummonSettingStatType.JumpCooldown, s.JumpCooldown);
            MaxJumpHeight = ResolveNonNegativeSetting(SummonSettingStatType.MaxJumpHeight, s.MaxJumpHeight);
            AirControlMultiplier = ResolveNonNegativeSetting(SummonSettingStatType.AirControlMultiplier, s.AirControlMultiplier);
            GroundAheadCheckDistance = ResolveNonNegativeSetting(SummonSettingStatType.GroundAheadCheckDistance, s.GroundAheadCheckDistance);
            JumpHeightThreshold = ResolveNonNegativeSetting(SummonSettingStatType.JumpHeightThreshold, s.JumpHeightThreshold);
            StuckTimeout = ResolveNonNegativeSetting(SummonSettingStatType.StuckTimeout, s.StuckTimeout);

            // Floating values are refreshed with the other numbers, so modifier changes also reach
            // floating summons.
            ApplyFloatingSettings(s.FloatingSettings);
        }

        private void ApplyFloatingSettings(FloatingSettings floatingSettings)
        {
            // With no floating settings, the floating properties keep their defaults or earlier
            // values.
            if (floatingSettings == null) return;

            // 这些浮空移动字段已声明为 public 属性，直接 set 即可。
            FloatingChaseSpeed = ResolveNonNegativeSetting(SummonSettingStatType.FloatingChaseSpeed, floatingSettings.ChaseSpeed);
            FloatingMaxFollowDistance = ResolveNonNegativeSetting(SummonSettingStatType.FloatingMaxFollowDistance, floatingSettings.MaxFollowDistance);
            FloatingLosLostTimeout = ResolveNonNegativeSetting(SummonSettingStatType.FloatingLosLostTimeout, floatingSettings.LosLostTimeout);
            FloatingTiltAngle = ResolveNonNegativeSetting(SummonSettingStatType.FloatingTiltAngle, floatingSettings.TiltAngle);
            FloatingRotationSmoothSpeed = ResolveNonNegativeSetting(SummonSettingStatType.FloatingRotationSmoothSpeed, floatingSettings.RotationSmoothSpeed);
            FloatingAimMaxTilt = ResolveNonNegativeSetting(SummonSettingStatType.FloatingAimMaxTilt, floatingSettings.AimMaxTilt);
            FloatingAimDeadZone = ResolveNonNegativeSetting(SummonSettingStatType.FloatingAimDeadZone, floatingSettings.AimDeadZone);
            FloatingOrbitRadius = ResolveNonNegativeSetting(SummonSettingStatType.FloatingOrbitRadius, floatingSettings.OrbitRadius);
            FloatingOrbitSpeed = ResolveNonNegativeSetting(SummonSettingStatType.FloatingOrbitSpeed, floatingSettings.OrbitSpeed);
            FloatingPositionSmoothSpeed = ResolveNonNegativeSetting(SummonSettingStatType.FloatingPositionSmoothSpeed, floatingSettings.PositionSmoothSpeed);
        }

        /// <summary>
        /// Example: a modifier result of -2 becomes 0; a base of 5 modified to 6.5 stays 6.5.
        /// SummonEntityName is passed even when it is null.
        /// </summary>
        private float ResolveNonNegativeSetting(SummonSettingStatType statType, float baseValue) =>
            Mathf.Max(0f, SummonSettingsModifierManager.GetModifiedValue(SummonEntityName, statType, baseValue));

        // ==================== LogicUpdate ====================

        public override void LogicUpdate()
        {
            // All per-frame behaviour lives in SummonRuntimeUpdatePolicy; this override only
            // forwards to it.
            SummonRuntimeUpdatePolicy.LogicUpdate(this);
        }
        
        // ==================== 浮空轨道 ====================

        public float OrbitAngle { get; set; }

        /// <summary>
        /// Public and settable; nothing in this class changes it.
        /// </summary>
        public int OrbitIndex { get; set; }

        public FloatingSettings FloatingConfig => settings?.FloatingSettings;

        public bool IsFloating => settings != null && settings.IsFloating;

        public bool IsStationary => settings != null && settings.IsStationary;

        /// <summary>
        /// With no settings or floating settings, the lane id is 0.
        /// </summary>
        public int OrbitLaneId => FloatingConfig?.OrbitLaneId ?? 0;

        public readonly struct FloatingAttackRange
        {
            public FloatingAttackRange(float min, float max)
            {
                // Negative bounds are raised to 0, and reversed bounds are swapped. Example: (6,
                // 2) becomes Min 2 and Max 6; (-1, 4) becomes Min 0 and Max 4.
                min = Mathf.Max(0f, min);
                max = Mathf.Max(0f, max);
                if (min > max)
                {
                    float swap = max;
                    max = min;
                    min = swap;
                }

                Min = min;
                Max = max;
            }

            public float Min { get; }
            public float Max { get; }
            /// <summary>
            /// Example: Min 2 and Max 6 give a preferred distance of 4 and a spread of 2.
            /// </summary>
            public float PreferredDistance => (Min + Max) * 0.5f;
            public float SpreadDistance => PreferredDistance * 0.5f;

            public bool Contains(float distance)
            {
                // Both ends are inclusive, so exactly Min or exactly Max counts as in range.
                return distance >= Min && distance <= Max;
            }
        }

        public FloatingAttackRange GetFloatingAttackRange()
        {
            // The range comes from SummonFloatingAttackRangeResolver; the struct constructor then
            // keeps it ordered and non-negative.
            return SummonFloatingAttackRangeResolver.Resolve(this);
        }

        public bool FloatingReachedOrbit => SummonFloatingStateQueryPolicy.FloatingReachedOrbit(this);
        public bool FloatingInAttackRange => SummonFloatingStateQueryPolicy.FloatingInAttackRange(this);

        public void ApplyFloatingMovement(Vector3 currentPos, Vector3 newPos, Vector3 velocity, bool skipWallClamp = false)
        {
            // Movement, wall clamping and spring follow are done in
            // SummonFloatingMovementPipeline; skipWallClamp is passed through to it unchanged.
            SummonFloatingMovementPipeline.ApplyMovement(this, currentPos, newPos, velocity, skipWallClamp);
        }

        public void SpringFollowTo(Vector3 targetPos, bool skipWallClamp = false)
        {
            SummonFloatingMovementPipeline.SpringFollowTo(this, targetPos, skipWallClamp);
        }

        public static Vector3 ClampPositionByWall(Vector3 from, Vector3 to, float margin = 0.15f)
        {
            return SummonFloatingMovementPipeline.ClampPositionByWall(from, to, margin);
        }

        public static Vector3 ClampAboveGround(Vector3 pos, float minHeightAboveGround = 0.5f)
        {
            return SummonFloatingMovementPipeline.ClampAboveGround(pos, minHeightAboveGround);
        }

        /// <summary>
        /// A ref return lets the orbit policy read and write the private field in place.
        /// </summary>
        internal ref float FloatingOrbitSmoothedFacingX => ref smoothedFacingX;

        /// <summary>
        /// Public ref access to the spring velocity, so callers can change the stored value and not
        /// just a copy.
        /// </summary>
        public ref Vector3 SpringVelocity => ref _springVelocity;

        public Vector3 GetOrbitPosition()
        {
            return SummonFloatingOrbitPositionPolicy.GetOrbitPosition(this);
        }

        public Vector3 GetSafeOrbitPosition(out bool wasClamped)
        {
            return SummonFloatingOrbitPositionPolicy.GetSafeOrbitPosition(this, out wasClamped);
        }

        public static float CalculateOrbitAngle(float slotAngle, float orbitSpeed, float elapsedTime)
        {
            // Pure static helper: the result depends only on its three arguments.
            return SummonFloatingOrbitPositionPolicy.CalculateOrbitAngle(slotAngle, orbitSpeed, elapsedTime);
        }

        public void UpdateOrbitAngle(float deltaTime)
        {
            SummonFloatingOrbitPositionPolicy.UpdateOrbitAngle(this, deltaTime);
        }

        /// <summary>
        /// Passed by ref to the facing policy, which keeps its own flip timing here, separate from
        /// lastTurnTime.
        /// </summary>
        internal ref float FloatingLastFlipTime => ref lastFlipTime;

        public void SyncFacingToOwner()
        {
            SummonFloatingFacingPolicy.SyncFacingToOwner(this);
        }

        public float GetTiltAngle(Vector3 velocity)
        {
            return SummonFloatingMovementPipeline.GetTiltAngle(this, velocity);
        }

        public void UpdateFloatingRotation(Vector3 velocity)
        {
            SummonFloatingMovementPipeline.UpdateRotation(this, velocity);
        }

        public void InitializeFloatingCollision()
        {
            SummonFloatingRuntimeSetupPolicy.InitializeFloatingCollision(this);
        }

        public void ApplyFloatingRuntimeSetup()
        {
            // Floating collision setup and cleanup are done in SummonFloatingRuntimeSetupPolicy;
            // ApplyFloatingRuntimeSetup is also called when new settings are applied.
            SummonFloatingRuntimeSetupPolicy.ApplyFloatingRuntimeSetup(this);
        }

        public void CleanupFloatingRuntimeSetup()
        {
            SummonFloatingRuntimeSetupPolicy.CleanupFloatingRuntimeSetup(this);
        }

        public void ApplyBodyInteractionRuntimeSetup()
        {
            // Cleans up first so calling this twice does not stack ignore entries, and so a
            // switched policy restores normal collisions before returning.
            CleanupBodyInteractionRuntimeSetup();
            if (BodyInteractionPolicy != SummonBodyInteractionPolicy.NonBlockingDynamicBodies ||
                core?.Root == null)
            {
                return;
            }

            // Goes through every currently active core; cores that become active later need their
            // own RefreshBodyInteraction call.
            foreach (Core activeCore in CoreManager.ActiveCores)
            {
                RefreshBodyInteraction(activeCore);
            }
        }

        internal void RefreshBodyInteraction(Core targetCore)
        {
            // Skips self, null cores and cores that are not a dynamic body type, and does nothing
            // unless the policy is NonBlockingDynamicBodies.
            if (BodyInteractionPolicy != SummonBodyInteractionPolicy.NonBlockingDynamicBodies ||
                core?.Root == null ||
                targetCore == null ||
                targetCore == core ||
                !IsDynamicBodyCore(targetCore))
            {
                return;
            }

            // Colliders on inactive children are included, so they are covered once those children
            // are switched on.
            var sourceColliders = core.Root.GetComponentsInChildren<Collider2D>(true);
            var targetColliders = targetCore.Root.GetComponentsInChildren<Collider2D>(true);
            for (int sourceIndex = 0; sourceIndex < sourceColliders.Length; sourceIndex++)
            {
                var sourceCollider = sourceColliders[sourceIndex];
                // Trigger colliders are left alone, so trigger-based detection between the bodies
                // keeps working.
                if (sourceCollider == null || sourceCollider.isTrigger)
                {
                    continue;
                }

                for (int targetIndex = 0; targetIndex < targetColliders.Length; targetIndex++)
                {
                    var targetCollider = targetColliders[targetIndex];
                    if (targetCollider == null || targetCollider.isTrigger)
                    {
                        continue;
                    }

                    // Pairs already ignored are skipped, so this method never records a pair it
                    // did not change, and calling it again for the same core adds no duplicates.
                    if (Physics2D.GetIgnoreCollision(sourceCollider, targetCollider))
                    {
                        continue;
                    }

                    // Example: 2 solid summon colliders and 3 solid target colliders give up to 6
                    // recorded pairs.
                    Physics2D.IgnoreCollision(sourceCollider, targetCollider, true);
                    ignoredBodyColliderPairs.Add(
                        new IgnoredBodyColliderPair(sourceCollider, targetCollider));
                }
            }
        }

        public void CleanupBodyInteractionRuntimeSetup()
        {
            for (int i = 0; i < ignoredBodyColliderPairs.Count; i++)
            {
                var pair = ignoredBodyColliderPairs[i];
                // Pairs where either collider has been destroyed are skipped, since there is
                // nothing left to re-enable.
                if (pair.Source != null && pair.Target != null)
                {
                    Physics2D.IgnoreCollision(pair.Source, pair.Target, false);
                }
            }

            // The list is cleared whether or not each pair could be restored.
            ignoredBodyColliderPairs.Clear();
        }

        private readonly struct IgnoredBodyColliderPair
        {
            internal IgnoredBodyColliderPair(Collider2D source, Collider2D target)
            {
                Source = source;
                Target = target;
            }

            internal Collider2D Source { get; }
            internal Collider2D Target { get; }
        }

        private static bool IsDynamicBodyCore(Core targetCore)
        {
            // An inactive or missing root never counts as a dynamic body.
            if (targetCore.Root == null || !targetCore.Root.activeInHierarchy)
            {
                return false;
            }

            switch (targetCore.EntityType)
            {
                case EntityType.Enemy:
                case EntityType.BossEnemy:
                case EntityType.Summon:
                case EntityType.Neutral:
                case EntityType.Friendly:
                case EntityType.Dummy:
                    return true;
                // Player, Trap and any type not listed return false, so collisions with them are
                // left unchanged.
                default:
                    return false;
            }
        }

        #region Platform Navigation

        /// <summary>
        /// 是否被主人踩在头顶平台
        /// 用于 NPC/Summon 模式下的"主人在上面"判断
        /// </summary>
        public bool IsDirectlyBelowTargetPlatform() =>
            IsDirectlyBelowTarget(OwnerTransform);
        /// <summary>
        /// 当前是否被目标踩在平台上
        /// 通过发射射线检测目标下方是否有平台
        /// </summary>
        public bool IsDirectlyBelowTarget(Transform target) =>
            SummonPlatformProbe.IsDirectlyBelowTarget(this, target);

        /// <summary>
        /// 计算下平台边坐标（跳跃目标位置）
        /// </summary>
        public Vector2? GetEdgePositionForJump() =>
            GetEdgePositionForJump(OwnerTransform);

        /// <summary>
        /// 计算下平台边坐标（跳跃目标位置）
        /// </summary>
        /// <param name="target">目标对象（用于判断上下关系）</param>
        public Vector2? GetEdgePositionForJump(Transform target) =>
            SummonPlatformProbe.GetEdgePositionForJump(this, target);

        /// <summary>
        /// 检测头顶的平台列表
        /// </summary>
        /// <param name="maxHeight">检测的最大高度（向上）</param>
        /// <param name="horizontalOffset">横向偏移量</param>
        /// <returns>检测到的平台列表</returns>
        public List<PlatformInfo> DetectPlatformsAbove(float maxHeight, float horizontalOffset = 0f) =>
            SummonPlatformProbe.DetectPlatformsAbove(this, maxHeight, horizontalOffset);

        /// <summary>
        /// 平台信息结构体
        /// </summary>
        public struct PlatformInfo
        {
            public Vector2 Position;    // 平台位置
            public float Height;        // 平台高度（相对于召唤物）
            public bool IsOneWay;       // 是否是单向平台
            public Collider2D Collider; // 碰撞体引用

            /// <summary>
            /// Validity depends only on the collider reference; a default-constructed PlatformInfo
            /// is invalid.
            /// </summary>
            public bool IsValid => Collider != null;
        }

        /// <summary>
        /// 获取下一跳目标（用于小怪寻路）
        /// </summary>
        public PlatformInfo GetNextJumpTarget() =>
            SummonPlatformProbe.GetNextJumpTarget(this);

        /// <summary>
        /// 计算跳跃初速度以达到目标高度
        /// 使用公式：v0 = sqrt(2 * g * h)
        /// </summary>
        /// <param name="targetHeight">目标高度</param>
        /// <param name="overshoot">超调系数（默认1.3，确保跳得比平台高）</param>
        /// <returns>跳跃初速度</returns>
        public float CalculateJumpVelocity(float targetHeight, float overshoot = 1.3f)
        {
            // 目标高度为0或负数时，直接使用基础跳跃速度
            if (targetHeight <= 0)
            {
                // Also covers the case where the target is at or below the summon, which needs no
                // height calculation.
                return JumpVelocity;
            }

            // Gravity is the absolute world y gravity times the Rigidbody2D gravityScale, looked
            // up on each call; without a Rigidbody2D the scale is 1.
            float gravity = Mathf.Abs(Physics2D.gravity.y);
            Rigidbody2D rb = core.Root.GetComponent<Rigidbody2D>();
            float gravityScale = rb != null ? rb.gravityScale : 1f;
            // Example: g 9.81, scale 3, height 2, overshoot 1.3 gives sqrt(2*29.43*2*1.3) ≈ 12.37,
            // raised to the base JumpVelocity 14; height 4 gives about 17.49, which is kept.
            float effectiveGravity = gravity * gravityScale;

            // 使用超调系数确保跳得比目标高
            float jumpVelocity = Mathf.Sqrt(2f * effectiveGravity * targetHeight * overshoot);

            // 确保跳跃速度不低于基础跳跃速度
            return Mathf.Max(jumpVelocity, JumpVelocity);
        }

        /// <summary>
        /// 根据主人高度动态计算跳跃速度
        /// 用于跟随主人跳跃时自动计算所需速度
        /// </summary>
        /// <returns>建议的跳跃速度</returns>
        public float GetSmartJumpVelocity()
        {
            // Without an active owner there is no height to match, so the base jump velocity is
            // used.
            if (!HasOwner) return JumpVelocity;

            float ownerGroundY = GetOwnerGroundY();
            float myGroundY = GetMyGroundY();
            float heightDiff = ownerGroundY - myGroundY;

            // Example: owner ground at 6 and own ground at 0 gives a difference of 6, which is
            // capped to MaxJumpHeight 4 before the velocity is computed.
            if (heightDiff <= 0) return JumpVelocity; // 目标更低，正常跳跃

            // 限制最大高度
            heightDiff = Mathf.Min(heightDiff, MaxJumpHeight);

            // 使用超调系数计算跳跃速度
            return CalculateJumpVelocity(heightDiff, 1.3f);
        }

        /// <summary>
        /// 获取主人脚下地面Y坐标
        /// </summary>
        private float GetOwnerGroundY() =>
            SummonJumpDropPolicy.GetOwnerGroundY(this);

        /// <summary>
        /// 获取自己脚下地面Y坐标
        /// </summary>
        private float GetMyGroundY() =>
            SummonJumpDropPolicy.GetMyGroundY(this);

        /// <summary>
        /// 检查是否可以跳跃
        /// </summary>
        public bool CanJump() => SummonJumpDropPolicy.CanJump(this);

        /// <summary>
        /// 检查主人是否在上方（高于自己）
        /// </summary>
        public bool IsOwnerAbove() => SummonJumpDropPolicy.IsOwnerAbove(this);

        /// <summary>
        /// 检查主人是否在下方（低于自己）
        /// </summary>
        public bool IsOwnerBelow() => SummonJumpDropPolicy.IsOwnerBelow(this);

        /// <summary>
        /// 检查头顶是否有天花板
        /// </summary>
        public bool HasCeiling() => SummonJumpDropPolicy.HasCeiling(this);

        /// <summary>
        /// 检查前方是否有地面（不是悬崖）
        /// </summary>
        /// <returns>true=有地面，false=是悬崖应该跳跃</returns>
        public bool HasGroundAhead() => SummonJumpDropPolicy.HasGroundAhead(this);

        /// <summary>
        /// 检查指定方向是否有地面
        /// </summary>
        /// <param name="direction">方向（1=右，-1=左）</param>
        /// <param name="checkDistance">检查距离（如果小于0则使用GroundAheadCheckDistance）</param>
        /// <returns>true=有地面，false=无地面</returns>
        public bool HasGroundInDirection(int direction, float checkDistance = -1f) =>
            SummonJumpDropPolicy.HasGroundInDirection(this, direction, checkDistance);

        /// <summary>
        /// 检查前方是否有可跳跃的墙壁
        /// </summary>
        public bool HasJumpableWall() => SummonJumpDropPolicy.HasJumpableWall(this);

        /// <summary>
        /// 判断是否应该执行跳跃
        /// </summary>
        public bool ShouldJump() => SummonJumpDropPolicy.ShouldJump(this);

        /// <summary>
        /// 判断是否应该下落穿透平台
        /// </summary>
        public bool ShouldDropDown() => SummonJumpDropPolicy.ShouldDropDown(this);

        /// <summary>
        /// 记录跳跃执行（用于冷却计算）
        /// </summary>
        public void OnJump() => lastJumpTime = SummonNow;

        /// <summary>
        /// Uses the same timestamp as TryFlip, so a turn made elsewhere also starts the flip
        /// cooldown.
        /// </summary>
        public void OnTurn() => lastTurnTime = SummonNow;

        public bool TryFlip()
        {
            // Example: with the last turn at 10.0, a call at 10.6 is refused and a call at 11.0
            // flips.
            if (SummonNow - lastTurnTime < TurnCooldown)
                return false;

            // The timestamp is updated even when Movement is missing and no flip happens.
            lastTurnTime = SummonNow;
            Movement?.Flip();
            return true;
        }

        // ==================== 地面状态 ====================

        public bool IsGrounded => CollisionSenses != null && CollisionSenses.Ground;
        /// <summary>
        /// IsGrounded above and IsInAir are both false when CollisionSenses is missing, so they are
        /// not simple opposites.
        /// </summary>
        public bool IsInAir => CollisionSenses != null && !CollisionSenses.Ground;

        /// <summary>路径是否可通行（用于显示警告）</summary>
        public bool HasValidPath() => _navigationController.HasValidPath;

        /// <summary>寻路是否仍在进行中（查询未完成）</summary>
        public bool HasPendingPathQuery() => _navigationController.HasPendingPathQuery;

        /// <summary>是否有待执行的跳跃/掉落</summary>
        public bool HasPendingJumpOrFall() => _navigationController.HasPendingJumpOrFall();

        /// <summary>
        /// 将目标位置投影到地表（使其 Y 坐标贴地）
        /// 用于平台寻路，确保目标点是可行走的地面而非悬空
        /// </summary>
        private Vector3 GetGroundPosition(Vector3 targetPos)
        {
            // Without collision senses the target is returned unchanged instead of being snapped
            // to ground.
            if (CollisionSenses == null) return targetPos;
            return PlatformTargetProjection.ProjectTargetToGround(
                targetPos,
                CollisionSenses.WhatIsAllPlatform,
                1.5f);
        }

        /// <summary>主人是否正在跳上升阶段</summary>
        private bool IsOwnerJumpingUp() => SummonJumpDropPolicy.IsOwnerJumpingUp(this);

        /// <summary>主人是否起跳处于空中</summary>
        private bool IsOwnerJumpingInPlace() => SummonJumpDropPolicy.IsOwnerJumpingInPlace(this);

        /// <summary>主人是否在地面上</summary>
        private bool IsOwnerGrounded() => SummonJumpDropPolicy.IsOwnerGrounded(this);

        /// <summary>
        /// More internal aliases, so the navigation and recovery code can call the private owner
        /// and ground helpers.
        /// </summary>
        internal bool NavigationIsOwnerJumpingInPlace() => IsOwnerJumpingInPlace();
        internal float NavigationOwnerGroundY() => GetOwnerGroundY();
        internal Vector3 NavigationGroundPosition(Vector3 rawTarget) => GetGroundPosition(rawTarget);
        internal Vector2? NavigationEdgePositionForJump() => GetEdgePositionForJump();
        internal bool NavigationIsOwnerGrounded() => IsOwnerGrounded();
        internal bool NavigationIsDirectlyBelowTargetPlatform() =>
            IsDirectlyBelowTargetPlatform();
        internal bool NavigationIsOwnerBelow() => IsOwnerBelow();
        internal bool RecoveryIsOwnerGrounded() => IsOwnerGrounded();

        #endregion

        #region Original Methods

        public void TeleportToOwner()
        {
            if (!HasOwner) return;
            Vector3 ownerPos = OwnerTransform.position;
            var movement = core.GetCoreComponent<Movement>();
            // Without a Movement component the facing defaults to 1, so the offset is applied to
            // the right.
            int facing = movement != null ? movement.FacingDirection : 1;
            // Example: owner at (10, 2), offset (1.5, 0) and facing -1 give (8.5, 2).
            Vector3 teleportPos = new Vector3(ownerPos.x + TeleportOffset.x * facing, ownerPos.y + TeleportOffset.y, ownerPos.z);
            SummonManager summonManager = MonoSingleton<SummonManager>.Instance;
            // When a SummonManager exists, the placement resolver may change the position; if it
            // finds no valid spot the teleport is cancelled. Without a manager the raw offset
            // position is used.
            if (summonManager != null &&
                !SummonPlacementResolver.TryResolve(
                    summonManager,
                    OwnerCore,
                    teleportPos,
                    settings,
                    this,
                    out teleportPos))
            {
                return;
            }

            // Keeps the summon's own z depth instead of the owner's.
            teleportPos = GameplayRenderDepthPolicy.PreserveDepth(
                teleportPos,
                core.Root.transform.position.z);
            core.Root.transform.position = teleportPos;
            // After teleporting, the old target is dropped and the velocity is zeroed, so no
            // leftover chase or momentum carries over.
            ClearTarget();
            movement?.SetVelocityZero();
        }

        #endregion
    }
}
