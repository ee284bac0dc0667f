/*
 * Turns a Core-based entity into breakable scenery whose durability is a hit count. Health is
 * initialised to RequiredHitCount. TryAcceptHitSequence lets each attack sequence id count only
 * once. When Health reaches zero, HandleDurabilityDepleted hides the renderers, disables the
 * colliders and spawns pooled fragments, with optional particles and sound. Renderers and
 * colliders that are not assigned are found automatically. Their enabled states are captured once,
 * so ResetState can restore the object for reuse; OnEnable subscribes to Health and resets, and
 * OnDisable unsubscribes. OnValidate reports setup errors in the editor, and runtime gaps log at
 * most one warning per reset.
 */
using System.Collections.Generic;
using UnityEngine;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.Utilities;

namespace DALROVO
{
    /// <summary>把整个 Core 树视为一个可被武器多次命中的环境破坏物。</summary>
    [DefaultExecutionOrder(100)]
    [DisallowMultipleComponent]
    public sealed class SceneDestructible : CoreComponent, IHitCountDurability
    {
        /// <summary>
        /// ResetState raises values below 1 to 1, so at least one hit is always needed.
        /// </summary>
        [field: SerializeField, Min(1), Tooltip("破坏物被有效武器攻击命中多少次后破碎。")]
        public int RequiredHitCount { get; private set; } = 1;
        [SerializeField, Tooltip("破碎时会隐藏的本体渲染器；留空时自动查找。")] private Renderer[] intactRenderers;
        [SerializeField, Tooltip("接收武器命中的 Trigger 碰撞体；留空时自动查找 Damageable 层碰撞体。")] private Collider2D[] hitColliders;
        [SerializeField, Tooltip("破碎时会关闭的实体阻挡碰撞体；留空时自动读取 CollisionSenses。")] private Collider2D[] blockingColliders;
        [SerializeField, Tooltip("破碎后从 EnvironmentDebris 对象池生成的碎块控制器。")] private PooledFragmentController fragmentPrefab;
        [SerializeField, Tooltip("耐久归零时从对象池生成的可选粒子；不要与碎块 Prefab 配置为同一对象。")] private GameObject breakParticlePrefab;
        [SerializeField, Tooltip("耐久归零时播放的可选音效。")] private AudioClip breakAudioClip;
        /// <summary>
        /// Sequence ids already counted since the last reset. It grows with each accepted id until
        /// ResetState clears it.
        /// </summary>
        private readonly HashSet<long> processedSequences = new HashSet<long>();
        private Stats stats;
        private Movement movement;
        private DamageReceiver damageReceiver;
        private KnockBackReceiver knockBackReceiver;
        /// <summary>
        /// Each array matches its renderer or collider array by index.
        /// </summary>
        private bool[] initialRendererStates;
        private bool[] initialHitColliderStates;
        private bool[] initialBlockingColliderStates;
        private bool initialStatesCached;
        /// <summary>
        /// Limits WarnOnce to one message until the next ResetState.
        /// </summary>
        private bool warningLogged;

        /// <summary>
        /// Reads the current Health as an int; returns 0 when no Stats was found.
        /// </summary>
        public int RemainingHitCount => stats ? stats.Health.CurrentValueInt : 0;

        public bool IsBroken { get; private set; }

        /// <summary>
        /// Core components are resolved first because ResolveReferences reads damageReceiver.Coll.
        /// States are then cached before anything can be disabled.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            ResolveCoreComponents();
            // Registers the entity as Destructible, using the Core root's transform or this
            // transform when there is no root.
            if (core) core.SetEntityType(EntityType.Destructible, core.Root ? core.Root.transform : transform, true);
            ResolveReferences();
            CacheInitialStates();
            movement?.ConfigureAnchoredBody();
        }

        private void OnEnable()
        {
            ResolveCoreComponents();
            // Subscribing before ResetState means the Health initialised there already has the
            // break handler attached.
            if (stats) stats.Health.OnCurrentValueZero += HandleDurabilityDepleted;
            ResetState();
        }

        private void OnDisable()
        {
            // Balances the subscription made in OnEnable, so a disabled object ignores Health
            // reaching zero.
            if (stats) stats.Health.OnCurrentValueZero -= HandleDurabilityDepleted;
        }

