/*
 * Holds one skill's Inspector-set configuration for other systems to read: icon, hitbox, ability
 * action, BE cost, cooldowns, ultimate tuning, buffs and weapon switches. Every serialized value
 * has a private setter, so nothing in the class changes it at runtime. Three members compute
 * results from the stored data. HasChangeWeapons checks the weapon id list, PassesUseGate defers
 * to the optional gate asset, and GetActiveBE chooses between the percentage and absolute BE
 * thresholds.
 */
using DALROVO.AbilitySystem;
using DALROVO.AbilitySystem.EffectComponents;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;





namespace DALROVO
{
    /// <summary>
    /// 技能资产模型：定义技能的图标/Hitbox、资源消耗(BE)、冷却(CD)和必杀参数。
    /// </summary>
    [ManageableData]
    [CreateAssetMenu(fileName = "newPlayerSkillData", menuName = "POB/Player Data/Skill Data")]
    public class SkillDataSO : POBItemDataSO
    {
        [field: SerializeField] public Sprite Icon { get; private set; }
        [field: SerializeField] public Rect HitBox { get; private set; }
        [field: SerializeField] public bool Debug { get; private set; }
        [field: SerializeField]
        [field: Tooltip("开启后，该 SkillData 产生的 Ability 直伤和技能投射物可被武器伤害规则识别；不会改写命中 Origin 或武器攻击方式。")]
        public bool CountsAsWeaponDamage { get; private set; }
        [field: SerializeField]
        [field: Tooltip("必填。由 Ability Action 统一配置动画、身体策略、提交点和整数帧事件。")]
        public AbilityActionDataSO Action { get; private set; }
        [field: SerializeField]
        [field: Tooltip("可选。技能输入与提交时都必须通过；为空保持旧技能可用性。")]
        public SkillUseGateSO UseGate { get; private set; }
        [field: SerializeField] public bool DirectTrigger { get; private set; }
        [field: SerializeField] public bool SuperCancel { get; private set; }
        [field: SerializeField] public SuperArmorLevel SuperArmorLevel { get; private set; }
        [field: SerializeField] public float ActiveBloodPoolThreshold { get; private set; }
        /// <summary>
        /// Defaults to 1.0, so GetActiveBE requires the full max BE unless this is set to zero or
        /// below, in which case ActiveBloodPoolThreshold is used instead.
        /// </summary>
        [field: SerializeField] public float ActiveBloodPoolThresholdPercentage { get; private set; } = 1.0f;

        [field: SerializeField] public AudioInfo TriggerAudio { get; private set; }

        [field: SerializeField] public float Waste { get; private set; } = 20.0f;

        /// <summary>
        /// Min(1) stops the Inspector from setting fewer than one stack.
        /// </summary>
        [field: SerializeField, Min(1)]
        public int MaxStacks { get; private set; } = 1;

        [field: SerializeField, Min(0)]
        public float CoolDown { get; private set; } = 15f;

        [field: SerializeField, Min(0)]
        [field: Tooltip("必杀期间CD")]
        public float OnUltCoolDown { get; private set; } = 15f;

        [field: SerializeField] public float KillThreshold { get; private set; } = 0.5f;
        [field: SerializeField] public float UltRecovery { get; private set; } = 5.0f;
        [field: SerializeField] public float ConstantWaste { get; private set; } = 15.0f;
        [field: SerializeField] public float UltTimescale { get; private set; } = 0.3f;
        [field: SerializeField] public float AfterImageDuration { get; private set; } = 0.2f;
        [field: SerializeField] public float GravityScale { get; private set; } = 1.0f;
        [field: SerializeField, SearchableString(nameof(POBUtilities.WeaponIdSelection.GetWeaponIdOptions), typeof(POBUtilities.WeaponIdSelection))]
        public string[] ChangeWeaponIds { get; private set; } = new string[0];
        /// <summary>
        /// True only when the array is non-null and holds at least one id that is not null, empty
        /// or whitespace, so an array of blank entries counts as having no weapon changes.
        /// </summary>
        public bool HasChangeWeapons => ChangeWeaponIds != null && ChangeWeaponIds.Any(id => !string.IsNullOrWhiteSpace(id));
        




        [field: SerializeField] public float UltCancelTime { get; private set; } = .35f;
        [field: SerializeField] public bool UltRefreshSkill { get; private set; } = true;
        [field: SerializeField] public Dictionary<BuffType, BuffAbleInfo> BuffSource { get; private set; } = new();



        [field: SerializeField] public bool PreventBERegenWhileActive { get; private set; } = true;
        [field: SerializeField] public bool ResetCDWhenKill { get; private set; } = false;
        [field: SerializeField] public bool ActiveDashSuperCancel { get; private set; } = false;
        [field: SerializeField] public bool PreventBERegenAllTime { get; private set; } = false;
        /// <summary>
        /// With no gate assigned, use is allowed. Otherwise the result comes entirely from the
        /// gate's CanUse for this owner.
        /// </summary>
        public bool PassesUseGate(CoreSystem.Core owner)
        {
            return UseGate == null || UseGate.CanUse(owner);
        }

        /// <summary>
        /// 计算大招实际激活所需 BE 门限。
        /// 当 ActiveBloodPoolThresholdPercentage > 0f 时返回 maxBE * ActiveBloodPoolThresholdPercentage; 否则回退到绝对值 ActiveBloodPoolThreshold。
        /// </summary>
        /// <param name="maxBE">角色最大 BE 容量</param>
        /// <returns>该技能激活所需的实际 BE 数值</returns>
        public float GetActiveBE(float maxBE)
        {
            // Example: maxBE 120 with a percentage of 0.5 returns 60, and the absolute threshold
            // is ignored whenever the percentage is positive.
            if (ActiveBloodPoolThresholdPercentage > 0f)
            {
                return ActiveBloodPoolThresholdPercentage * maxBE;
            }
            // Reached only for a percentage of zero or less, and the value is returned as is,
            // without clamping to maxBE.
            return ActiveBloodPoolThreshold;


        }
    }
}
