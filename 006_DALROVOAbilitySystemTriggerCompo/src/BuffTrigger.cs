/*
 * Listens globally to every buff event and fires for buffs on the owner or on other cores,
 * filtered per event type by buff type. Tick events are counted per core and buff type instead of
 * firing directly.
 */
using DALROVO.BuffSystem;
using DALROVO.CoreSystem;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    public class BuffTrigger : TriggerComponent<BuffTriggerData>
    {
        /// <summary>
        /// Tick counts, keyed first by buff owner and then by buff type, are updated through
        /// IncrementCounter with RequriedTicks.
        /// </summary>
        private readonly Dictionary<Core, Dictionary<BuffType, int>> coreTickCounts = new();

        public override void OnAdd()
        {
            BuffEventTypeEvent.Register(HandleBuffEvent);
        }

        public override void OnRemove()
        {
            BuffEventTypeEvent.Unregister(HandleBuffEvent);
        }

        private void HandleBuffEvent((BuffEventType type, BuffHandler buff) context)
        {
            // Released buffs are skipped before any of their data is read.
            if (context.buff.IsReleased) return;
            var target = context.buff.BuffOwnerCore;
            var eventType = context.type;

            Dictionary<BuffEventType, List<BuffType>> info;
            // Buffs on the owner use SourceInfo and buffs on other cores use TargetInfo, and each
            // side is gated by its own enable flag.
            if (target == core)
            {
                if (!data.EnableSelf) return;
                info = data.SourceInfo;
            }
            else
            {
                if (!data.EnableTarget) return;
                info = data.TargetInfo;
            }

            // An empty map means no filtering, so every event type and buff type fires, Tick
            // included, without any counting.
            if (info.Count == 0)
            {
                Trigger(target);
                return;
            }

            if (!info.TryGetValue(eventType, out var buffTypes)) return;
            if (!buffTypes.Contains(context.buff.BuffData.BuffType)) return;

            // Only Tick events for listed buff types reach the counter; any other listed event
            // fires at once.
            if (eventType != BuffEventType.Tick)
            {
                Trigger(target);
                return;
            }

            IncrementCounter(coreTickCounts, target, context.buff.BuffData.BuffType, data.RequriedTicks);
        }
    }

    [Serializable]
    [AbilityComponentDoc(AbilityComponentDocCategory.Trigger,
        "Buff 事件",
        "监听 Buff 增减层、Tick 和移除等事件，适合流派联动。",
        "BuffTrigger 可以分别监听目标和自身身上的 Buff 事件，并按 Buff 类型过滤。常用于层数结算、持续伤害联动、叠层奖励或 Buff 到期时收尾。")]    
    [MovedFrom(autoUpdateAPI: true, sourceClassName: null, sourceNamespace: null, sourceAssembly: "DALROVO.Runtime")]
    public class BuffTriggerData : TriggerComponentData<BuffTrigger>
    {
        [field: SerializeField]
        public bool EnableTarget { get; private set; }
        [field: SerializeField]
        public bool EnableSelf { get; private set; }

        [field: SerializeField]
        public int RequriedTicks { get; private set; }

        [field: SerializeField]
        public Dictionary<BuffEventType, List<BuffType>> TargetInfo { get; private set; } = new();

        [field: SerializeField]
        public Dictionary<BuffEventType, List<BuffType>> SourceInfo { get; private set; } = new();
    }
}
