/*
 * Gives a projectile a parry collider and reacts when a parry lands on it. Before enable it
 * subscribes to the parry, stuck and dynamic-scale events and sends the data's collider rect,
 * scaled by any ParryCollider dynamic scale, to the projectile's ParryComponent. A parry from a
 * core on a different layer may spawn a reflected projectile, clears pending hits, turns the
 * collider off and plays particles, audio and a shock wave. The projectile is then disabled unless
 * the data marks it as surviving. Sticking into the environment also turns the parry collider off.
 */
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using DALROVO.Weapons;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class ProjectileParry : ProjectileComponent<ProjectileParryData>
    {
        private ParryComponent parryComponent => projectile.ParryComponent;
        private StickInEnvironment stickInEnvironment;
        /// <summary>
        /// This flag stops dynamic-scale changes from resizing the collider again after a stick or
        /// a parry has turned it off.
        /// </summary>
        private bool parryColliderActive;

        protected override void HandleBeforeEnable()
        {
            parryComponent.OnParried += HandleParry;
            SubjectEvent<ProjectileStuckEvent, Projectile>.Register(projectile, DisableCollider);
            projectile.DynamicScaleChanged += HandleDynamicScaleChanged;
            parryColliderActive = true;
            ApplyParryCollider();
        }

        protected override void HandleDisable()
        {
            parryComponent.OnParried -= HandleParry;
            SubjectEvent<ProjectileStuckEvent, Projectile>.Unregister(projectile, DisableCollider);
            projectile.DynamicScaleChanged -= HandleDynamicScaleChanged;
            parryColliderActive = false;
        }

        private void DisableCollider()
        {
            parryColliderActive = false;
            parryComponent.Disable();
        }

        private void HandleDynamicScaleChanged(float _)
        {
            if (!parryColliderActive)
                return;

            ApplyParryCollider();
        }

        private void ApplyParryCollider()
        {
            Rect colliderInfo = data.ColliderInfo;
            // Without a ParryCollider dynamic scale, the rect from the data is used as is.
            if (projectile.TryGetDynamicScale(
                    ProjectileDynamicScaleTargets.ParryCollider,
                    out float scaleMultiplier,
                    out bool scalePosition))
            {
                colliderInfo = ProjectileDynamicScaleUtility.ScaleRect(
                    colliderInfo,
                    scaleMultiplier,
                    scalePosition);
            }

            // The sizing also passes the owning core and the HitAll flag of the projectile data.
            parryComponent.SetParryColliderSize(
                colliderInfo,
                ParryType.IsProjectile,
                core,
                projectileDataSo.HitAll);
        }

        public void HandleParry(Core targetCore)
        {
            // Parries from a core on the shooter's own layer are ignored entirely, with no effects
            // and no state change.
            if (targetCore.Root.layer == core.Root.layer) { return; }

            // 生成反弹特效
            if (data.Info.GetProjectileDataSafe())
            {
                // 朝发射者方向
                Vector3 parryDir = targetCore.GetCoreComponent<Movement>().FacingDirection * projectile.RB.velocity.x > 0 ? Vector3.zero : core.transform.position - transform.position; 
                // The direction computed just above is zero when the parrier's facing and the
                // projectile's x velocity have the same sign (product above 0); otherwise it
                // points from the projectile back toward its shooter. The reflected projectile
                // then belongs to the parrying core.
                POBAssetsUtilities.SpawnProjectile(projectile.SpawnSource, targetCore, data.Info, transform.position, parryDir, targetCore.GetCoreComponent<Movement>().FacingDirection);
            }

            bool survives = data.SurviveOnParried;

            // 被格挡瞬间禁用攻击判定（对持续型弹体必须在此处处理，
            // 否则本帧残留的 hitbox 会被下一个 FixedUpdate 的 UpdateHitboxes 消费，
            // 导致同一次命中触发双重扣血）
            HitboxUpdater.RemovePendingHits(projectile);
            // Only non-surviving projectiles lose their damage state here; surviving ones keep
            // dealing damage and stay enabled.
            if (!survives)
            {
                // 伤害状态
                SubjectEvent<ProjectileCanDamageEvent, Projectile, bool>.Trigger(projectile, false);
            }

            // This also clears parryColliderActive, so later scale changes won't reapply the
            // collider.
            DisableCollider();

            ProjectileFB();

            // 格挡后直接消失（持续型弹体存活）
            if (!survives)
                projectile.Disable();
        }

        /// <summary>
        /// Particles are scaled by the VFX intensity setting and tied to the projectile time
        /// domain; particles and audio play only when assigned, while the shock wave always plays.
        /// </summary>
        private void ProjectileFB()
        {
            if (data.ParryParticle)
            {
                GameObject effect = AssetsManager.Spawn<GameObject>(data.ParryParticle, transform.position, PoolType.Generic);
                //特效大小系数
                effect.ApplyVFXIntensity(SettingPanel.VFXIntensity, core);
                //特效生命周期受时停影响系数
                effect.BindSpawnedEffectToTimeDomain(TimeDomain.Projectile);
            }

            if (data.ParryAudio)
            {
                AudioManager.Instance.PlayRandomSFXAudio(data.ParryAudio);
            }

            // 格挡波纹
            EffectManager.ShockWave(transform.position, SizeType.Small);
        }  
    }

    [System.Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class ProjectileParryData : ProjectileComponentData<ProjectileParry>
    {
        [field: SerializeField]
        [field: Tooltip("格挡判定的碰撞体大小与偏移")]
        public Rect ColliderInfo { get; private set; }

        [field: SerializeField]
        [field: Tooltip("被格挡后生成的反弹弹体配置")]
        public ProjectileSpawnInfo Info { get; private set; }

        [field: SerializeField]
        [field: Tooltip("被格挡时播放的粒子特效")]
        public GameObject ParryParticle { get; private set; }

        [field: SerializeField]
        [field: Tooltip("被格挡时播放的音效")]
        public AudioClip ParryAudio { get; private set; }

        [field: SerializeField]
        [field: Tooltip("被格挡后弹体不消失（用于激光等持续型弹体）")]
        public bool SurviveOnParried { get; private set; }
    }
}
