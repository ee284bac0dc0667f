/*
 * Plays a one-shot scatter of child pieces for a pooled object and later hands the object back. On
 * first use it snapshots each piece's local transform, activation and Rigidbody2D settings. Every
 * burst restores that snapshot, pushes each active piece with an impulse and a random spin, then
 * arms a lifetime. Update then reclaims the object once all active pieces fall below a Y threshold
 * or the environment clock passes the delay. Subclasses supply their own pieces and call
 * PrepareFragmentBurst, then apply their own forces, then call StartFragmentLifetime, in that
 * order.
 */
using System;
using System.Collections.Generic;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Immutable burst input; a negative CleanupDelay, the default, means the controller's
    /// serialized delay is used, and HitPoint matters only when Direction is near zero.
    /// </summary>
    public readonly struct FragmentBurstContext
    {
        public Vector3 Position { get; }
        public Vector3 Scale { get; }
        public Vector2 HitPoint { get; }
        public Vector2 Direction { get; }
        public float Strength { get; }
        public float CleanupDelay { get; }

        public FragmentBurstContext(Vector3 position, Vector3 scale, Vector2 hitPoint, Vector2 direction, float strength, float cleanupDelay = -1f)
        {
            Position = position;
            Scale = scale;
            HitPoint = hitPoint;
            Direction = direction;
            Strength = strength;
            CleanupDelay = cleanupDelay;
        }
    }

    /// <summary>可复用的可破坏物碎片爆散。循环使用场景预配置碎片。</summary>
    public class PooledFragmentController : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("参与爆散的碎片子物体。运行时也会收集本控制器下遗漏的 Rigidbody2D / Collider2D 碎片，不回写 Prefab；缺少的刚体会自动补齐。")]
        private List<GameObject> pieces = new List<GameObject>();

        [SerializeField]
        [Tooltip("爆散后经过该秒数自动回收到对象池。设为 0 时完全关闭按时间回收，只保留坠落高度回收。")]
        [Min(0f)]
        private float cleanupDelay;

        [SerializeField]
        [Min(0f)]
        [Tooltip("命中没有提供有效击退强度时使用的爆散冲量。运行时存在 CoreCompConfig 时，仍会复用尸体的最小力与力度倍率。")]
        private float defaultBurstStrength = 8f;

        [SerializeField]
        [Tooltip("仅在 CoreCompConfig 不可用时使用；正常运行时复用尸体的 ForceScale。")]
        private Vector2 forceScaleRange = new Vector2(0.8f, 1.2f);

        [SerializeField]
        [Tooltip("仅在 CoreCompConfig 不可用时使用；正常运行时复用尸体的 SpinImpulseRange。")]
        private Vector2 torqueImpulseRange = new Vector2(0.05f, 0.2f);

        [SerializeField]
        [Tooltip("当所有激活碎片都低于该世界 Y 坐标时立即回收，作为掉出场景的兜底。")]
        private float fallbackYThreshold = -100f;

        /// <summary>
        /// Keyed by piece object; holds the snapshot taken when each piece was first cached, and
        /// its count is PieceCount.
        /// </summary>
        private readonly Dictionary<GameObject, FragmentPieceState> pieceStates = new Dictionary<GameObject, FragmentPieceState>();
        private readonly IGameplayClock environmentClock = GameplayClock.For(TimeDomain.Environment);
        private bool initialized;
        /// <summary>
        /// Gates Update; set only by StartFragmentLifetime and cleared by preparing, disabling or
        /// returning to the pool.
        /// </summary>
        private bool burstActive;
        /// <summary>
        /// Zero turns off timed cleanup for the current burst; the fall check still runs.
        /// </summary>
        private float activeCleanupDelay;
        private float cleanupElapsed;

        protected virtual IReadOnlyList<GameObject> ConfiguredPieces => pieces;
        protected virtual bool AutoDiscoverPieces => true;
        protected int PieceCount => pieceStates.Count;

        /// <summary>
        /// Caches pieces early; PrepareFragmentBurst and GetFragmentRigidbody also initialize on
        /// demand, so calls made before Awake still find the pieces.
        /// </summary>
        protected virtual void Awake()
        {
            EnsureInitialized();
        }

        protected virtual void OnDisable()
        {
            burstActive = false;
            cleanupElapsed = 0f;
        }

        private void Update()
        {
            if (!burstActive)
            {
                return;
            }

            // The fall check runs before the timer, so it applies even when timed cleanup is off;
            // with no active pieces it is true and the object returns on the next Update.
            if (AreAllActivePiecesBelowThreshold())
            {
                ReturnToPool();
                return;
            }

            if (activeCleanupDelay <= 0f)
            {
                return;
            }

            // Negative clock steps are clamped so elapsed time never runs backwards.
            cleanupElapsed += Mathf.Max(0f, environmentClock.DeltaTime);
            if (cleanupElapsed >= activeCleanupDelay)
            {
                ReturnToPool();
            }
        }

        public void Burst(in FragmentBurstContext context)
        {
            PrepareFragmentBurst(context, true);

            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }

            // One force scale is drawn per burst and shared by all pieces, so ResolveCorpseForce
            // does not draw its own for each piece.
            var config = ConfigInitSingleton<CoreCompConfig>.Current;
            var fallbackForceScale = config
                ? UnityEngine.Random.Range(config.ForceScale.Min, config.ForceScale.Max)
                : UnityEngine.Random.Range(Mathf.Min(forceScaleRange.x, forceScaleRange.y), Mathf.Max(forceScaleRange.x, forceScaleRange.y));

            foreach (var pair in pieceStates)
            {
                if (!pair.Key.activeSelf)
                {
                    continue;
                }

                var direction = ResolveBurstDirection(pair.Key.transform.position, context);
                // A positive context strength wins; otherwise defaultBurstStrength is used, which
                // may be zero.
                var strength = context.Strength > 0f ? context.Strength : defaultBurstStrength;
                Vector2 force;
                Vector2 torqueRange;

                if (config)
                {
                    ApplyCorpsePhysicsProfile(pair.Value.Rigidbody, config);
                    // The side is split off and the angle keeps only the absolute x, because
                    // ResolveCorpseForce applies the side itself.
                    var burstDirection = direction.x < 0f ? -1 : 1;
                    var directionalAngle = new Vector2(Mathf.Abs(direction.x), direction.y);
                    force = PieceCount <= 1 || strength <= 0f
                        ? Vector2.zero
                        : ResolveCorpseForce(directionalAngle, strength, burstDirection, config, fallbackForceScale);
                    torqueRange = config.SpinImpulseRange;
                }
                else
                {
                    // Without a config the push is the unit direction scaled, e.g. (0.6, 0.8) × 8
                    // × 1.0 gives (4.8, 6.4).
                    force = direction * strength * fallbackForceScale;
                    torqueRange = torqueImpulseRange;
                }

                ApplyForceAndTorque(
                    pair.Value.Rigidbody,
                    force,
                    ForceMode2D.Impulse,
                    torqueRange,
                    direction.x);
            }

            StartFragmentLifetime(context.CleanupDelay);
        }

        /// <summary>
        /// Resets the root and every cached piece to its snapshot so a reused object starts clean.
        /// It also stops the lifetime, so the caller must call StartFragmentLifetime afterwards.
        /// When restoreInitialActivation is false, each piece keeps its current active state.
        /// </summary>
        protected void PrepareFragmentBurst(in FragmentBurstContext context, bool restoreInitialActivation)
        {
            EnsureInitialized();
            transform.position = context.Position;
            transform.localScale = context.Scale;
            cleanupElapsed = 0f;
            burstActive = false;

            foreach (var pair in pieceStates)
            {
                var piece = pair.Key;
                var state = pair.Value;
                piece.transform.localPosition = state.LocalPosition;
                piece.transform.localRotation = state.LocalRotation;
                piece.transform.localScale = state.LocalScale;

                if (restoreInitialActivation)
                {
                    piece.SetActive(state.ActiveSelf);
                }

                var rb = state.Rigidbody;
                rb.velocity = Vector2.zero;
                rb.angularVelocity = 0f;
                // The snapshot covers body type, gravity, material and simulation but not
                // collision detection or trigger flags; for discovered pieces,
                // ConfigureFragmentPhysics below reapplies those.
                rb.bodyType = state.BodyType;
                rb.gravityScale = state.GravityScale;
                rb.sharedMaterial = state.PhysicsMaterial;
                rb.simulated = state.Simulated;

                if (AutoDiscoverPieces)
                {
                    ConfigureFragmentPhysics(rb, state.Colliders);
                }

                SetEnvironmentLayer(piece.transform);
            }
        }

        /// <summary>
        /// Returns null for a missing piece or one never cached, such as an object added to the
        /// list after initialization.
        /// </summary>
        protected Rigidbody2D GetFragmentRigidbody(GameObject piece)
        {
            EnsureInitialized();
            return piece && pieceStates.TryGetValue(piece, out var state) ? state.Rigidbody : null;
        }

        /// <summary>
        /// A negative request falls back to the serialized cleanupDelay; zero or more is used as
        /// given, and zero leaves only the fall check.
        /// </summary>
        protected void StartFragmentLifetime(float requestedCleanupDelay)
        {
            activeCleanupDelay = requestedCleanupDelay < 0f ? cleanupDelay : requestedCleanupDelay;
            cleanupElapsed = 0f;
            burstActive = true;
        }

        protected static void ApplyForceAndTorque(Rigidbody2D rb, Vector2 force, ForceMode2D forceMode, Vector2 torqueRange, float direction)
        {
            if (!rb)
            {
                return;
            }

            rb.AddForce(force, forceMode);

            // The torque size is drawn between the range ends in either order, flipped by a coin
            // toss, then multiplied by the sign of direction, with zero counting as positive; e.g.
            // 0.1 flipped to -0.1 with direction -3 gives +0.1.
            var torqueMagnitude = UnityEngine.Random.Range(
                Mathf.Min(torqueRange.x, torqueRange.y),
                Mathf.Max(torqueRange.x, torqueRange.y));
            torqueMagnitude *= UnityEngine.Random.value < 0.5f ? -1f : 1f;

            var burstDirection = Mathf.Sign(Mathf.Approximately(direction, 0f) ? 1f : direction);
            rb.AddTorque(torqueMagnitude * burstDirection, ForceMode2D.Impulse);
        }

        /// <summary>与尸体共用的 Rp 方向、最小力和力度倍率。</summary>
        protected static Vector2 ResolveCorpseForce(Vector2 angle, float strength, int direction, CoreCompConfig config, float forceScale = float.NaN)
        {
            var sign = direction == 0 ? 1f : Mathf.Sign(direction);
            // A near-zero angle becomes (1,1), a 45-degree upward push, and a zero direction
            // counts as rightward.
            if (angle.sqrMagnitude < 1e-6f)
            {
                angle = Vector2.one;
            }
            var scale = float.IsNaN(forceScale)
                ? UnityEngine.Random.Range(config.ForceScale.Min, config.ForceScale.Max)
                : forceScale;
            var resolvedForce = angle.normalized * (strength * scale);
            var horizontalSign = resolvedForce.x != 0f ? Mathf.Sign(resolvedForce.x) : sign;
            // A zero vertical component is treated as upward, so MinForce.y lifts the piece; e.g.
            // angle (1,0) yields y = MinForce.y.
            var verticalSign = resolvedForce.y != 0f ? Mathf.Sign(resolvedForce.y) : 1f;
            // Each axis is raised to at least MinForce with its sign kept, then x is forced to the
            // direction's side; e.g. angle (1,1), strength 10 and scale 1 give (7.07, 7.07),
            // MinForce (8, 2) makes it (8, 7.07), and direction -1 gives (-8, 7.07).
            resolvedForce.x = horizontalSign * Mathf.Max(Mathf.Abs(resolvedForce.x), config.MinForce.x);
            resolvedForce.y = verticalSign * Mathf.Max(Mathf.Abs(resolvedForce.y), config.MinForce.y);
            resolvedForce.x = Mathf.Abs(resolvedForce.x) * sign;
            return resolvedForce;
        }

        /// <summary>
        /// Overrides the snapshot's body settings with the corpse profile; the next
        /// PrepareFragmentBurst restores them, except collision detection mode.
        /// </summary>
        private static void ApplyCorpsePhysicsProfile(Rigidbody2D rb, CoreCompConfig config)
        {
            if (!rb)
            {
                return;
            }

            rb.bodyType = RigidbodyType2D.Dynamic;
            rb.simulated = true;
            rb.gravityScale = config.InitialGravity;
            rb.sharedMaterial = config.PhysicsMaterial2DMat;
            rb.collisionDetectionMode = CollisionDetectionMode2D.Continuous;
        }

        /// <summary>
        /// Builds pieceStates once per instance, inactive objects included: listed pieces first,
        /// then, if discovery is on, every Rigidbody2D below this object and every Collider2D
        /// mapped to its attached body or its own object. Pieces added later are not cached.
        /// </summary>
        private void EnsureInitialized()
        {
            if (initialized)
            {
                return;
            }

            initialized = true;

            var configured = ConfiguredPieces;
            if (configured != null)
            {
                for (var index = 0; index < configured.Count; index++)
                {
                    CachePiece(configured[index]);
                }
            }

            if (!AutoDiscoverPieces)
            {
                return;
            }

            foreach (var rb in GetComponentsInChildren<Rigidbody2D>(true))
            {
                CacheDiscoveredPiece(rb.gameObject);
            }

            foreach (var col in GetComponentsInChildren<Collider2D>(true))
            {
                var rb = col.attachedRigidbody;
                CacheDiscoveredPiece(rb ? rb.gameObject : col.gameObject);
            }
        }

        private void CacheDiscoveredPiece(GameObject piece)
        {
            // Skips the root itself and anything whose nearest PooledFragmentController ancestor
            // is another controller, so nested controllers keep their own pieces.
            if (piece == gameObject || piece.GetComponentInParent<PooledFragmentController>(true) != this)
            {
                return;
            }

            CachePiece(piece);
        }

        private void CachePiece(GameObject piece)
        {
            // Null and already cached objects are ignored, which makes the repeated collection
            // passes harmless.
            if (!piece || pieceStates.ContainsKey(piece))
            {
                return;
            }

            var rb = piece.GetOrAddComponent<Rigidbody2D>();
            // Colliders are gathered only with discovery on; the snapshot is taken after
            // ConfigureFragmentPhysics, so discovered pieces restore as Dynamic and simulated.
            var colliders = AutoDiscoverPieces
                ? piece.GetComponentsInChildren<Collider2D>(true)
                : Array.Empty<Collider2D>();
            if (AutoDiscoverPieces)
            {
                ConfigureFragmentPhysics(rb, colliders);
            }
            pieceStates.Add(piece, new FragmentPieceState(piece, rb, colliders));
            SetEnvironmentLayer(piece.transform);
        }

        private static void ConfigureFragmentPhysics(Rigidbody2D rb, Collider2D[] colliders)
        {
            rb.bodyType = RigidbodyType2D.Dynamic;
            rb.simulated = true;
            rb.collisionDetectionMode = CollisionDetectionMode2D.Continuous;

            // Only colliders driven by this body are made solid; those under a nested child body
            // are left alone.
            foreach (var col in colliders)
            {
                if (col && col.attachedRigidbody == rb)
                {
                    col.isTrigger = false;
                }
            }
        }

        /// <summary>
        /// Chooses a unit direction: the context's own, else away from the hit point, else a random
        /// point in the unit circle, else up; e.g. hit (0,0) and piece (1,1) give (0.707, 0.707).
        /// </summary>
        private Vector2 ResolveBurstDirection(Vector2 piecePosition, in FragmentBurstContext context)
        {
            var direction = context.Direction;
            if (direction.sqrMagnitude <= 1e-6f)
            {
                direction = piecePosition - context.HitPoint;
            }

            if (direction.sqrMagnitude <= 1e-6f)
            {
                direction = UnityEngine.Random.insideUnitCircle;
            }

            if (direction.sqrMagnitude <= 1e-6f)
            {
                direction = Vector2.up;
            }

            return direction.normalized;
        }

        private bool AreAllActivePiecesBelowThreshold()
        {
            foreach (var pair in pieceStates)
            {
                // A piece exactly at the threshold still counts as above it.
                if (pair.Key.activeInHierarchy && pair.Key.transform.position.y >= fallbackYThreshold)
                {
                    return false;
                }
            }

            return true;
        }

        private void ReturnToPool()
        {
            burstActive = false;
            // Pooled objects go back through AssetsManager; others are only deactivated, and
            // OnDisable then clears the timers.
            if (AssetsManager.IsObjectTracked(gameObject))
            {
                AssetsManager.ReturnObjectToPool(gameObject, false, false);
            }
            else
            {
                gameObject.SetActive(false);
            }
        }

        private static void SetEnvironmentLayer(Transform root)
        {
            var layer = LayerMask.NameToLayer("Environment");
            // Does nothing if the project has no Environment layer.
            if (layer < 0)
            {
                return;
            }

            root.gameObject.layer = layer;
            for (var index = 0; index < root.childCount; index++)
            {
                SetEnvironmentLayer(root.GetChild(index));
            }
        }

        /// <summary>
        /// Snapshot of one piece, taken once at caching; PrepareFragmentBurst copies it back on
        /// each burst.
        /// </summary>
        private sealed class FragmentPieceState
        {
            public Vector3 LocalPosition { get; }
            public Quaternion LocalRotation { get; }
            public Vector3 LocalScale { get; }
            public bool ActiveSelf { get; }
            public Rigidbody2D Rigidbody { get; }
            public RigidbodyType2D BodyType { get; }
            public float GravityScale { get; }
            public PhysicsMaterial2D PhysicsMaterial { get; }
            public bool Simulated { get; }
            public Collider2D[] Colliders { get; }

            public FragmentPieceState(GameObject piece, Rigidbody2D rb, Collider2D[] colliders)
            {
                LocalPosition = piece.transform.localPosition;
                LocalRotation = piece.transform.localRotation;
                LocalScale = piece.transform.localScale;
                ActiveSelf = piece.activeSelf;
                Rigidbody = rb;
                BodyType = rb.bodyType;
                GravityScale = rb.gravityScale;
                PhysicsMaterial = rb.sharedMaterial;
                Simulated = rb.simulated;
                Colliders = colliders;
            }
        }
    }
}
