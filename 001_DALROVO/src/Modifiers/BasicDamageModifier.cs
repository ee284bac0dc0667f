/*
 * Turns an incoming damage record into final damage against one target's stats. It rolls a
 * critical hit, adds the attacker's scaling stat, and picks a resistance and penetration by damage
 * type. It then applies the critical multiplier and adds target-health and formula terms. Last
 * come resistance, damage increase, damage reduction and a random spread, whose width is read from
 * a battle config through a static singleton.
 */
using DALROVO.CoreSystem;
using DALROVO.ModifierSystem;
using DALROVO.Utilities.Interfaces;
using UnityEngine;
using TelnoLio.Formula;

namespace DALROVO.Modifiers
{
    public class BasicDamageModifier : DamageModifier
    {
        private readonly Stats targetStats;
        private static BattleConfig Config => ConfigInitSingleton<BattleConfig>.Current;
        public BasicDamageModifier(Stats targetStats)
        {
            this.targetStats = targetStats;
        }


        public override DamageData ModifyValue(DamageData value)
        {
            // Without source stats the record is returned unchanged, with no critical roll and no
            // scaling.
            if (!value.SourceStats)
            {
                return value;
            }
            // The roll is a fraction: a crit chance of 0.25 plus 0.1 extra crits when the roll is
            // at most 0.35, and a total of 1 or more always crits.
            var critical = Random.Range(0, 1f) <= value.SourceStats.GetMax(StatType.CriticalChancePercent) 
                        + value.ExtraCritChance;
            value.SetCritical(critical);
            var damageAmount = CheckDamage(value, critical);
            value.SetDamage(damageAmount);
            return value;
        }

        public float CheckDamage(DamageData data, bool critical)
        {
            var damageAmount = data.DamageAmount;
            var resistant = 0f;
            var penetration = 0f;
            // True and Heal ignore resistance; Physical uses the armor curve and Bleed half of it,
            // both with armor penetration; Poison, Fire and Lightning use magic resist with no
            // penetration; Ice adds ability power but leaves resistance at 0. A type not listed
            // gets no scaling and no resistance.
            switch (data.DamageType)
            {
                case DamageType.True:
                    damageAmount += data.SourceStats.GetMax(StatType.AbilityPower) * data.DamageVector;
                    damageAmount += data.SourceStats.GetMax(StatType.AttackDamage) * data.DamageVector;
                    resistant = 0f;
                    break;
                case DamageType.Heal:
                    damageAmount += data.SourceStats.GetMax(StatType.AbilityPower) * data.DamageVector;
                    resistant = 0f;
                    break;
                case DamageType.Physical:
                    damageAmount += data.SourceStats.GetMax(StatType.AttackDamage) * data.DamageVector;
                    resistant = Armor;
                    penetration = data.SourceStats.GetMax(StatType.ArmorPenetrationPercent);
                    break;
                case DamageType.Poison:
                    damageAmount += data.SourceStats.GetMax(StatType.AbilityPower) * data.DamageVector;
                    resistant = targetStats.GetMax(StatType.MagicResistPercent);
                    penetration = 0;
                    break;
                case DamageType.Bleed:
                    damageAmount += data.SourceStats.GetMax(StatType.AttackDamage) * data.DamageVector;
                    resistant = Armor / 2f;
                    penetration = data.SourceStats.GetMax(StatType.ArmorPenetrationPercent);
                    break;
                case DamageType.Fire:
                    damageAmount += data.SourceStats.GetMax(StatType.AbilityPower) * data.DamageVector;
                    resistant = targetStats.GetMax(StatType.MagicResistPercent);
                    penetration = 0;
                    break;
                case DamageType.Lightning:
                    damageAmount += data.SourceStats.GetMax(StatType.AbilityPower) * data.DamageVector;
                    resistant = targetStats.GetMax(StatType.MagicResistPercent);
                    penetration = 0;
                    break;
                case DamageType.Ice:
                    damageAmount += data.SourceStats.GetMax(StatType.AbilityPower) * data.DamageVector;
                    penetration = 0f;
                    break;
            }
            // A CriticalDamagePercent of 0.5 multiplies by 1.5; the health and formula terms below
            // are added after this, so they are not multiplied.
            damageAmount = critical ? damageAmount * (data.SourceStats.GetMax(StatType.CriticalDamagePercent) + 1) : damageAmount;
            damageAmount += targetStats.Health.CurrentValue * data.CurrentHealthPercent;
            damageAmount += targetStats.Health.MaxValue * data.MaxHealthPercent;
            if (data.Formula)
            {
                // The formula is evaluated against the shared game value context, falling back to
                // 0.
                var formulaDamage = PobFormulaEvaluation.EvaluateOrDefault(data.Formula,
                    GameValueContext.Instance,
                    0f,
                    out _
                );
                damageAmount += formulaDamage;
            }
            return FinalDamage(damageAmount, resistant, penetration, data.SourceStats.GetMax(StatType.DamageIncreasePercent));
        }

  
        private float FinalDamage(float damageAmount, float resistant, float penetration, float damageIncrease)
        {
            //计算穿甲或穿魔
            //先用穿透削减防御，得到的实际值就是穿透后剩余的防御
            var penetrationResistant = resistant * Mathf.Max(0, (1 - penetration));
            // Penetration scales the resistance down and is clamped so that penetration above 1
            // counts as full: 100 damage, resistance 0.5 and penetration 0.2 leave 0.4 resistance
            // and 60 damage; a 0.1 increase then gives 66 and a 0.2 reduction 52.8, before the
            // spread and rounding.
            damageAmount *= (1 - penetrationResistant);
            //伤害提升
            damageAmount *= 1 + damageIncrease;
            //伤害减免作用于伤害提升之后
            damageAmount *= 1 - targetStats.GetMax(StatType.DamageReducePercent);
            //从配置类中获取随机浮动系数，最终取整得到最终伤害
            damageAmount = Mathf.Round(damageAmount * Random.Range(1 - Config.DamageRandomValue,
                                                            1 + Config.DamageRandomValue));
            // The result is never below 1, so even a fully resisted hit deals 1.
            return damageAmount > 1 ? damageAmount : 1;
        }

        /// <summary>
        /// 返回护甲的减伤百分比，例如0.06就是减免6%的伤害
        /// 先处理除数为零问题，确保计算稳健
        /// </summary>
        private float Armor
        {
            get
            {
                // Negative armor counts as 0, and the result follows armor / (50 + armor): 50
                // armor gives 0.5 and 150 gives 0.75, approaching but never reaching 1.
                var targetArmor = Mathf.Max(0f, targetStats.GetMax(StatType.Armor));
                var denominator = 50f + targetArmor;

                // 检查分母是否小于Epsilon
                if (denominator < Mathf.Epsilon)
                {
                    return 0f;
                }
                return targetArmor / denominator;
            }
        }
    }
}
