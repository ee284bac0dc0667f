/*
 * Base for effect components. Default async execution wraps the synchronous ExecuteEffect, targets
 * resolve from the data's Target mode, and the Source mode reads AbilityHandler's current trigger
 * context.
 */
using Cysharp.Threading.Tasks;
using DALROVO.CoreSystem;
using DALROVO.Projectiles;
using UnityEngine;

namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// 效果基类，作为Effect组件的父类，用于定义具有特定效果的组件。如伤害、治疗、施加Buff等。
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class EffectComponent<T> : AbilityComponentBase<T>, IAbilityEffect where T : EffectComponentData
    {
        /// <summary>
        /// 在指定目标上执行特定的效果。
        /// </summary>
        /// <param name="target"></param>
        public virtual void ExecuteEffect(Core target) { }
        
        /// <summary>
        /// 异步执行效果组件的核心逻辑。
        /// </summary>
        /// <param name="target"></param>
        public virtual UniTask ExecuteEffectAsync(Core target)
        {
            // Subclasses that override only ExecuteEffect still work through the async path; the
            // returned task is already complete.
            ExecuteEffect(target);
            return UniTask.CompletedTask;
        }
        /// <summary>
        /// 绘制效果组件的Gizmos。
        /// </summary>
        /// <param name="target"></param>
        public virtual void DrawEffectGizmos(Core target) { }

        /// <summary>
        /// Always throws, so code after a call never runs; the message is prefixed with the
        /// concrete type name.
        /// </summary>
        protected void AbortEffectChain(string reason)
        {
            throw new AbilityEffectAbortException($"{GetType().Name}: {reason}");
        }

        /// <summary>
        /// 根据目标类型解析实际目标Core。
        /// </summary>
        /// <param name="triggerTarget">传入的触发器目标（可能为受害者、拥有者或 null）</param>
        /// <returns>解析后的实际目标Core</returns>
        protected Core ResolveTarget(Core triggerTarget)
        {
            // Self returns this component's own core, and any unlisted enum value falls back to
            // the trigger target, the same as FromTrigger.
            return data.Target switch
            {
                BaseTargetMode.FromTrigger => triggerTarget,
                BaseTargetMode.Self => core,
                BaseTargetMode.Source => ResolveSource(),
                _ => triggerTarget
            };
        }

        protected bool TryResolveTarget(Core triggerTarget, out Core resolvedTarget)
        {
            resolvedTarget = ResolveTarget(triggerTarget);
            // Unity's bool conversion treats a destroyed Core as missing, so a destroyed target
            // also logs a warning and returns false.
            if (resolvedTarget)
            {
                return true;
            }

            Debug.LogWarning($"{GetType().Name} skipped: failed to resolve Effect Target '{data.Target}'.");
            return false;
        }

        /// <summary>
        /// 从 AbilityHandler 当前触发上下文解析来源 Core。
        /// 投射物、命中事件和直接施放都落到这个统一入口。
        /// </summary>
        protected virtual Core ResolveSource()
        {
            // Checked in order: a Core source directly, then an IncomingHitContext's SourceCore,
            // then the owning Core of a projectile source; any other source yields null.
            var context = AbilityHandler.CurrentContext;

            if (context.Source is Core directCore)
            {
                return directCore;
            }
            if (context.Source is IncomingHitContext hitContext)
            {
                return hitContext.SourceCore;
            }
            return context.SourceProjectile?.Core;
        }
    }
}
