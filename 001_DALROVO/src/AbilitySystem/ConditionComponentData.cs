/*
 * Abstract data bases for condition components; the generic form reports the condition type T as
 * its dependency.
 */
using System;

namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// 通用条件组件数据基类。
    /// </summary>
    public abstract class ConditionComponentData : ComponentData { }
    
    public abstract class ConditionComponentData<T> : ConditionComponentData where T : IAbilityCondition
    {
        public override Type GetDependencyType() => typeof(T);
    }
}
