/*
 * Value structs passed along with a hit. DamageData carries the damage amount and type, crit and
 * block state, the source and target cores, and a formula asset. PoiseDamageData carries a
 * whole-number poise damage. Both are structs, so their Set methods change only the copy they are
 * called on, and a changed value must be stored or passed on to have any effect.
 */
using DALROVO.CoreSystem;
using TelnoLio.Formula;

namespace DALROVO.Utilities.Interfaces
{
    public struct DamageData
    {
        public DamageType DamageType { get; private set; }              // 伤害类型（物理/火/冰等）
        public float DamageAmount { get; private set; }                 // 主体伤害值
        public float DamageVector { get; private set; }                 // 击退方向（左/右）
        public float ExtraCritChance { get; private set; }              // 额外暴击概率
        public bool Critical { get; private set; }                      // 是否为暴击
        public float CurrentHealthPercent { get; private set; }         // 受击时目标的当前生命比例
        public float MaxHealthPercent { get; private set; }             // 受击时目标当前生命的上限
        public Core SourceCore { get; private set; }                    // 伤害来源 Core（实体）
        public Core TargetCore { get; private set; }                    // 目标 Core（实体）
        public object Source { get; private set; }                      // 伤害来源实体 (Entity)
        public Stats SourceStats { get; private set; }                  // 来源 Stats（技能 scaling）
        public bool IsDot { get; private set; }                         // 是否为持续伤害
        public float LifeSteal { get; private set; }                    // 吸血属性
        public bool IsBlock { get; private set; }                       // 是否格挡
        public bool IsWeaponDamage { get; private set; }                // 是否为武器扣血（供走格档、不会被处理为触发类型伤害）
        public FormulaAsset Formula { get; private set; }               // 公式资产（用于表达式计算）
        public int HitDir { get; private set; }

        /// <summary>
        /// Critical and IsBlock always start false and are set later through SetCritical and
        /// SetIsBlock. CurrentHealthPercent and MaxHealthPercent default to 0 when the caller
        /// leaves them out.
        /// </summary>
        public DamageData(object source, Core sourceCore, Core targetCore, DamageType damageType, float baseDamage,
            float damageVector, float extraCritChance, float lifeSteal, FormulaAsset formula, float currentHealthPercent = 0, float maxHealthPercent = 0, bool isDot = false, bool isWeaponDamage = false)
        {
            Source = source;
            DamageType = damageType;
            SourceCore = sourceCore;
            TargetCore = targetCore;
            // A source core that tests false gives null SourceStats, so code reading SourceStats
            // must allow for null.
            SourceStats = sourceCore ? sourceCore.GetCoreComponent<Stats>() : null;
            DamageAmount = baseDamage;
            DamageVector = damageVector;
            ExtraCritChance = extraCritChance;
            CurrentHealthPercent = currentHealthPercent;
            MaxHealthPercent = maxHealthPercent;
            IsDot = isDot;
            IsWeaponDamage = isWeaponDamage;
            Critical = false;
            IsBlock = false;
            LifeSteal = lifeSteal;
            Formula = formula;
            // HitDir is 0 for damage over time, or when either core or its transform tests false.
            // Otherwise it is -1 when the source is to the right of the target and 1 in every
            // other case. For example, source x 5 and target x 2 gives -1; equal x gives 1.
            if (isDot || !sourceCore || !targetCore || !sourceCore.transform || !targetCore.transform)
                HitDir = 0;
            else
                HitDir = sourceCore.transform.position.x - targetCore.transform.position.x > 0 ? -1 : 1;
        }

        public void SetDamage(float value)
        {
            DamageAmount = value;
        }

        public void SetCritical(bool value)
        {
            Critical = value;
        }

        public void SetIsBlock(bool value)
        {
            IsBlock = value;
        }
    }

    public struct PoiseDamageData
    {
        public object Source { get; private set; }
        public Core SourceCore { get; private set; }
        public int PoiseDamageAmount { get; private set; }

        /// <summary>
        /// The float amount is cut toward zero when stored, so 3.9 becomes 3 and -2.7 becomes -2.
        /// </summary>
        public PoiseDamageData(object source, Core sourceCore, float poiseDamageAmount)
        {
            Source = source;
            SourceCore = sourceCore;
            PoiseDamageAmount = (int)poiseDamageAmount;
        }

        /// <summary>
        /// Cuts the value toward zero in the same way as the constructor.
        /// </summary>
        public void SetPoiseDamage(float value)
        {
            PoiseDamageAmount = (int)value;
        }
    }
}
