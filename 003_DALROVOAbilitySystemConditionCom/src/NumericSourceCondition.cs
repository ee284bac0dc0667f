/*
 * Turns the trigger's source object into a float and compares it with a configured threshold
 * through CheckThreshold. TryGetNumber handles the common numeric types directly, parses strings
 * with the invariant culture, and falls back to IConvertible for anything else. Any source that
 * cannot be converted skips the comparison, and PassWhenNonNumeric alone decides the result.
 */
using System;
using System.Globalization;
using DALROVO.CoreSystem;
using UnityEngine;
using APIUpdating = UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.ConditionComponents
{
    /// <summary>
    /// 将触发时的 <see cref="Trigger.CheckCondition"/> 第二个参数 source 解释为数值（float / int 等，内部统一为 float）
    /// 与 DataSO 中配置的阈值做比较。source 无法解析为数值时：
    /// <see cref="NumericSourceConditionData.PassWhenNonNumeric"/> 为 true 则放行，否则拦截（条件不满足，子组件不执行）。
    /// </summary>
    public class NumericSourceCondition : ConditionComponent<NumericSourceConditionData>
    {
        public override bool CheckCondition(Core target, object source)
        {
            // A failed conversion returns the policy flag directly, so Threshold and Comparison
            // play no part in that case.
            if (!TryGetNumber(source, out float value))
                return data.PassWhenNonNumeric;

            return value.CheckThreshold(data.Comparison, data.Threshold);
        }

        /// <summary>
        /// 覆盖常见数值类型。
        /// </summary>
        private static bool TryGetNumber(object source, out float value)
        {
            // Assigned first because out parameters must be set on every return path, including
            // the early false ones.
            value = 0f;
            if (source == null)
                return false;

            // Case order matters: string has to come before IConvertible because string also
            // implements IConvertible, and the string arm uses TryParse, which fails without
            // throwing.
            switch (source)
            {
                case int i:
                    value = i;
                    return true;
                case float f:
                    value = f;
                    return true;
                case double d:
                    // Narrowing a double to float can lose precision, so a double threshold test
                    // near the boundary is decided on the rounded float value.
                    value = (float)d;
                    return true;
                case long l:
                    value = l;
                    return true;
                case short s:
                    value = s;
                    return true;
                case byte b:
                    value = b;
                    return true;
                case decimal dec:
                    value = (float)dec;
                    return true;
                case uint ui:
                    value = ui;
                    return true;
                case ulong ul:
                    value = ul;
                    return true;
                case string str:
                    // NumberStyles.Float accepts forms like "1e3" (giving 1000) and " -2.5 ". A
                    // comma decimal such as "1,5" fails under the invariant culture, and the
                    // method returns false.
                    if (float.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
                    {
                        value = parsed;
                        return true;
                    }
                    return false;
                // Catches any remaining IConvertible. A bool converts to 1 or 0, while types such
                // as char or DateTime throw InvalidCastException and end up returning false
                // through the catch.
                case IConvertible convertible:
                    try
                    {
                        value = Convert.ToSingle(convertible, CultureInfo.InvariantCulture);
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                default:
                    return false;
            }
        }
    }

    [Serializable]
    [APIUpdating.MovedFrom(true, null, "DALROVO.Runtime")]
    [AbilityComponentDoc(AbilityComponentDocCategory.Condition, "数值 Source 条件", "把 source 当成数值比较阈值，适合处理事件里携带的数值上下文。", "当 Trigger 的 source 传入的是数值或可解析数值时，可以直接用这个条件比较大小。适合按伤害值、次数、外部事件参数做门槛判断。")]
    public class NumericSourceConditionData : ConditionComponentData<NumericSourceCondition>
    {
        [field: SerializeField]
        public float Threshold { get; private set; }

        [field: SerializeField]
        public ComparisonType Comparison { get; private set; }

        /// <summary>
        /// source 不是有效数值（null、未知类型、无法解析）时的策略；为 true 则直接放行。
        /// </summary>
        [field: SerializeField, Tooltip("当 source 不是数值（或无法解析）时是否视为通过")]
        public bool PassWhenNonNumeric { get; private set; }
    }
}
