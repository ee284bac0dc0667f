using DALROVO.CoreSystem;

namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// 条件基类，用于判断 Hook 触发条件。
    /// 返回 true 则执行后续 Effect，false 则跳过。
    /// </summary>
    public abstract class ConditionComponent<T> : AbilityComponentBase<T>, IAbilityCondition where T : ConditionComponentData
    {
        /// <summary>
        /// 检查条件是否满足。
        /// </summary>
        /// <param name="target">目标核心（可为 null）</param>
        /// <param name="source">技能数据（可为 null）</param>
        /// <returns>true 则条件满足，继续执行 Effect；false 则跳过</returns>
        public virtual bool CheckCondition(Core target, object source) => true;
    }
}
