/*
 * Holds the tuning for debris particles that a UI progress bar emits when its value drops. The raw
 * serialized fields are exposed through getters that clamp the scalar settings into the same
 * ranges as their inspector attributes, and turn a NaN density into 1. The Vector2 ranges are
 * passed through untouched. CalculateBurstCount picks how many particles one drop emits: a
 * layer-break count when layers broke, otherwise a count driven by the damage fraction. Both
 * counts are capped by the raw pool size and then scaled by density. GetParticleSprite hands out
 * optional sprites by index, wrapping around the array and skipping empty slots.
 */
using System;
using UnityEngine;

namespace DALROVO
{
    [ManageableData]
    [CreateAssetMenu(fileName = "UIBarDebrisFeedbackProfile", menuName = "POB/UI/Progress Bar Debris Feedback Profile")]
    public sealed class UIBarDebrisFeedbackProfile : ScriptableObject
    {
        [Header("Burst")]
        [SerializeField][Range(0.1f, 3f)]
        [Tooltip("统一缩放发射数量及池容量；1.3 为数量增强 30%，最终颗数取最近整数。")]
        private float densityMultiplier = 1f;
        [SerializeField][Min(1)]
        [Tooltip("粒子池容量，也是单次爆发的数量上限。")]
        private int poolSize = 10;
        [SerializeField][Range(0f, 0.2f)]
        [Tooltip("连续下降累计达到该比例后触发碎屑；恢复或重新同步时清空累计值。")]
        private float damageThreshold = 0.01f;
        [SerializeField][Min(0f)]
        [Tooltip("普通连续掉血的最短发射间隔，单位为秒。")]
        private float emissionInterval = 0.08f;
        /// <summary>
        /// Bounds for the damage-fraction path of CalculateBurstCount, before density scaling;
        /// layer breaks ignore both.
        /// </summary>
        [SerializeField][Min(1)] private int minBurstCount = 2;
        [SerializeField][Min(1)] private int maxBurstCount = 4;
        [SerializeField][Min(1)]
        [Tooltip("一次打破一层时的基础数量。")]
        private int layerBreakBaseCount = 10;
        [SerializeField][Min(0)]
        [Tooltip("同一次伤害每多打破一层追加的数量，最终仍受 Pool Size 限制。")]
        private int extraCountPerAdditionalLayer = 0;
        [SerializeField][Range(0.06f, 0.3f)]
        private float impactDuration = 0.14f;
        [Header("Local Impact")]
        [SerializeField][Range(0f, 4f)]
        [Tooltip("受击时仅对应条体的横向轻震强度；0 关闭，不影响粒子或镜头。")]
        private float impactStrength = 0f;

        [Header("Spawn And Motion")]
        [SerializeField]
        private Vector2 particleSize = new Vector2(2f, 3f);
        [SerializeField][Tooltip("在掉血区间内分散出生后的横向随机偏移，最终出生点仍限制在对应掉血区间内。")]
        private Vector2 spawnXOffset = Vector2.zero;
        [SerializeField]
        private Vector2 spawnYOffset = new Vector2(-1f, 1f);
        [SerializeField]
        private Vector2 horizontalDistance = new Vector2(-11f, 11f);
        [SerializeField]
        private Vector2 verticalDistance = new Vector2(-30f, -15f);
        [SerializeField][Tooltip("可选的短促上弹高度；为零时保持原有直落/上飘运动。")]
        private Vector2 launchHeight = Vector2.zero;
        [SerializeField][Range(0.05f, 0.4f)]
        private float launchDurationFraction = 0.15f;
        [SerializeField]
        [Tooltip("粒子从生成到消失的总时长范围，单位为秒。")]
        private Vector2 duration = new Vector2(0.3f, 0.45f);
        [SerializeField][Range(0f, 0.95f)]
        [Tooltip("生命周期归一化到该比例后开始淡出。")]
        private float fadeStartNormalizedTime = 0.45f;
        [Header("Appearance")]
        [SerializeField][Tooltip("可选碎片 Sprite；留空时保持原来的纯色小碎屑。")]
        private Sprite[] particleSprites;
        [SerializeField][Tooltip("可选碎片专用材质；缺失或不支持时回退默认 UI 材质。不会改变血条材质。")]
        private Material particleMaterial = null;
        [SerializeField][Tooltip("粒子颜色，乘以血条 Image 的顶点色；不受血条材质贴图的颜色影响。")]
        private Color tint = Color.white;
        [SerializeField]
        private Vector2 alpha = new Vector2(0.58f, 0.78f);
        [SerializeField]
        private Vector2 scaleX = new Vector2(0.55f, 0.95f);
        [SerializeField]
        private Vector2 scaleY = new Vector2(0.65f, 1.1f);
        [SerializeField]
        private Vector2 startRotation = new Vector2(-40f, 40f);
        [SerializeField]
        private Vector2 rotationDelta = new Vector2(-75f, 75f);
        [SerializeField]
        private bool useUnscaledTime = true;