        // 同一挥砍序号只消耗一次耐久，即使多个子碰撞体同时接触武器。
        public bool TryAcceptHitSequence(long sequenceId)
        {
            // Rejects a hit when the object is broken, when the id is zero or negative, or when
            // HashSet.Add finds a duplicate. Ids 7 then 7 return true then false. This method only
            // records acceptance and does not change Health.
            if (IsBroken || sequenceId <= 0L || !processedSequences.Add(sequenceId)) return false;
            return true;
        }

        /// <summary>恢复本体可见性、重置耐久并清空命中去重状态。</summary>
        public void ResetState()
        {
            // Resolving and caching are repeated so that a reset before Awake still works. After
            // the first call, CacheInitialStates does nothing.
            ResolveCoreComponents();
            ResolveReferences();
            CacheInitialStates();
            IsBroken = false;
            processedSequences.Clear();
            warningLogged = false;
            // Corrects out-of-range values such as 0 to 1 before they reach Health.Init.
            RequiredHitCount = Mathf.Max(1, RequiredHitCount);
            movement?.ConfigureAnchoredBody();
            RestoreStates(intactRenderers, initialRendererStates);
            RestoreStates(hitColliders, initialHitColliderStates);
            RestoreStates(blockingColliders, initialBlockingColliderStates);
            if (core) core.SetEntityType(EntityType.Destructible, core.Root ? core.Root.transform : transform, true);
            // Health is set to RequiredHitCount hits. Without Stats the object cannot break
            // through durability, and only a warning is logged.
            if (stats) stats.Health.Init(RequiredHitCount, true, false, true, true);
            else WarnOnce("缺少 Stats；无法初始化次数耐久。");
        }

        /// <summary>耐久归零后的唯一干净破碎出口。</summary>
        private void HandleDurabilityDepleted()
        {
            // Guards against repeated zero events, so the break effects run once per reset.
            if (IsBroken) return;
            IsBroken = true;
            // The broken state is applied before any spawning, so a missing prefab or pool still
            // leaves the object broken.
            SetEnabled(intactRenderers, false);
            SetEnabled(hitColliders, false);
            SetEnabled(blockingColliders, false);

            // The impact point falls back to this transform when there is no DamageReceiver.
            Vector2 worldPosition = damageReceiver ? damageReceiver.Position : (Vector2)transform.position;
            Vector2 direction = ResolveApproachDirection();
            // Strength is 0 when there is no KnockBackReceiver.
            float strength = knockBackReceiver?.CurrentKnockBackData.Strength ?? 0f;
            if (!fragmentPrefab)
            {
                WarnOnce("未配置碎块 Prefab；破坏状态已完成，但不会生成碎块。");
            }
            else if (!PersistentSingleton<AssetsManager>.Instance)
            {
                WarnOnce("AssetsManager 不可用；破坏状态已完成，但无法生成池化碎块。");
            }
            else
            {
                // The fragment spawns at this transform, while the impact point and direction go
                // into the burst context.
                PooledFragmentController fragment = AssetsManager.Spawn<PooledFragmentController>(
                    fragmentPrefab, transform.position, transform.rotation, PoolType.EnvironmentDebris);
                if (fragment)
                {
                    // Fragments inherit the root's (or, without a root, this object's) world scale,
                    // so a root scaled by 2 with a fragment localScale of 1 gives a burst scale of 2.
                    Vector3 worldScale = Vector3.Scale(fragmentPrefab.transform.localScale,
                        (core && core.Root ? core.Root.transform : transform).lossyScale);
                    fragment.Burst(new FragmentBurstContext(transform.position, worldScale, worldPosition,
                        direction, strength));
                }
                else
                {
                    WarnOnce("碎块 Prefab 池化生成失败；请检查 AssetsManager 池初始化与 Prefab 引用。");
                }
            }

            // When the particle prefab is the fragment's GameObject, the particle spawn is skipped
            // so the same object is not spawned twice.
            if (breakParticlePrefab && fragmentPrefab && breakParticlePrefab == fragmentPrefab.gameObject)
                WarnOnce("破碎粒子 Prefab 与碎块 Prefab 相同，已跳过重复生成。");
            else if (breakParticlePrefab && PersistentSingleton<AssetsManager>.Instance)
                AssetsManager.Spawn<GameObject>(breakParticlePrefab, worldPosition, PoolType.EnvironmentDebris);
            // Sound plays only when both a clip and the AudioManager are present.
            if (breakAudioClip && PersistentSingleton<AudioManager>.Instance)
                PersistentSingleton<AudioManager>.Instance.PlayRandomSFXAudio(breakAudioClip);
        }

