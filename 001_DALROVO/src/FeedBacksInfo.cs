/*
 * Bundles one feedback's particle, audio and camera-shake settings into a single serializable
 * value. Whether a particle exists is taken from ParticleInfo. WithParticle makes a variant with a
 * different particle object. The private setters mean new values can only be built by object
 * initializers inside the struct.
 */
using System;
using UnityEngine;
namespace DALROVO
{
    [Serializable]
    public struct FeedBacksInfo
    {
        [field:SerializeField] public ParticleInfo ParticleInfo { get; private set; }

        [field:SerializeField, Tooltip("勾选后此 FB 粒子始终按完整 VFX 强度显示；玩家 VFX 为 0 时也不会被卡牌/技能粒子关闭逻辑拦截。")]
        public bool IgnoreVFXIntensity { get; private set; }

        [field:SerializeField] public AudioInfo AudioInfo { get; private set; }

        [field:SerializeField] public CameraShakeConfig ShakeConfig { get; private set; }

        public bool HasParticle => ParticleInfo.HasParticle;

        /// <summary>命中/投射反馈创建粒子时是否应绕过玩家 VFX 法阶 0 的关闭门禁。</summary>
        public bool ShouldIgnoreVFXIntensity => IgnoreVFXIntensity && HasParticle;

        /// <summary>
        /// Returns a fresh copy and leaves this value unchanged. Every other field is copied across
        /// by hand, so any field added to the struct must also be added here or it will reset to
        /// default.
        /// </summary>
        public FeedBacksInfo WithParticle(GameObject particle)
        {
            return new FeedBacksInfo
            {
                ParticleInfo = ParticleInfo.WithParticle(particle),
                IgnoreVFXIntensity = IgnoreVFXIntensity,
                AudioInfo = AudioInfo,
                ShakeConfig = ShakeConfig
            };
        }
    }
}
