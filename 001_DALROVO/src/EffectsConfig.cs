/*
 * A ScriptableObject asset of combat feedback tuning: the camera shake channel and cooldown,
 * particle throttling, the minimum weapon freeze, shake presets, weapon feedbacks, death sequence
 * timings, per-size shock waves, after-image look and haptic scale. Most values are read-only
 * serialized properties whose initializers act as inspector defaults. Four feedback getters
 * (parry, counter, accurate charge, heal) attach a particle prefab that
 * ConfigPrefabAddressableCache.Load resolves from a fixed address, while the projectile-destroy
 * and charge getters return the serialized feedback unchanged. ShockWaveInfo groups the shock wave
 * parameters stored per SizeType.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Sirenix.OdinInspector;
using DALROVO.Weapons;
using DG.Tweening;
using TelnoLio.Feedback;
using DALROVO.Runtime;

namespace DALROVO
{
    [CreateAssetMenu(fileName = "EffectsConfig", menuName = "POB/ConfigData/EffectsConfig")]
    public class EffectsConfig : ConfigInitSingleton<EffectsConfig>
    {
        /// <summary>
        /// Public so that other code can read the same 0.1 value without an instance; it also
        /// serves as the initial value of ParticleThrottleInterval.
        /// </summary>
        public const float DefaultParticleThrottleInterval = 0.1f;
        /// <summary>
        /// These particle prefabs are not serialized fields on the asset; each is requested by
        /// address with Load whenever its getter runs.
        /// </summary>
        private const string ParryParticleAddress = "Assets/Assets/_Prefabs/Particles/HitEffect/ParryParticle.prefab";
        private const string CounterParticleAddress = "Assets/Assets/_Prefabs/Particles/HitEffect/CounterParticle.prefab";
        private const string AccurateChargeParticleAddress = "Assets/Assets/_Prefabs/Particles/Weapon/Common/AccCharge.prefab";
        private const string HealParticleAddress = "Assets/Assets/_Prefabs/Particles/HitEffect/DamageType/Material/Heal/Heal.prefab";
        #region 屏幕震动配置
        
        /// <summary>
        /// 镜头震动频道（防止不同震动互相覆盖）
        /// </summary>
        [field: SerializeField] public int MMShakerChannel { get; private set; }

        /// <summary>
        /// 默认构建是否启用战斗打击感。
        /// </summary>
        [field: SerializeField] public bool CombatImpactEnabledByDefault { get; private set; }

        #endregion

        #region 防止粒子堆积导致卡顿

        /// <summary>
        /// 粒子冷却时间
        /// </summary>
        [field: SerializeField] public float ParticleThrottleInterval { get; private set; } = DefaultParticleThrottleInterval;


        #endregion

        #region 震动强度与频率限制配置
        
        /// <summary>
        /// 最短震动冷却时间（秒）
        /// </summary>
        [field: SerializeField] public float ShakeCooldown { get; private set; } = 0.2f;
        
        #endregion
        
        #region 武器冰冻时间
        /// <summary>
        /// 武器触发最小冰冻时间
        /// </summary>
        [field: SerializeField] public float WeaponMinFreezeTime { get; private set; } = 0.05f;
        /// <summary>
        /// One shake preset per kind of event, so hit, charge, accurate charge and break can each
        /// be tuned separately.
        /// </summary>
        [field: SerializeField] public RoomVisionConfig DefaultConfig { get; private set; }
        [field: SerializeField] public CameraShakeConfig HitConfig { get; private set; }
        [field: SerializeField] public CameraShakeConfig ChargeShake { get; private set; }
        [field: SerializeField] public CameraShakeConfig AccurateShake { get; private set; }
        [field: SerializeField] public CameraShakeConfig BreakShake { get; private set; }
        #endregion

        #region 武器相关反馈
        [field: SerializeField] public FeedBacks ParryFeedBack { get; private set; }
        /// <summary>
        /// Passes the serialized ParryFeedBack and the prefab returned for the parry address to
        /// WithParticle, using nameof(EffectsConfig) as the context label for the load.
        /// </summary>
        public FeedBacks GetParryFeedBack() => ParryFeedBack.WithParticle(ConfigPrefabAddressableCache.Load(ParryParticleAddress, nameof(EffectsConfig)));
        [field: SerializeField] public FeedBacks CounterFeedBack { get; private set; }
        public FeedBacks GetCounterFeedBack() => CounterFeedBack.WithParticle(ConfigPrefabAddressableCache.Load(CounterParticleAddress, nameof(EffectsConfig)));
        [field: SerializeField] public FeedBacks ProjectileDestroyOther { get; private set; }
        /// <summary>
        /// Unlike the parry, counter, accurate-charge and heal getters, this getter attaches no
        /// particle and returns the serialized feedback as is.
        /// </summary>
        public FeedBacks GetProjectileDestroyOtherFeedBack() => ProjectileDestroyOther;
        [field: SerializeField] public FeedBacks ChargeFB { get; private set; }
        public FeedBacks GetChargeFeedBack() => ChargeFB;
        [field: SerializeField] public FeedBacks AccurateChargeFB { get; private set; }
        public FeedBacks GetAccurateChargeFeedBack() =>
            AccurateChargeFB.WithParticle(ConfigPrefabAddressableCache.Load(AccurateChargeParticleAddress, nameof(EffectsConfig)));
        /// <summary>
        /// 恢复效果
        /// </summary>
        [field: SerializeField] public FeedBacks HealFB { get; private set; }
        public FeedBacks GetHealFeedBack() => HealFB.WithParticle(ConfigPrefabAddressableCache.Load(HealParticleAddress, nameof(EffectsConfig)));
        #endregion

        /// <summary>
        /// 实体死亡时的反馈。
        /// </summary>
        [field: SerializeField] public FeedBacksInfo DeathFB { get; private set; }

        /// <summary>
        /// 全局购买失败反馈。
        /// </summary>
        [field: SerializeField] public AudioInfo PurchaseDeniedAudio { get; private set; }


        /// <summary>
        /// Starts empty rather than null, so a new asset defines no shock wave for any SizeType
        /// until entries are added.
        /// </summary>
        [field: SerializeField] public Dictionary<SizeType, ShockWaveInfo> ShockWaveConfig { get; private set; } = new Dictionary<SizeType, ShockWaveInfo>();

        /// <summary>
        /// Death sequence defaults: zoom over 30 units in 1.2, fade over 1.5, finish after a 1.5
        /// delay.
        /// </summary>
        [field: SerializeField] public float DeathZoomDistance { get; private set; } = 30;
        [field: SerializeField] public float DeathZoomDuration { get; private set; } = 1.2f;
        [field: SerializeField] public float DeathFadeDuration { get; private set; } = 1.5f;

        [field: SerializeField] public float DeathFinishDelay { get; private set; } = 1.5f;

        /// <summary>
        /// Defaults slow time to a scale of 0.05 for 0.3, then recover over 1.0.
        /// </summary>
        [field: SerializeField] public float DeathFreezeTimeScale { get; private set; } = 0.05f;
        [field: SerializeField] public float DeathFreezeDuration { get; private set; } = 0.3f;
        [field: SerializeField] public float DeathTimeRecoverDuration { get; private set; } = 1.0f;
        

        #region 残影
        /// <summary>
        /// After-image settings: each image decays over 0.7 by default and is placed at the OffSet
        /// displacement.
        /// </summary>
        [field: SerializeField] public float DecayDuration { get; private set; } = 0.7f;

        [field: SerializeField] public Vector3 OffSet { get; private set; } = new Vector3(-0.1f, 0.01f, 0.1f);
        /// <summary>
        /// ColorUsage(true, true) shows alpha in the inspector and allows HDR colour values above
        /// 1.
        /// </summary>
        [field: SerializeField, ColorUsage(true, true)] public Color AfterImageStartColor { get; private set; }
        [field: SerializeField] public Ease AfterImageEase { get; private set; }
        #endregion
        /// <summary>
        /// Haptic feedback scaling, 0.5 by default.
        /// </summary>
        [field: SerializeField] public float HapticScale { get; private set; } = 0.5f;
    }
    /// <summary>
    /// Serializable so that Unity can store the per-size entries of ShockWaveConfig.
    /// </summary>
    [Serializable]
    public struct ShockWaveInfo
    {
        /// <summary>
        /// Range limits only the inspector slider to 0–1; it does not clamp values assigned any
        /// other way.
        /// </summary>
        [field: SerializeField,Range(0f,1f)]public float Radius { get; private set; }
        [field: SerializeField,Range(0f,1f)]public float Size { get; private set; }
        [field: SerializeField,Range(0f,1f)]public float Magnification { get; private set; }
        /// <summary>
        /// Duration has no Range limit, unlike the three normalized fields above.
        /// </summary>
        [field: SerializeField]public float Duration { get; private set; }
        [field: SerializeField]public Ease Ease { get; private set; }
        [field: SerializeField]public bool UnscaleTime { get; private set; }
    }
}
