/*
 * Serialized base data for effect components: an ordering value plus the target mode read by
 * EffectComponent.ResolveTarget. The generic subclass names the effect type T as its dependency.
 */
using System;
using UnityEngine;

namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// 通用效果组件数据基类。
    /// </summary>
    public abstract class EffectComponentData : ComponentData
    {
        [field: Tooltip("Effect 执行顺序，数值越小越先；依赖顺序的 Effect 请使用不同数值。"), SerializeField]
        public int Order { get; private set; }

        [field: Tooltip("只影响组件内 Target 系列字段。FromTrigger 使用触发器传入目标，Self 使用 Ability 持有者，Source 使用触发上下文来源；BeforeReceiveDamage 会解析为 IncomingHitContext.SourceCore。"), SerializeField]
        public BaseTargetMode Target { get; protected set; }
    }
    
    public abstract class EffectComponentData<T> : EffectComponentData where T : IAbilityEffect
    {
        public override Type GetDependencyType() => typeof(T);
    }
}
