using PixelCrushers;
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO.Utilities
{
    /// <summary>
    /// 提供DamageInfo内部各项数值的逻辑套用类型
    /// </summary>
    public enum DamageInfoValueType
    {
        /// <summary>
        /// 数值 = 基础伤害
        /// </summary>
        BaseDamage,
        
        /// <summary>
        /// 数值 = 基础伤害矢量
        /// </summary>
        DamageVector,
        
        /// <summary>
        /// 数值 = 暴击机率
        /// </summary>
        CriticalChance,
        
        /// <summary>
        /// 数值 = 基础伤害 * 目标生命值
        /// </summary>
        VectorOnTargetHealth,
        
        /// <summary>
        /// 数值 = 基础伤害 * 目标当前生命值的百分比
        /// </summary>
        CurrentHealthPercent,
        
        /// <summary>
        /// 数值 = 基础伤害 * 目标最大生命值的百分比
        /// </summary>
        MaxHealthPercent,

        /// <summary>
        /// 数值 = 韧性伤害
        /// </summary>
        PoiseDamage,
        
        /// <summary>
        /// 数值 = 击退强度
        /// </summary>
        KnockbackStrength,
        
        /// <summary>
        /// 数值 = 击退持续时间
        /// </summary>
        KnockBackDuration,
        
        /// <summary>
        /// 数值 = 血量转换比例
        /// </summary>
        BloodEnergyIncrease,
        
        /// <summary>
        /// 数值 = 吸血比例
        /// </summary>
        LifeStealPercent,
        
        /// <summary>
        /// 数值 = 时停持续时间
        /// </summary>
        TimeFreezeDuration
    }
}