        /// <summary>优先使用最后一次击退方向，其次回退到伤害方向与世界上方。</summary>
        private Vector2 ResolveApproachDirection()
        {
            if (knockBackReceiver != null)
            {
                KnockBackData data = knockBackReceiver.CurrentKnockBackData;
                // The x angle is mirrored by Direction. Angle (1, 0.5) with Direction -1 gives
                // (-1, 0.5), which is then normalised.
                Vector2 knockback = new Vector2(data.Angle.x * data.Direction, data.Angle.y);
                // Anything with a squared length at or below 1e-6 counts as no knockback and falls
                // through to the hit direction.
                if (knockback.sqrMagnitude > 1e-6f) return knockback.normalized;
            }

            int hitDirection = damageReceiver ? damageReceiver.CurrentDamageData.HitDir : 0;
            // HitDir -1 gives left and 1 gives right; 0 or no receiver gives straight up.
            return hitDirection != 0 ? Vector2.right * hitDirection : Vector2.up;
        }

        private void ResolveCoreComponents()
        {
            if (!core) return;
            // ??= only fills fields that are still null, so repeated calls keep the components
            // found first.
            stats ??= core.GetCoreComponent<Stats>();
            movement ??= core.GetCoreComponent<Movement>();
            damageReceiver ??= core.GetCoreComponent<DamageReceiver>();
            knockBackReceiver ??= core.GetCoreComponent<KnockBackReceiver>();
        }

        /// <summary>在 Core 根节点（或挂载者自身）及所有子节点中查找本体和受击体，减少 Prefab 子结构假设。</summary>
        private void ResolveReferences()
        {
            // Includes inactive children and searches from the Core root when there is one,
            // otherwise from this object.
            if (intactRenderers == null || intactRenderers.Length == 0)
                intactRenderers = core && core.Root ? core.Root.GetComponentsInChildren<Renderer>(true) : GetComponentsInChildren<Renderer>(true);

            // Prefers the DamageReceiver's collider; otherwise it falls back to the
            // Damageable-layer search.
            if (hitColliders == null || hitColliders.Length == 0)
                hitColliders = damageReceiver && damageReceiver.Coll
                    ? new[] { damageReceiver.Coll }
                    : FindHitColliders();

            if (blockingColliders == null || blockingColliders.Length == 0)
            {
                CollisionSenses senses = core ? core.GetComponentInChildren<CollisionSenses>(true) : null;
                // Without a CollisionSenses collider the array is empty, so breaking disables no
                // blocking body.
                blockingColliders = senses && senses.Coll
                    ? new[] { senses.Coll }
                    : System.Array.Empty<Collider2D>();
            }
        }

        /// <summary>只捕获第一次破碎前的状态，后续重置可反复恢复原始可见性。</summary>
        private void CacheInitialStates()
        {
            // Runs once, on the first call, which comes from Awake before any break, so later
            // resets restore the pre-break visibility.
            if (initialStatesCached) return;
            initialStatesCached = true;
            initialRendererStates = CaptureStates(intactRenderers);
            initialHitColliderStates = CaptureStates(hitColliders);
            initialBlockingColliderStates = CaptureStates(blockingColliders);
        }

        private static bool[] CaptureStates(Renderer[] renderers)
        {
            // A null array gives an empty state array, and a destroyed element records false.
            bool[] states = new bool[renderers != null ? renderers.Length : 0];
            for (int i = 0; i < states.Length; i++) states[i] = renderers[i] && renderers[i].enabled;
            return states;
        }

        private static bool[] CaptureStates(Collider2D[] colliders)
        {
            bool[] states = new bool[colliders != null ? colliders.Length : 0];
            for (int i = 0; i < states.Length; i++) states[i] = colliders[i] && colliders[i].enabled;
            return states;
        }

