/*
 * Maps game time domains to shared timing identifiers, runs trigger zones that slow or speed up
 * whatever they overlap, and holds global tuning for cores. A zone is set up through Configure,
 * which sizes its trigger collider, picks up objects already inside and starts an optional
 * lifetime. After that, trigger enter and exit keep a count of overlapping colliders per target.
 * One modifier token is applied when a target's first collider enters and cleared, with a recovery
 * time, when its last one leaves. Despawning, disabling and destruction all clear every applied
 * modifier, and the config asset exposes particle prefabs loaded by address plus serialized tuning
 * values.
 */
using UnityEngine;
using DG.Tweening;
using System;
using System.Collections.Generic;
using DALROVO.ModifierSystem;
using DALROVO.Runtime;
using DALROVO.Utilities;
using TelnoLio.Formula;

namespace DALROVO.CoreSystem
{
    public static class POBTimeDomainIds
    {
        /// <summary>
        /// Each known domain gets an identifier under the "pob" project prefix. Any other enum
        /// value falls back to its name, so a new member still yields a distinct identifier without
        /// a case here.
        /// </summary>
        public static TelnoLio.Timing.TimeDomainId ToId(TimeDomain domain)
        {
            switch (domain)
            {
                case TimeDomain.Enemy:
                    return TelnoLio.Timing.TimeDomainIds.Project("pob", "enemy");
                case TimeDomain.Projectile:
                    return TelnoLio.Timing.TimeDomainIds.Project("pob", "projectile");
                case TimeDomain.Player:
                    return TelnoLio.Timing.TimeDomainIds.Project("pob", "player");
                case TimeDomain.Summon:
                    return TelnoLio.Timing.TimeDomainIds.Project("pob", "summon");
                case TimeDomain.Environment:
                    return TelnoLio.Timing.TimeDomainIds.Project("pob", "environment");
                case TimeDomain.Neutral:
                    return TelnoLio.Timing.TimeDomainIds.Project("pob", "neutral");
                default:
                    return TelnoLio.Timing.TimeDomainIds.Project("pob", domain.ToString());
            }
        }
    }

    /// <summary>
    /// Trigger zone that sets a local time scale on matching targets while they overlap it. Awake
    /// prepares the trigger from the serialized values, so enter and exit events work even before
    /// Configure is called.
    /// </summary>
    [RequireComponent(typeof(CircleCollider2D))]
    public class TimeFieldZone : MonoBehaviour
    {
        [SerializeField] private float radius = 4f;
        [SerializeField] private float targetSpeed = 0.2f;
        [SerializeField] private float recoveryDuration = 0.3f;
        [SerializeField] private TimeFieldTargetPolicy targetPolicy = TimeFieldTargetPolicy.Default;
        /// <summary>
        /// Starts as every layer, since ~0 sets all bits.
        /// </summary>
        [SerializeField] private LayerMask targetLayers = new LayerMask { value = ~0 };
        /// <summary>
        /// Scratch buffer shared by all zones; the initial scan in ApplyCurrentOverlaps takes at
        /// most 64 colliders.
        /// </summary>
        private static readonly Collider2D[] OverlapResults = new Collider2D[64];
        /// <summary>
        /// Number of tracked colliders that currently belong to each target; a target stays in here
        /// only while its count is at least one.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<ILocalTimeScalable, int> targets = new System.Collections.Generic.Dictionary<ILocalTimeScalable, int>();
        /// <summary>
        /// Target that each entered collider resolved to, so exit can find it without resolving
        /// again and a collider is never counted twice.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Collider2D, ILocalTimeScalable> colliderTargets = new System.Collections.Generic.Dictionary<Collider2D, ILocalTimeScalable>();
        /// <summary>
        /// Private identity used as the key for this zone's modifier, so clearing it removes only
        /// what this zone set.
        /// </summary>
        private readonly object modifierToken = new object();
        private CircleCollider2D circleCollider;
        private Tween durationTween;
        /// <summary>
        /// Set by Configure; decides whether ClearAndDespawn returns the object to the pool or
        /// destroys it.
        /// </summary>
        private bool returnToPool;

