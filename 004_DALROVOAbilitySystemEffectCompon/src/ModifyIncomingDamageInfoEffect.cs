/*
 * Rewrites the DamageInfo of an incoming hit through per-field StatModifier lists. OnAdd groups
 * the configured modifiers by DamageInfoValueType and sorts each group by Order once.
 * ExecuteEffect then reads the IncomingHitContext from the current ability context, runs each
 * group through ApplyModifiers, optionally overrides the damage type, and writes the result back.
 */
#nullable disable
using System.Collections.Generic;
using DALROVO.CoreSystem;
using DALROVO.ModifierSystem;
using DALROVO.Utilities;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [System.Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Effect,
        "修改受击伤害参数",
        "在受击前窗口按伤害类型修改本次 IncomingHitContext 的 DamageInfo 数值参数。",
        "ModifyIncomingDamageInfoEffect 只在 BeforeReceiveDamageTrigger 传入 IncomingHitContext 时生效，不会消费本次伤害。DamageTypes 为空表示所有伤害类型。ValueModifiers 为 BaseDamage、DamageVector、CriticalChance、PoiseDamage、KnockbackStrength 等数值字段分别配置 StatModifier。OverrideDamageType 可在数值修改后覆盖本次 DamageInfo.DamageType；同一触发链上多个修改按 TCE 执行顺序生效，后执行的覆盖前面的伤害类型。未配置这个 Effect 时，默认伤害链路保持原样。")]
    [MovedFrom(true, null, "POB.Runtime")]
    public class ModifyIncomingDamageInfoEffectData : EffectComponentData<ModifyIncomingDamageInfoEffect>
    {
        [field: SerializeField]
        public bool OverrideDamageType { get; private set; }

        [field: SerializeField]
        public DamageType DamageTypeOverride { get; private set; }

        [field: SerializeField]
        public HashSet<DamageType> DamageTypes { get; private set; } = new();

        [field: SerializeField]
        [field: Tooltip("每个条目选择一个 DamageInfo 数值类型，并配置可使用固定值或公式的 StatModifier 列表。")]
        public List<DamageInfoValueModification> ValueModifiers { get; private set; } = new();
    }

    [System.Serializable]
    [MovedFrom(true, null, "POB.Runtime")]
    public class DamageInfoValueModification
    {
        [field: SerializeField]
        [field: Tooltip("选择要修改的 DamageInfo 数值字段。")]
        public DamageInfoValueType ValueType { get; private set; } = DamageInfoValueType.BaseDamage;

        [field: SerializeField]
        [field: Tooltip("StatModifier 可使用固定值或公式；公式结果会按修正类型和顺序应用。")]
        public List<StatModifier> Modifiers { get; private set; } = new();
    }

    [MovedFrom(true, null, "POB.Runtime")]
    public class ModifyIncomingDamageInfoEffect : EffectComponent<ModifyIncomingDamageInfoEffectData>
    {
        /// <summary>
        /// Built in OnAdd from ValueModifiers and only read during ExecuteEffect.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<DamageInfoValueType, List<StatModifier>> sortedModifiersByValueType = new();

        public override void OnAdd()
        {
            // Cleared first so that a repeated OnAdd rebuilds the groups instead of appending
            // duplicates.
            sortedModifiersByValueType.Clear();
            if (data.ValueModifiers != null)
            {
                foreach (var valueModification in data.ValueModifiers)
                {
                    if (valueModification == null)
                        continue;

                    AddModifiers(valueModification.ValueType, valueModification.Modifiers);
                }
            }

            // List.Sort is not stable, so modifiers that share an Order value may end up in either
            // relative order.
            foreach (var modifiers in sortedModifiersByValueType.Values)
                modifiers.Sort((a, b) => a.Order.CompareTo(b.Order));
        }

        public override void ExecuteEffect(Core target)
        {
            // Acts only when the current source is an IncomingHitContext that has not been
            // consumed; anything else returns without changes.
            if (AbilityHandler.CurrentContext.Source is not IncomingHitContext incomingHit || incomingHit.Consumed)
                return;

            var damageInfo = incomingHit.DamageInfo;
            if (!MatchesDamageType(damageInfo.DamageType))
                return;

            foreach (var modification in sortedModifiersByValueType)
            {
                var baseValue = damageInfo.GetValue(modification.Key);
                float finalValue = ApplyModifiers(baseValue, modification.Value);
                // The result of WithValue replaces damageInfo, so each later step and the final
                // write build on it.
                damageInfo = damageInfo.WithValue(modification.Key, finalValue);
            }

            // Applied after all value changes, and the type matched above is always the original
            // one.
            if (data.OverrideDamageType)
                damageInfo = damageInfo.WithDamageType(data.DamageTypeOverride);

            // The hit sees nothing until this call; every early return above leaves its DamageInfo
            // untouched.
            incomingHit.SetDamageInfo(damageInfo);
        }

        private bool MatchesDamageType(DamageType damageType)
        {
            return data.DamageTypes == null || data.DamageTypes.Count == 0 || data.DamageTypes.Contains(damageType);
        }

        private void AddModifiers(DamageInfoValueType valueType, IEnumerable<StatModifier> modifiers)
        {
            if (modifiers == null)
                return;

            foreach (var modifier in modifiers)
            {
                if (modifier == null)
                    continue;

                // Lists are created lazily, so a value type whose modifiers are all null gets no
                // dictionary entry.
                if (!sortedModifiersByValueType.TryGetValue(valueType, out var list))
                {
                    list = new List<StatModifier>();
                    sortedModifiersByValueType[valueType] = list;
                }

                list.Add(modifier);
            }
        }

        /// <summary>
        /// Folds sorted modifiers into a value. Flat adds at once. Each unbroken run of PercentAdd
        /// is summed and then multiplies by one plus the sum. PercentMult multiplies by one plus
        /// its value. Any other mod type leaves the result unchanged. Example: base 100 with Flat
        /// 10, PercentAdd 0.2, PercentAdd 0.3 and PercentMult 0.5 gives 110, then 110 × 1.5 = 165,
        /// then 165 × 1.5 = 247.5.
        /// </summary>
        private static float ApplyModifiers(float baseValue, IReadOnlyList<StatModifier> modifiers)
        {
            if (modifiers == null || modifiers.Count == 0)
                return baseValue;

            float result = baseValue;
            float percentAdd = 0f;

            for (int i = 0; i < modifiers.Count; i++)
            {
                var modifier = modifiers[i];
                if (modifier == null)
                    continue;

                // A formula, when set, takes precedence over the fixed Value.
                float value = modifier.Formula != null ? EvaluateFormula(modifier.Formula) : modifier.Value;

                switch (modifier.ModType)
                {
                    case StatModType.Flat:
                        result += value;
                        break;
                    case StatModType.PercentAdd:
                        percentAdd += value;
                        // A run closes at the last modifier or when the next one has another type.
                        // So PercentAdd 0.2, Flat 10, PercentAdd 0.2 on 100 gives 120, 130, then
                        // 156, rather than one combined 40 percent.
                        if (i + 1 >= modifiers.Count || modifiers[i + 1].ModType != StatModType.PercentAdd)
                        {
                            result *= 1f + percentAdd;
                            percentAdd = 0f;
                        }
                        break;
                    case StatModType.PercentMult:
                        result *= 1f + value;
                        break;
                }
            }

            return result;
        }

        private static float EvaluateFormula(TelnoLio.Formula.FormulaAsset formula)
        {
            // 0f is the default handed to EvaluateOrDefault, and its out result is ignored.
            return DALROVO.PobFormulaEvaluation.EvaluateOrDefault(formula, GameValueContext.Instance, 0f, out _);
        }
    }
}
