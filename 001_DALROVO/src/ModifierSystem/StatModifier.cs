/*
 * Describes one serializable stat change: a mod type, a value, an optional formula asset and an
 * order, plus the source it came from.
 */
using System;
using UnityEngine;
using TelnoLio.Formula;

namespace DALROVO.ModifierSystem
{
    /// <summary>
    /// 属性修饰符，可以用于对属性进行增减
    /// </summary>
    [Serializable]
    public class StatModifier
    {
        /*
      * Order的数值我对其进行应用，是根据先加后乘，即
      * 最终数值 = (基础值+参与运算的额外值) * (1+所有百分比之和)) 
      * 即100+8+12+27%
      * 目前为止我用的，百分比全部为基础值百分比
      * 百分比加值
      * Flat = 1,
      * PercentAdd = 101,
      * PercentMult = 201,
      */
        [field: SerializeField]public StatModType ModType { get; private set; }
        [field: SerializeField]public float Value { get; private set; }
        [field: SerializeField] public FormulaAsset Formula { get; private set; }
        /// <summary>
        /// 它会直接进行排序，所以我已经加到了数值中，可以用来区分数值
        /// Flat = 1,
        /// PercentAdd = 101,
        /// PercentMult = 201,
        /// </summary>
        [field: SerializeField] 
        [field: Tooltip("  Flat = 1,\n" +
                        "PercentAdd = 101,\n" +
                        "PercentMult = 201,")]
        public int Order { get; private set; }
        [field: SerializeField] public object Source { get; private set; }
        /// <summary>
        /// Order is taken as given and may differ from the mod type's own number.
        /// </summary>
        public StatModifier(float value, StatModType modType, int order)
        {
            Value = value;
            ModType = modType;
            Order = order;
        }

        /// <summary>
        /// Without an explicit order, the order is the numeric value of the mod type.
        /// </summary>
        public StatModifier(float value, StatModType modType = StatModType.Flat) :
            this(value, modType, (int) modType)
        {
        }

        /// <summary>
        /// Copies type, value, formula and order but not Source; passing null leaves every member
        /// at its default.
        /// </summary>
        public StatModifier(StatModifier other)
        {
            if (other == null)
            {
                return;
            }
            ModType = other.ModType;
            Value = other.Value;
            Formula = other.Formula;
            Order = other.Order;
        }
        public StatModifier() {}
        
        
        /// <summary>
        /// The clone therefore has no source until SetSource is called on it.
        /// </summary>
        public StatModifier Clone()
        {
            return new StatModifier(this);
        }

        public void SetSource(object source)
        {
            Source = source;
        }

        /// <summary>
        /// Changes this instance in place, so every holder of the same object sees the new value.
        /// </summary>
        public void SetValue(float value)
        {
            Value = value;
        }
   }
}