        /// <summary>Runtime scale for emitted count and the prewarmed pool capacity.</summary>
        public float DensityMultiplier => float.IsNaN(densityMultiplier) ? 1f : Mathf.Clamp(densityMultiplier, 0.1f, 3f);
        /// <summary>Hit-only local visual displacement strength; zero disables the optional kick.</summary>
        public float ImpactStrength => Mathf.Clamp(impactStrength, 0f, 4f);
        /// <summary>Duration of the optional local UI visual reaction.</summary>
        public float ImpactDuration => Mathf.Clamp(impactDuration, 0.06f, 0.3f);
        /// <summary>
        /// Scaled the same way as burst counts, so with a multiplier of 1.3 a poolSize of 10 gives
        /// Round(13.0) = 13 slots; a zero or negative poolSize counts as 1.
        /// </summary>
        public int PoolSize => ScaleCount(Mathf.Max(1, poolSize));
        /// <summary>
        /// Yields null when no material is assigned, it has no shader, or the shader reports
        /// unsupported on this platform, so callers can use their own default instead.
        /// </summary>
        public Material ParticleMaterial => particleMaterial && particleMaterial.shader && particleMaterial.shader.isSupported ? particleMaterial : null;
        public float DamageThreshold => Mathf.Clamp(damageThreshold, 0f, 0.2f);
        public float EmissionInterval => Mathf.Max(0f, emissionInterval);
        public int MinBurstCount => Mathf.Max(1, minBurstCount);
        /// <summary>
        /// Never below MinBurstCount, so the Clamp in CalculateBurstCount always gets min &lt;=
        /// max; for example min 5 and max 3 make this 5.
        /// </summary>
        public int MaxBurstCount => Mathf.Max(MinBurstCount, maxBurstCount);
        public int LayerBreakBaseCount => Mathf.Max(1, layerBreakBaseCount);
        public int ExtraCountPerAdditionalLayer => Mathf.Max(0, extraCountPerAdditionalLayer);
        /// <summary>
        /// These Vector2 ranges are returned exactly as serialized; nothing here orders x and y or
        /// clamps them.
        /// </summary>
        public Vector2 ParticleSize => particleSize;
        public Vector2 SpawnXOffset => spawnXOffset;
        public Vector2 SpawnYOffset => spawnYOffset;
        public Vector2 HorizontalDistance => horizontalDistance;
        public Vector2 VerticalDistance => verticalDistance;
        public Vector2 LaunchHeight => launchHeight;
        public float LaunchDurationFraction => Mathf.Clamp(launchDurationFraction, 0.05f, 0.4f);
        public Vector2 Duration => duration;
        public float FadeStartNormalizedTime => Mathf.Clamp(fadeStartNormalizedTime, 0f, 0.95f);
        public Vector2 Alpha => alpha;
        public Color Tint => tint;
        public Vector2 ScaleX => scaleX;
        public Vector2 ScaleY => scaleY;
        public Vector2 StartRotation => startRotation;
        public Vector2 RotationDelta => rotationDelta;
        public bool UseUnscaledTime => useUnscaledTime;

        /// <summary>
        /// Starts at index modulo the array length and walks forward, wrapping, to the first
        /// assigned sprite. With sprites [A, null, C] and index 4, slot 1 is empty, so slot 2
        /// returns C. Returns null when the array is empty or every entry is missing, and expects a
        /// non-negative index because C# % keeps the sign.
        /// </summary>
        internal Sprite GetParticleSprite(int index)
        {
            if (particleSprites == null || particleSprites.Length == 0) return null;
            for (var offset = 0; offset < particleSprites.Length; offset++)
            {
                var sprite = particleSprites[(index + offset) % particleSprites.Length];
                if (sprite) return sprite;
            }
            return null;
        }

        // One layer keeps the base amount; later same-hit layers add a capped bonus.
        internal int CalculateBurstCount(float damageFraction, int brokenLayerCount)
        {
            if (brokenLayerCount > 0)
            {
                // The product is computed in long so a large layer count times the extra amount
                // cannot overflow before the cap. With base 10, extra 2 and 3 layers: 10 + 2*2 =
                // 14, capped to a poolSize of 10. Capping before scaling keeps the result at or
                // below PoolSize.
                var layerBudget = LayerBreakBaseCount + ((long)Mathf.Max(0, brokenLayerCount - 1) * ExtraCountPerAdditionalLayer);
                return ScaleCount((int)Math.Min(layerBudget, Mathf.Max(1, poolSize)));
            }
            // Each started percent of the bar adds one particle. A fraction of 0.025 gives
            // Ceil(2.5) = 3, which falls inside [2, 4]. A negative fraction counts as 0 and is
            // raised to MinBurstCount.
            var budget = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(0f, damageFraction) * 100f), MinBurstCount, MaxBurstCount);
            return ScaleCount(Mathf.Min(Mathf.Max(1, poolSize), budget));
        }

        /// <summary>
        /// Uses Math.Round's default to-even rounding, so 2 × 1.25 = 2.5 becomes 2. The result is
        /// never below 1 and is capped at int.MaxValue before the cast.
        /// </summary>
        private int ScaleCount(int count)
        {
            var scaled = Math.Round((double)count * DensityMultiplier);
            return (int)Math.Min(int.MaxValue, Math.Max(1d, scaled));
        }
    }
}
