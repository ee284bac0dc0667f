/*
 * Draws a straight laser from the projectile along its right axis at a fixed MaxDistance. It uses
 * a pooled LineRenderer prefab, or a red fallback line built at runtime when no prefab is set. On
 * enable, the width tweens up from zero at a speed tied to the projectile's effective time scale.
 * Each LateUpdate moves the two points, scrolls the texture through a MaterialPropertyBlock and
 * keeps an optional impact effect at the far end. On disable, every spawned object goes back to
 * its pool or is destroyed, depending on how it was created.
 */
using DG.Tweening;
using DALROVO.AssetsSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class LaserVisual : ProjectileComponent<LaserVisualData>
    {
        LineRenderer lr;
        MaterialPropertyBlock mpb;
        int mainTexId;
        float texOffset;
        GameObject impactVfx;
        Tween widthTween;
        /// <summary>
        /// True when lr was built here rather than spawned from the pool, so HandleDisable destroys
        /// it instead of returning it.
        /// </summary>
        private bool useFallbackLR;
        private Material fallbackMaterial;

        /// <summary>
        /// The drawn length does not depend on hits; it is the configured maximum.
        /// </summary>
        private float CurrentLen => data.MaxDistance;
        protected override void HandleEnable()
        {
            if (data.LinePrefab)
            {
                lr = AssetsManager.Spawn<LineRenderer>(data.LinePrefab, transform.position, PoolType.ProjectileParticles);
                POBAssetsUtilities.ApplyVFXIntensity(lr, SettingPanel.VFXIntensity, core);
                useFallbackLR = false;
            }
            else
            {
                var fallbackObj = new GameObject("[LaserVisual_Fallback]");
                lr = fallbackObj.AddComponent<LineRenderer>();
                fallbackMaterial = new Material(Shader.Find("Sprites/Default"));
                lr.sharedMaterial = fallbackMaterial;
                lr.startColor = lr.endColor = Color.red;
                lr.startWidth = lr.endWidth = 0.15f;
                lr.useWorldSpace = true;
                useFallbackLR = true;
            }

            mpb = new MaterialPropertyBlock();
            mainTexId = Shader.PropertyToID("_MainTex_ST");
            lr.positionCount = 2;
            // Starting at zero width lets the tween below open the beam over ScaleTime seconds.
            lr.widthMultiplier = 0f;

            // 宽度伸缩动画
            widthTween = DOTween.To(() => lr.widthMultiplier, x => lr.widthMultiplier = x, 1f, data.ScaleTime)
                .SetEase(Ease.OutCubic)
                .SetTarget(lr)
                .SetLink(lr.gameObject, LinkBehaviour.KillOnDisable);
            // Applying the current scale right after subscribing keeps the tween on the projectile
            // clock from the first frame, including starting paused when that scale is zero.
            projectile.EffectiveTimeScaleChanged += HandleEffectiveTimeScaleChanged;
            HandleEffectiveTimeScaleChanged(projectile.EffectiveTimeScale);

            // ---------------------------------------------------------
            // [Impact VFX] 生成末端特效
            // ---------------------------------------------------------
            if (data.ImpactVfxPrefab)
            {
                // The impact effect is spawned without a parent, so LateUpdate moves it to the
                // beam end every frame.
                impactVfx = AssetsManager.Spawn(data.ImpactVfxPrefab, transform.position, PoolType.ProjectileParticles);
                POBAssetsUtilities.ApplyVFXIntensity(impactVfx, SettingPanel.VFXIntensity, core);
            }
        }

        protected override void HandleDisable()
        {
            if (lr)
            {
                widthTween?.Kill();
                widthTween = null;
                if (projectile != null)
                {
                    // Unsubscribing here stops later time-scale changes from reaching this
                    // component while it is disabled.
                    projectile.EffectiveTimeScaleChanged -= HandleEffectiveTimeScaleChanged;
                }
                lr.positionCount = 0;

                if (useFallbackLR)
                {
                    if (fallbackMaterial)
                    {
                        Object.Destroy(fallbackMaterial);
                        fallbackMaterial = null;
                    }
                    Object.Destroy(lr.gameObject);
                }
                else
                {
                    AssetsManager.ReturnObjectToPool(lr.gameObject);
                }
            }
            if (fallbackMaterial)
            {
                Object.Destroy(fallbackMaterial);
                fallbackMaterial = null;
            }
            if (impactVfx)
            {
                AssetsManager.ReturnObjectToPool(impactVfx);
            }
            // With lr cleared, LateUpdate does nothing until the next enable.
            lr = null;
            impactVfx = null;
            useFallbackLR = false;
        }

        /// <summary>发射展开是一段短视觉脉冲，受弹体时间轴控制但独立于外围时间。</summary>
        void HandleEffectiveTimeScaleChanged(float speed)
        {
            if (widthTween == null) return;
            // Negative speeds are clamped to zero, and any non-positive speed pauses the tween; a
            // positive speed resumes it.
            widthTween.timeScale = Mathf.Max(0f, speed);
            if (speed <= 0f) widthTween.Pause();
            else widthTween.Play();
        }

        /// <summary>
        /// A static buffer for the two beam points is reused every frame instead of allocating a
        /// new array.
        /// </summary>
        static readonly Vector3[] posCache = new Vector3[2];
        void LateUpdate()
        {
            if (!lr) return;
            Vector3 start = transform.position;
            Vector3 end = start + transform.right * CurrentLen;
            posCache[0] = start;
            posCache[1] = end;
            lr.SetPositions(posCache);

            // UV 滚动（通过 MaterialPropertyBlock 避免共享 material 导致所有实例同步滚动）
            texOffset += ProjectileDeltaTime * data.TextureScrollSpeed;
            // Reads the renderer's current block first so its other per-renderer values are kept,
            // then writes tiling (1,1) and the accumulated horizontal offset. For example, a speed
            // of 8 over 0.5 s of projectile time gives an offset of 4.
            lr.GetPropertyBlock(mpb);
            mpb.SetVector(mainTexId, new Vector4(1f, 1f, texOffset, 0f));
            lr.SetPropertyBlock(mpb);

            // 特效同步（未挂父节点，需手动同步位置）
            if (impactVfx) impactVfx.transform.position = end;
        }
    }

    [System.Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class LaserVisualData : ProjectileComponentData<LaserVisual>
    {
        [field: SerializeField] public float MaxDistance { get; private set; } = 10f;
        [field: SerializeField, Tooltip("缩放到目标长度的插值时间")] public float ScaleTime { get; private set; } = 0.05f;

        [field: SerializeField, Tooltip("LineRenderer 预制体（含材质、宽度曲线等）")]
        public LineRenderer LinePrefab { get; private set; }
        [field: SerializeField, Tooltip("击中贴图滚动速度")] public float TextureScrollSpeed { get; private set; } = 8f;
        [field: SerializeField, Tooltip("额外末端特效（可选）")]
        public GameObject ImpactVfxPrefab { get; private set; }

        [field: SerializeField, Tooltip("激光碰撞检测的高度/宽度")] public float HitboxWidth { get; private set; } = 0.5f;
        [field: Header("Hitbox Sync")]
        [field: SerializeField, Tooltip("自动将 Hitbox 的检测范围同步为激光长度")] public bool SyncHitbox { get; private set; } = false;
    }
}