        /// <summary>
        /// Order matters: the collider must take the new radius before the overlap scan, and the
        /// lifetime starts last. Speed is held within 0 to 3, so 5 becomes 3 and -1 becomes 0,
        /// while a negative radius or recovery becomes 0. Targets already inside keep the speed
        /// they got on entry, because TryApply skips colliders it already tracks.
        /// </summary>
        public void Configure(float fieldRadius, float speed, float recovery, TimeFieldTargetPolicy policy, LayerMask layers, float duration, bool usePoolReturn)
        {
            radius = Mathf.Max(0f, fieldRadius);
            targetSpeed = Mathf.Clamp(speed, 0f, 3f);
            recoveryDuration = Mathf.Max(0f, recovery);
            targetPolicy = policy;
            targetLayers = layers;
            returnToPool = usePoolReturn;
            EnsureCollider();
            ApplyCurrentOverlaps();
            RestartDuration(duration);
        }

        /// <summary>
        /// Called by the lifetime tween or by outside code. Targets are restored before the object
        /// leaves, so the later OnDisable finds empty tables.
        /// </summary>
        public void ClearAndDespawn()
        {
            ClearAllTargets();
            durationTween?.Kill();
            durationTween = null;
            if (returnToPool)
            {
                DALROVO.AssetsSystem.AssetsManager.ReturnObjectToPool(gameObject, true, true);
            }
            else if (gameObject)
            {
                Destroy(gameObject);
            }
        }

        private void Awake()
        {
            EnsureCollider();
        }

        /// <summary>
        /// Killing the tween stops a pooled zone from despawning itself after it has been reused.
        /// </summary>
        private void OnDisable()
        {
            durationTween?.Kill();
            durationTween = null;
            ClearAllTargets();
        }

        private void OnDestroy()
        {
            ClearAllTargets();
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            TryApply(other);
        }

        /// <summary>
        /// Example: a target with two colliders inside has count 2. The first exit leaves 1 and
        /// keeps the slow; the second removes the entry and lets the target ease back over
        /// recoveryDuration. Colliders that were filtered out on entry are not in the table and are
        /// ignored here.
        /// </summary>
        private void OnTriggerExit2D(Collider2D other)
        {
            if (!other || !colliderTargets.TryGetValue(other, out var scalable))
            {
                return;
            }

            colliderTargets.Remove(other);
            if (scalable == null || !targets.TryGetValue(scalable, out var count))
            {
                return;
            }

            count--;
            if (count > 0)
            {
                targets[scalable] = count;
                return;
            }

            targets.Remove(scalable);
            scalable.ClearLocalTimeScaleModifier(modifierToken, recoveryDuration);
        }

        /// <summary>
        /// Reuses the required collider, adds one if it is missing, and forces it to be a trigger
        /// with the current radius.
        /// </summary>
        private void EnsureCollider()
        {
            if (!circleCollider)
            {
                circleCollider = GetComponent<CircleCollider2D>();
            }
            if (!circleCollider)
            {
                circleCollider = gameObject.AddComponent<CircleCollider2D>();
            }
            circleCollider.isTrigger = true;
            circleCollider.radius = radius;
        }

        /// <summary>
        /// Applies the zone to colliders already inside the radius right away, without waiting for
        /// trigger callbacks. TryApply ignores any collider it already tracks, so a later enter
        /// event does not count it twice.
        /// </summary>
        private void ApplyCurrentOverlaps()
        {
            int count = Physics2D.OverlapCircleNonAlloc(transform.position, radius, OverlapResults, targetLayers);
            for (int i = 0; i < count; i++)
            {
                TryApply(OverlapResults[i]);
            }
        }

        /// <summary>
        /// Only a target's first collider sets the modifier; later ones just raise the count.
        /// Example: at count 0 the stored count becomes 1 and the modifier is applied, and another
        /// collider of the same target makes it 2 with no new call.
        /// </summary>
        private void TryApply(Collider2D other)
        {
            if (!other || colliderTargets.ContainsKey(other))
            {
                return;
            }

            if (!IsInLayerMask(other))
            {
                return;
            }

            ILocalTimeScalable scalable = ResolveTarget(other);
            if (scalable == null)
            {
                return;
            }

            colliderTargets[other] = scalable;
            targets.TryGetValue(scalable, out int count);
            targets[scalable] = count + 1;
            if (count == 0)
            {
                scalable.SetLocalTimeScaleModifier(modifierToken, targetSpeed);
            }
        }

