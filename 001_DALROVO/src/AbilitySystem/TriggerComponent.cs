/*
 * Base class for ability triggers. It raises TriggerConditionCheck for a target Core, optionally
 * after a delay set in the data. The call path is Trigger, then an optional delayed call, then
 * TriggerImmediate, then ShouldFire, then the event. Delays run on a local time source chosen from
 * the explicit argument, the source object, a projectile behind a hit, or finally the target.
 * IncrementCounter fires once every N events per target and event key, tracking at most ten
 * targets and evicting the oldest.
 */
using System.Collections.Generic;
using System;
using DALROVO.CoreSystem;
using DALROVO.Projectiles;
using UnityEngine;
using DG.Tweening;

namespace DALROVO.AbilitySystem
{
    public abstract class TriggerComponent<T> : AbilityComponentBase<T>, IAbilityTrigger where T : TriggerComponentData
    {
        /// <summary>
        /// Limits how many distinct targets IncrementCounter tracks at once.
        /// </summary>
        private const int MaxCoreCount = 10;
        //计数队列，超出数量则移除第一个
        readonly Queue<Core> coreOrderQueue = new();

        /// <summary>
        /// 检查条件时发出的事件
        /// </summary>
        public event Action<Core, object> TriggerConditionCheck;

        /// <summary>
        /// Subclasses override this to filter firing. It is checked at the moment of firing, after
        /// any delay.
        /// </summary>
        protected virtual bool ShouldFire(Core target, object source)
        {
            return true;
        }

        protected void Trigger(Core target, object source = null)
        {
            Trigger(target, source, null);
        }

        /// <summary>
        /// 将目标添加到触发器队列中
        /// </summary>
        /// <param name="target"></param>
        /// <param name="source"></param>
        /// <param name="delayTimeSource">注入的delay计时来源，延迟结束时会检查此实例是否仍存活</param>
        protected void Trigger(Core target, object source, ILocalTimeScalable delayTimeSource)
        {
            if (!target) return;

            // A zero or negative delay fires at once.
            if (data.TriggerAfterDelay > 0)
            {
                InvokeAfterDelay(target, source, delayTimeSource, () => TriggerImmediate(target, source));
                return;
            }

            TriggerImmediate(target, source);
        }

        protected void TriggerImmediate(Core target, object source = null)
        {
            // The target is checked again because a delayed call may run after it was destroyed.
            if (!target) return;
            if (!ShouldFire(target, source)) return;
            TriggerConditionCheck?.Invoke(target, source);
        }

        void InvokeAfterDelay(Core target, object source, ILocalTimeScalable delayTimeSource, Action invoke)
        {
            var timeSource = ResolveDelayTimeSource(target, source, delayTimeSource);
            LocalTimeTweenBinding.DelayedCall(data.TriggerAfterDelay, () => invoke(), timeSource);
        }

        /// <summary>
        /// Precedence: explicit time source, then a source that is itself time-scalable, then the
        /// projectile in a hit context (SourceContext before Source), then the target.
        /// </summary>
        protected static ILocalTimeScalable ResolveDelayTimeSource(Core target, object source, ILocalTimeScalable delayTimeSource = null)
        {
            if (delayTimeSource != null)
            {
                return delayTimeSource;
            }

            if (source is ILocalTimeScalable localTimeScalable)
            {
                return localTimeScalable;
            }

            if (source is IncomingHitContext incomingHitContext)
            {
                if (incomingHitContext.SourceContext is Projectile projectile)
                {
                    return projectile;
                }

                if (incomingHitContext.Source is Projectile sourceProjectile)
                {
                    return sourceProjectile;
                }
            }

            return target;
        }

        /// <summary>
        /// 对不同的目标进行计数
        /// </summary>
        /// <param name="coreDictionary"></param>
        /// <param name="targetCore"></param>
        /// <param name="eventType"></param>
        /// <param name="requiredCount"></param>
        /// <param name="source"></param>
        protected void IncrementCounter<TKey>(
            Dictionary<Core, Dictionary<TKey, int>> coreDictionary,
            Core targetCore, TKey eventType, int requiredCount, object source = null,
            ILocalTimeScalable delayTimeSource = null)
        {
            int current;
            //计数器管理
            if (!coreDictionary.ContainsKey(targetCore))
            {
                // Example: with ten targets tracked, an eleventh removes the earliest-added target
                // and its counts.
                if (coreDictionary.Keys.Count >= MaxCoreCount)
                {
                    var removeTarget = coreOrderQueue.Dequeue();
                    coreDictionary.Remove(removeTarget);
                }
                coreDictionary[targetCore] = new();
                coreOrderQueue.Enqueue(targetCore);
            }

            var subDict = coreDictionary[targetCore];
            // A missing event key starts at 0, so the first event counts as 1.
            current = subDict.GetValueOrDefault(eventType) + 1;

            // requiredCount 0 fires on every call. Example: with requiredCount 3, calls one and
            // two store 1 and 2, and call three fires and stores 0.
            if (requiredCount == 0 || current >= requiredCount)
            {
                Trigger(targetCore, source, delayTimeSource);
                current = 0; // 达成条件后重置计数
            }

            subDict[eventType] = current;
        }
    }
}
