/*
 * Rolls a random pass or fail for each check. The chance starts from a stat that is registered on
 * the ability and can be scaled by a DamageInfo source. OnAdd registers modProbability under
 * AbilityStatType.ApplyChance with data.Probability as its value, and OnRemove unregisters the
 * same instance, so the two calls have to stay paired.
 */
using UnityEngine;
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using APIUpdating = UnityEngine.Scripting.APIUpdating;
using ModStat = DALROVO.CoreSystem.StatsSystem.Stat;

namespace DALROVO.AbilitySystem.ConditionComponents
{
    public class ProbabilityCondition : ConditionComponent<ProbabilityConditionData>
    {
        private readonly ModStat modProbability = new ModStat();
        
        /// <summary>
        /// Reads the stat's MaxValue rather than data.Probability, so the roll uses whatever value
        /// the registered stat currently reports.
        /// </summary>
        private float probability => modProbability.MaxValue;

        public override void OnAdd()
        {
            base.OnAdd();
            
            // 注册概率值的属性
            DALROVO.ModifierSystem.StatModifierManagerBase<AbilityDataSO, AbilityStatType>.RegisterStat(
                abilityDataSo,
                AbilityStatType.ApplyChance,
                modProbability,
                data.Probability
            );
        }
        
        public override void OnRemove()
        {
            base.OnRemove();
            
            // 注销概率值的属性
            DALROVO.ModifierSystem.StatModifierManagerBase<AbilityDataSO, AbilityStatType>.UnregisterStat(
                abilityDataSo,
                AbilityStatType.ApplyChance,
                modProbability
            );
        }

        public override bool CheckCondition(Core target, object source)
        {
            float modi = probability;
            float toughness = 1f;
            
            // Only a DamageInfo source changes the exponent; with any other source, toughness
            // stays at 1 and the chance equals modi.
            if (source is DamageInfo damageInfo)
            {
                // 伤害百分比系数 > 0 提高概率，< 0 降低概率，= 0 保持默认概率
                toughness = 1f + damageInfo.PercentageFactor;
            }
            
            // The clamp keeps the exponent positive. A PercentageFactor of -0.99 or lower is
            // treated as 0.01, which drives the chance close to zero instead of to exactly zero or
            // below.
            toughness = Mathf.Max(0.01f, toughness);

            // 由调整后的概率计算真正的概率值
            float finalProbability = 1f - Mathf.Pow(1f - modi, toughness);

            // Uses UnityEngine.Random.value, which lies in [0, 1] inclusive.
            return Random.value <= finalProbability;
        }
    }
    
    [System.Serializable]
    [APIUpdating.MovedFrom(true, null, "DALROVO.Runtime")]
    [AbilityComponentDoc(AbilityComponentDocCategory.Condition, "概率条件", "按概率决定本次是否通过，适合做随机触发。", "ProbabilityCondition 是最直接的随机门槛。常与 OnDamage、OnHit、Update 等 Trigger 搭配，做暴击外附加、随机掉落或间歇生效。")]
    public class ProbabilityConditionData : ConditionComponentData<ProbabilityCondition>
    {
        /// <summary>
        /// The Range attribute limits the inspector value to [0, 1], which keeps 1 - modi
        /// non-negative in the Pow call.
        /// </summary>
        [field: Range(0f, 1f)]
        [field: SerializeField]
        public float Probability { get;private set; }
    }
}
