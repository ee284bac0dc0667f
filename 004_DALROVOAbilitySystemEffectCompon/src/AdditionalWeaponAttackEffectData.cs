/*
 * Holds the serialized settings for an effect that performs a weapon attack segment, and its
 * constructor aims the effect at its own Core by default. Each setting has a private setter, so
 * its value comes only from the serialized backing field. Two derived flags read the settings: one
 * marks charged modes and one reports synchronous execution through the timing interface.
 */
using DALROVO.CoreSystem;
using System;
using UnityEngine;
using JetBrains.Annotations;
using DALROVO.Weapons;

namespace DALROVO.AbilitySystem.EffectComponents
{
    /// <summary>执行一段可复用的武器攻击，或把它合并为反击伤害。</summary>
    [System.Serializable]
    [AbilityComponentDoc(AbilityComponentDocCategory.Text, "附加武器攻击",
        "无攻击动画地独立结算一段武器攻击、附加到技能投射物，或合并为对触发目标的一次反击伤害。",
        "WeaponSource 选择固定 WeaponId、Effect 目标当前主武器或当前副武器；当前武器模式会在触发瞬间读取目标 Core 的对应槽位，空槽时只跳过武器附加且不会回退，Ability 中其他 Effect 仍会继续执行。DeliveryMode=IndependentAttack 会立即结算该段全部 HitBox、伤害、武器投射物、动作反馈与武器类 Trigger；AttachToAbilityProjectile 不生成武器自己的 HitBox、投射物或动作反馈，而是把所选攻击段的全部伤害包、武器来源、状态、段数和蓄力上下文附加到同次执行中后续 SpawnProjectileAbility 第一颗成功生成的投射物；MergeToTriggerTarget 则把整段的多 Action、近战伤害包、武器投射物和多发方向先聚合，再固定对 Trigger 传入目标结算为一次伤害（Origin=Ability），不生成原 HitBox/投射物，也不会再次击破方向破绽。合并时 BaseDamage、DamageVector、生命比例和削韧等可加数值求和，暴击率、吸血比例、击退和时停取最大值；不同 DamageType 或含 Formula 的多包会拒绝近似合并并输出 warning。附加模式下本 Effect 的 Order 必须小于 SpawnProjectileAbility；技能投射物自身基础伤害始终保留，有武器时整颗投射物按武器来源进入 ProjectileWeapon 命中链，空槽时仍只是普通技能投射物。AttackMode 选择普通、蓄力或精准蓄力，AttackNumber 从 1 开始选择连段，ChargeLevel 表示蓄力层数。三种模式都不会切换手持武器、播放角色或武器攻击动画、推进当前连段，也不消耗弹药或耐力；若把它接到武器命中类 Trigger 上，应配 CooldownCondition、UsageLimit 或其他节流条件，避免能力之间形成循环链。")]
    [UnityEngine.Scripting.APIUpdating.MovedFromAttribute(true, null, "DALROVO.Runtime")]
    public class AdditionalWeaponAttackEffectData : EffectComponentData<AdditionalWeaponAttackEffect>, IAbilityEffectTimingData
    {
        /// <summary>
        /// The constructor only sets the default, so a Target value that was saved earlier replaces
        /// Self when the object is deserialized.
        /// </summary>
        public AdditionalWeaponAttackEffectData()
        {
            Target = BaseTargetMode.Self;
        }

        [field: SerializeField, Tooltip("指定武器 ID：读取 WeaponId；当前主/副武器：触发时读取 Effect 目标 Core 的对应槽位，空槽不会回退。")]
        public AdditionalWeaponAttackWeaponSource WeaponSource { get; private set; }

        [field: SerializeField, Tooltip("独立完整攻击：立即生成武器自己的 HitBox/投射物；附加到技能投射物：把武器伤害和武器命中身份交给同次 Ability 中 Order 更大的 SpawnProjectileAbility 第一颗成功生成的投射物；合并反击触发目标：把整段武器伤害合并为一次并直接命中 Trigger 目标。")]
        public AdditionalWeaponAttackDeliveryMode DeliveryMode { get; private set; }

        private bool UsesConfiguredWeaponId => WeaponSource == AdditionalWeaponAttackWeaponSource.ConfiguredWeaponId;

        [field: SerializeField, Tooltip("读取该 WeaponDataSO 的攻击配置；不要求角色当前持有或装备这把武器。")]
        [field: SearchableString("GetWeaponIdOptions", typeof(POBUtilities.WeaponIdSelection))]
        public string WeaponId { get; private set; }

        /// <summary>
        /// This is one-based, so the default of 1 selects the first segment and not the second.
        /// </summary>
        [field: SerializeField, Tooltip("1 表示第一段普攻；不能超过 WeaponDataSO.NumberOfAttacks。")]
        public int AttackNumber { get; private set; } = 1;

        [field: SerializeField, Tooltip("对应武器的 normal、charge 或 accurate 状态；武器必须启用所选状态。")]
        public InstantWeaponAttackMode AttackMode { get; private set; }

        /// <summary>
        /// This is read only when AttackMode is not Normal; Normal attacks ignore it.
        /// </summary>
        [field: SerializeField, Tooltip("只用于蓄力/精准蓄力；运行时会按武器 MaxCharges 封顶。")]
        public int ChargeLevel { get; private set; } = 1;

        /// <summary>
        /// Both the charge mode and the accurate-charge mode count as charged here, because every
        /// mode except Normal makes this true.
        /// </summary>
        private bool IsChargedAttack => AttackMode != InstantWeaponAttackMode.Normal;
        /// <summary>
        /// This is true for every WeaponSource except ConfiguredWeaponId, which leaves only the
        /// current-primary and current-secondary slot modes. It is exposed through
        /// IAbilityEffectTimingData.
        /// </summary>
        public bool ExecutesSynchronously => WeaponSource != AdditionalWeaponAttackWeaponSource.ConfiguredWeaponId;
    }
}