        /// <summary>
        /// Checks in a fixed order, each step only when the policy allows it: a projectile in the
        /// parents, then a core, then an animator, then a particle system. The first hit wins, so a
        /// projectile that carries a core is treated as the projectile when AllProjectiles is set.
        /// </summary>
        private ILocalTimeScalable ResolveTarget(Collider2D collider)
        {
            if (!collider)
            {
                return null;
            }

            if (HasPolicy(TimeFieldTargetPolicy.AllProjectiles))
            {
                var projectile = collider.GetComponentInParent<DALROVO.Projectiles.Projectile>();
                if (projectile)
                {
                    return projectile;
                }
            }

            var core = collider.GetCore();
            if (core && ShouldAffectCore(core))
            {
                return core;
            }

            if (HasPolicy(TimeFieldTargetPolicy.Environment))
            {
                var animator = collider.GetComponentInParent<TimeAwareAnimator>();
                if (animator)
                {
                    return animator;
                }
                var particle = collider.GetComponentInParent<TimeAwareParticle>();
                if (particle)
                {
                    return particle;
                }
            }

            return null;
        }

        /// <summary>
        /// Friendly and summon share one flag, and dummies count as enemies; any other entity type
        /// is never affected.
        /// </summary>
        private bool ShouldAffectCore(Core core)
        {
            switch (core.EntityType)
            {
                case EntityType.Player:
                    return HasPolicy(TimeFieldTargetPolicy.PlayerCore);
                case EntityType.Friendly:
                case EntityType.Summon:
                    return HasPolicy(TimeFieldTargetPolicy.SummonCores);
                case EntityType.Enemy:
                case EntityType.BossEnemy:
                case EntityType.Dummy:
                    return HasPolicy(TimeFieldTargetPolicy.EnemyCores);
                default:
                    return false;
            }
        }

        /// <summary>
        /// True when the given flags share any bit with the configured policy, so a combined value
        /// passes if either part is set.
        /// </summary>
        private bool HasPolicy(TimeFieldTargetPolicy policy)
        {
            return (targetPolicy & policy) != 0;
        }

        /// <summary>
        /// Example: a collider on layer 8 tests bit 256 of the mask.
        /// </summary>
        private bool IsInLayerMask(Collider2D other)
        {
            return other && (targetLayers.value & (1 << other.gameObject.layer)) != 0;
        }

        /// <summary>
        /// Every target gets the recovery duration, and both tables are emptied so a reused zone
        /// starts with no counts.
        /// </summary>
        private void ClearAllTargets()
        {
            foreach (var scalable in targets.Keys)
            {
                scalable?.ClearLocalTimeScaleModifier(modifierToken, recoveryDuration);
            }
            targets.Clear();
            colliderTargets.Clear();
        }

        /// <summary>
        /// A duration of zero or less leaves the zone running until other code despawns it. The
        /// delay uses DOTween's independent update, so it ignores Unity's time scale, and SetLink
        /// kills the tween together with the GameObject.
        /// </summary>
        private void RestartDuration(float duration)
        {
            durationTween?.Kill();
            durationTween = null;
            if (duration <= 0f)
            {
                return;
            }

            durationTween = DOVirtual.DelayedCall(duration, ClearAndDespawn).SetUpdate(true).SetLink(gameObject);
        }
    }

    /// <summary>
    /// Concrete, sealed name within this namespace for the timing library's modifier state type.
    /// </summary>
    public sealed class TimeScaleModifierState : TelnoLio.Timing.TimeScaleModifierState { }

    /// <summary>
    /// Shared tuning asset for cores. The three particle prefabs are not serialized: each read goes
    /// through ConfigPrefabAddressableCache.Load with a fixed address and this class name.
    /// </summary>
    [CreateAssetMenu(fileName = "StatsConfig", menuName = "POB/ConfigData/StatsConfig")]
    public class CoreCompConfig : ConfigInitSingleton<CoreCompConfig>
    {
        private const string BreakParticleAddress = "Assets/Assets/_Prefabs/Particles/Enemy/BreakParticle.prefab";
        private const string DamageParticleAddress = "Assets/Assets/_Prefabs/Particles/Generic/DamageParticle.prefab";
        private const string DefaultDeathParticleAddress = "Assets/Assets/_Prefabs/Particle System/Blood/DeathChunk.prefab";

        public GameObject BreakParticle => ConfigPrefabAddressableCache.Load(BreakParticleAddress, nameof(CoreCompConfig));

        public GameObject DamageParticle => ConfigPrefabAddressableCache.Load(DamageParticleAddress, nameof(CoreCompConfig));

