/*
 * Holds the serialized settings shared by every trigger's data: a delay before firing and a
 * priority order. The generic subclass reports its trigger type as the dependency type.
 */
using Sirenix.OdinInspector;
using System;

namespace DALROVO.AbilitySystem
{
    [Serializable]
    public abstract class TriggerComponentData : ComponentData
    {
        [field: UnityEngine.SerializeField]
        [field: UnityEngine.TooltipAttribute("Active when core enable")]
        public float TriggerAfterDelay { get; private set; }
        
        [field: UnityEngine.SerializeField]
        [field: UnityEngine.TooltipAttribute("配置优先级越大越先")]
        public int Order { get; private set; }
    }
    
    /// <summary>
    /// 泛型版本的触发器组件数据，用于类型安全的组件依赖管理
    /// </summary>
    /// <typeparam name="T">对应的触发器类型，必须实现IAbilityTrigger接口</typeparam>
    public abstract class TriggerComponentData<T> : TriggerComponentData where T : IAbilityTrigger
    {
        /// <summary>
        /// Returns the trigger type argument, so each data class names the trigger component it
        /// needs.
        /// </summary>
        public override Type GetDependencyType()
        {
            return typeof(T);
        }
    }
}