        private static void RestoreStates(Renderer[] renderers, bool[] states)
        {
            if (renderers == null || states == null) return;
            // Iterates to the shorter of the two lengths, so elements beyond the captured states
            // stay as they are.
            for (int i = 0; i < renderers.Length && i < states.Length; i++)
                if (renderers[i]) renderers[i].enabled = states[i];
        }

        private static void RestoreStates(Collider2D[] colliders, bool[] states)
        {
            if (colliders == null || states == null) return;
            for (int i = 0; i < colliders.Length && i < states.Length; i++)
                if (colliders[i]) colliders[i].enabled = states[i];
        }

        private static void SetEnabled(Renderer[] renderers, bool enabled)
        {
            if (renderers == null) return;
            // Null elements are skipped, so destroyed renderers do not stop the loop.
            for (int i = 0; i < renderers.Length; i++) if (renderers[i]) renderers[i].enabled = enabled;
        }

        private static void SetEnabled(Collider2D[] colliders, bool enabled)
        {
            if (colliders == null) return;
            // Null elements are skipped here as well, so destroyed colliders do not stop the loop.
            for (int i = 0; i < colliders.Length; i++) if (colliders[i]) colliders[i].enabled = enabled;
        }

        /// <summary>缺失依赖只警告一次，并附带对象路径降低定位成本。</summary>
        private void WarnOnce(string message)
        {
            if (warningLogged) return;
            warningLogged = true;
            // The object is passed as context, so clicking the log in the editor selects it.
            Debug.LogWarning($"[SceneDestructible] {message} 对象：{GetObjectPath(transform)}", this);
        }

        private static string GetObjectPath(Transform target)
        {
            // Builds the path from the leaf upward, e.g. "Root/Body/Self".
            string path = target.name;
            while (target.parent)
            {
                target = target.parent;
                path = $"{target.name}/{path}";
            }
            return path;
        }

        /// <summary>编辑期提前暴露常见的组件与碰撞层配置错误。</summary>
        private void OnValidate()
        {
            // Uses a Core on this object first, then the nearest parent Core, including inactive
            // ones.
            Core ownerCore = TryGetComponent<Core>(out var ownCore) ? ownCore : GetComponentInParent<Core>(true);
            if (!ownerCore)
            {
                Debug.LogError("[SceneDestructible] 必须挂在轻量 Entity 的 Core 节点或其子节点。", this);
                return;
            }
            Stats stats = ownerCore.GetComponentInChildren<Stats>(true);
            DamageReceiver damageReceiver = ownerCore.GetComponentInChildren<DamageReceiver>(true);
            KnockBackReceiver knockBackReceiver = ownerCore.GetComponentInChildren<KnockBackReceiver>(true);
            if (!stats || !damageReceiver || !knockBackReceiver)
                Debug.LogError("[SceneDestructible] 轻量 Entity 必须配置 Stats、DamageReceiver 和 KnockBackReceiver。", this);

            // NameToLayer returns -1 when the layer is missing. No collider sits on -1, so this
            // check then reports nothing.
            int damageableLayer = LayerMask.NameToLayer("Damageable");
            foreach (Collider2D collider in ownerCore.GetComponentsInChildren<Collider2D>(true))
            {
                // Damageable colliders must be triggers; solid ones are flagged on the collider
                // itself.
                if (collider && collider.gameObject.layer == damageableLayer && !collider.isTrigger)
                    Debug.LogError("[SceneDestructible] Damageable 命中 Collider2D 必须是 Trigger。", collider);
            }
        }

        private Collider2D[] FindHitColliders()
        {
            int damageableLayer = LayerMask.NameToLayer("Damageable");
            // Searches the Core root when there is one, otherwise this object, including inactive
            // children.
            Collider2D[] candidates = (core && core.Root ? core.Root : gameObject).GetComponentsInChildren<Collider2D>(true);
            // Without a Damageable layer, every collider found is returned unfiltered.
            if (damageableLayer < 0) return candidates;

            List<Collider2D> result = new List<Collider2D>(candidates.Length);
            for (int i = 0; i < candidates.Length; i++)
            {
                if (candidates[i] && candidates[i].gameObject.layer == damageableLayer) result.Add(candidates[i]);
            }
            return result.ToArray();
        }
    }
}
