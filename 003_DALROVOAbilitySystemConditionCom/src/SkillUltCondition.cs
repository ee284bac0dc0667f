/*
 * Gates on the owner's skill and ultimate state. It always reads the component's own core rather
 * than target, and finds the Player on that core's root transform. CheckType selects one of four
 * tests. Invert is applied afterwards, but the early false returns for a non-player or a missing
 * Player bypass it.
 */
using UnityEngine;
using DALROVO.CoreSystem;
using APIUpdating = UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.ConditionComponents
{
    /// <summary>
    /// 检查技能和大招技能冷却状态或大招激活状态是否为指定状态
    /// </summary>
    public class SkillUltCondition : ConditionComponent<SkillUltConditionData>
    {

        public override bool CheckCondition(Core target, object source)
        {
            if (!core.IsPlayer)
                return false;

            var player = core.transform.root.GetComponent<Player>();
            if (player == null)
                return false;

            bool result;

            switch (data.CheckType)
            {
                case SkillUltCheckType.SkillOnCoolDown:
                    // Counts as on cooldown whenever the stacks are below the maximum. For
                    // example, 1 of 2 stacks gives true, and a full stack of 2 gives false.
                    result = player.SkillState.SkillHandler.CurrentStacks < player.SkillState.SkillHandler.MaxStacks;
                    break;

                case SkillUltCheckType.SkillStackCount:
                    // Threshold is a float and is truncated to int here, so 2.7 compares as 2.
                    result = player.SkillState.SkillHandler.CurrentStacks.CheckThreshold(data.Comparison,
                        (int)data.Threshold);
                    break;

                case SkillUltCheckType.UltIsActive:
                    result = player.UltimateState.IsUltimating;
                    break;

                case SkillUltCheckType.UltEnergyPercent:
                    result = CheckBEPercent(player);
                    break;

                // An unrecognized CheckType passes, or fails if Invert is on.
                default:
                    result = true;
                    break;
            }

            // 如果需要反转结果，反转返回值
            if (data.Invert)
            {
                result = !result;
            }

            return result;
        }
        
        /// <summary>
        /// Compares BloodEnergy as a fraction from 0 to 1, so Threshold must be given as a
        /// fraction. For example, 30 of 120 is 0.25, which passes a greater-or-equal check against
        /// 0.2.
        /// </summary>
        private bool CheckBEPercent(Player player)
        {
            var stats = core.GetCoreComponent<Stats>();
            if (stats == null)
                return false;

            float percent = stats.BloodEnergy.CurrentValue / stats.BloodEnergy.MaxValue;
            return percent.CheckThreshold(data.Comparison,data.Threshold);
        }
    }

    [System.Serializable]
    [APIUpdating.MovedFrom(true, null, "DALROVO.Runtime")]
    [AbilityComponentDoc(AbilityComponentDocCategory.Condition, "技能/大招条件", "按技能 CD、层数、大招能量或激活状态做限制。", "适合职业能力链条中的前置条件，例如技能还在冷却时才触发、能量满于某阈值才生效，或只在大招期间/结束后生效。")]
    public class SkillUltConditionData : ConditionComponentData<SkillUltCondition>
    {
        [field: SerializeField] public SkillUltCheckType CheckType { get; private set; }
        [field: SerializeField] public ComparisonType Comparison { get; private set; }
        /// <summary>
        /// Threshold is shared: stack counts read it as a truncated int, and the energy check reads
        /// it as a fraction.
        /// </summary>
        [field: SerializeField] public float Threshold { get; private set; }
        [field: SerializeField] public bool Invert { get; private set; }
    }
}