        public GameObject DefaultDeathParticle => ConfigPrefabAddressableCache.Load(DefaultDeathParticleAddress, nameof(CoreCompConfig));
        [field: SerializeField] public float InteractionHoldTime { get; private set; } = 1f;
        [field: SerializeField] public float InteractionRadius { get; private set; } = 1.5f;
        [field: SerializeField] public float HoldAccelFactor { get; private set; } = 0.75f;
        [field: SerializeField] public float HoldMinInterval { get; private set; } = 0.25f;
        [field: SerializeField] public float shiledDissolve { get; private set; } = 10f;

        [field: SerializeField]
        public Dictionary<StatType, List<StatModifier>> BreakMod { get; private set; } = new Dictionary<StatType, List<StatModifier>>();
        [field: SerializeField] public float MinAttackSpeed { get; private set; } = 0.2f;
        [field: SerializeField] public float MaxAttackSpeed { get; private set; } = 1.5f;
        [field: SerializeField] public float AttackSpeedThreshold { get; private set; } = 1.2f;
        [field: SerializeField] public float MinAttackSpeedThreshold { get; private set; } = 0.2f;
        /// <summary>
        /// HDR color; components of 3 go beyond the normal 0 to 1 range, which ColorUsage allows.
        /// </summary>
        [field: ColorUsage(true, true)]
        [field: SerializeField] public Color BreakColor { get; private set; } = new Color(3f, 3f, 3f);

        [field: SerializeField]
        [field: Tooltip("角色、尸体与场景碎片进入动态物理时使用的重力倍率。")]
        public float InitialGravity { get; private set; } = 5f;
        [field: SerializeField] public AnimationCurve BaseBrakeCurve { get; private set; } = AnimationCurve.EaseInOut(0f, 1f, 1f, 0f);
        [field: SerializeField] public float RayBuffer { get; private set; } = 0.012f;
        [field: Tooltip("运行时应用到尸体和场景碎片 Rigidbody2D 的共享物理材质。")]
        [field: SerializeField] public PhysicsMaterial2D PhysicsMaterial2DMat { get; private set; }

        [field: Tooltip("没有单独配置死亡音效时使用的默认音频。")]
        [field: SerializeField] public AudioClip DefaultDeathClip { get; private set; }
        [field: SerializeField] public PhysicsMaterial2D NoFrictionMat { get; private set; }

        [field: ColorUsage(true, true)]
        [field: SerializeField] public Color DamageColor { get; private set; } = new Color(3f, 3f, 3f);
        [field: SerializeField] public float FlickerDuration { get; private set; } = 0.05f;
        [field: SerializeField] public float MinKnockBackDuration { get; private set; } = 0.1f;
        [field: SerializeField] public int AirProtectionCount { get; private set; } = 5;
        /// <summary>
        /// Color for each super armor level, each wrapped in the struct below.
        /// </summary>
        [field: SerializeField] public Dictionary<SuperArmorLevel, SuperArmorColor> SuperArmorColor { get; private set; } = new Dictionary<SuperArmorLevel, SuperArmorColor>();

        [field: Tooltip("尸体和场景碎片爆散时施加的随机旋转冲量范围，建议使用较小数值。")]
        [field: SerializeField] public Vector2 SpinImpulseRange { get; private set; } = new Vector2(0.05f, 0.2f);
        [field: Range(0f, 1f)]
        [field: Tooltip("普通单位死亡时，每块尸体碎片不显示的概率；Boss、友方和单块尸体不受此项影响。")]
        [field: SerializeField] public float RandomValue { get; private set; } = 0.3f;
        [field: HideInInspector]
        [field: SerializeField] public MinMaxInt RandomZ { get; private set; } = new MinMaxInt(1, 2);
        [field: Tooltip("尸体和场景碎片爆散时，对命中力度应用的随机倍率范围。")]
        [field: SerializeField] public MinMaxFloat ForceScale { get; private set; } = new MinMaxFloat(0.7f, 1.5f);
        [field: Tooltip("尸体和场景碎片在水平和垂直方向上至少获得的冲量绝对值。")]
        [field: SerializeField] public Vector2 MinForce { get; private set; } = new Vector2(10, 15);
    }

    /// <summary>
    /// Serializable wrapper so an HDR color can be stored for each super armor level.
    /// </summary>
    [Serializable]
    public struct SuperArmorColor
    {
        [field: SerializeField]
        [field: ColorUsage(true, true)]
        public Color Color { get; private set; }
    }
}
