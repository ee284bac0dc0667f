/*
 * Serialized settings that DynamicScaleEffect reads to decide what to scale, by how much and for
 * how long. By default it uses ContextDefault selection, all targets, all projectile channels,
 * both hit-box sides, offset scaling on, and scaling for the current trigger execution only.
 */
using System;
using DALROVO.Projectiles;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [Serializable]
    [AbilityComponentDoc(AbilityComponentDocCategory.Effect,
        "动态缩放（DynamicScaleEffect）",
        "把一个动态缩放倍率注册给当前触发链、安装期 Ability 或触发源 Projectile 消费。",
        "DynamicScaleEffect 只提供空间缩放，不修改伤害、削韧、击退或实体身体碰撞。ApplicationMode=CurrentTriggerExecution 时，缩放只跟随当前 TCE 执行链，供后续 SpawnProjectileAbility、已注册 AuraTrigger 或 DamageAbility HitBox 消费；ApplicationMode=WhileInstalled 时，缩放在 Ability 安装期间按 handlerKey 常驻，OnAdd 可初始化 Aura 半径并对之后生成的 Projectile 或 HitBox 继续生效，卸载时清理。Selection 用于收窄目标：ContextDefault 按 Targets 分发；ProjectileSource 直接缩放触发来源 Projectile；SpawnedProjectiles、AuraOwnedByAbility、DamageAbilityInSameExecution 只命中对应接收器。相同来源 token 会替换旧倍率，不同来源按乘法叠加。")]
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class DynamicScaleEffectData : EffectComponentData<DynamicScaleEffect>
    {
        [field: SerializeField]
        [field: Tooltip("ContextDefault 按 Targets 分发；ProjectileSource 直接缩放触发源 Projectile；其他值只命中指定接收器。")]
        public DynamicScaleSelection Selection { get; private set; } = DynamicScaleSelection.ContextDefault;

        /// <summary>
        /// Passed whole into projectile and aura requests, and evaluated at input 1 for hit boxes.
        /// A null profile means a hit-box scale of 1.
        /// </summary>
        [field: SerializeField]
        public DynamicScaleProfile Profile { get; private set; } = new DynamicScaleProfile();

        /// <summary>
        /// These flags gate the projectile, aura and hit-box branches independently.
        /// </summary>
        [field: SerializeField]
        public DynamicScaleEffectTargets Targets { get; private set; } = DynamicScaleEffectTargets.All;

        [field: SerializeField]
        public ProjectileDynamicScaleTargets ProjectileTargets { get; private set; } =
            ProjectileDynamicScaleTargets.All;

        /// <summary>
        /// Chooses which DamageAbility entry lists are scaled: target entries, self entries, or
        /// both.
        /// </summary>
        [field: SerializeField]
        public DynamicScaleDamageHitBoxTargets DamageHitBoxTargets { get; private set; } =
            DynamicScaleDamageHitBoxTargets.SelfAndTarget;

        /// <summary>
        /// Passed into every request and hit-box registration as the flag that also scales hit-box
        /// offsets.
        /// </summary>
        [field: SerializeField]
        public bool ScaleOffset { get; private set; } = true;

        [field: SerializeField]
        [field: Tooltip("CurrentTriggerExecution=只影响当前触发执行链；WhileInstalled=Ability 安装期间常驻，OnAdd 初始化并在卸载清理。")]
        public DynamicScaleApplicationMode ApplicationMode { get; private set; } =
            DynamicScaleApplicationMode.CurrentTriggerExecution;
    }
}
