/*
 * Feeds block, parry, accurate-charge or charge events of the owning core into a per-core event
 * counter. OnAdd registers on the DALROVOEvents channel chosen by EventType, and OnRemove
 * unregisters from it. The three short HandleEvent overloads adapt each callback shape onto
 * HandleEvent(Core, object). That method picks the core to count for and passes it, the event
 * type, the clamped RequiredCount and any source to the base IncrementCounter along with
 * coreEventCounts.
 */
using System;
using System.Collections.Generic;
using DALROVO.CoreSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Trigger,
        "武器事件",
        "监听格挡、弹反、精准蓄力等武器系统事件。",
        "适合做防御反击、精准蓄力奖励、特定武器交互次数累计。相比 WeaponActionTrigger，它更偏向武器系统抛出的语义化事件。"
    )]
    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class WeaponEventTriggerData : TriggerComponentData<WeaponEventTrigger>
    {
        [field: SerializeField] public SimpleWeaponEventType EventType { get; private set; }
        /// <summary>
        /// Defender counts against this trigger's own core; any other value counts against the
        /// attacker the event supplies.
        /// </summary>
        [field: SerializeField] public WeaponEventInvokeWho CoreType { get; private set; }
        [field: SerializeField] [field: Min(0)] public int RequiredCount { get; private set; }
        
        /// <summary>
        /// True only for OnBlock and OnParry.
        /// </summary>
        private bool ShowCoreType => EventType == SimpleWeaponEventType.OnBlock || 
                                         EventType == SimpleWeaponEventType.OnParry;
    }

    public class WeaponEventTrigger : TriggerComponent<WeaponEventTriggerData>
    {
        /// <summary>
        /// The dictionary handed to IncrementCounter, keyed first by the counted core and then by
        /// event type.
        /// </summary>
        private readonly Dictionary<Core, Dictionary<SimpleWeaponEventType, int>> coreEventCounts = new();

        public override void OnAdd()
        {
            switch (data.EventType)
            {
                case SimpleWeaponEventType.OnBlock:
                    DALROVOEvents.OnCoreBlock.Register(core, HandleEvent);
                    break;
                case SimpleWeaponEventType.OnParry:
                    DALROVOEvents.OnCoreParry.Register(core, HandleEvent);
                    break;
                case SimpleWeaponEventType.OnAccurateCharge:
                    DALROVOEvents.OnCoreAccurateCharge.Register(core, HandleEvent);
                    break;
                case SimpleWeaponEventType.Charge:
                    DALROVOEvents.OnCoreCharge.Register(core, HandleEvent);
                    break;
            }
        }

        public override void OnRemove()
        {
            switch (data.EventType)
            {
                case SimpleWeaponEventType.OnBlock:
                    DALROVOEvents.OnCoreBlock.Unregister(core, HandleEvent);
                    break;
                case SimpleWeaponEventType.OnParry:
                    DALROVOEvents.OnCoreParry.Unregister(core, HandleEvent);
                    break;
                case SimpleWeaponEventType.OnAccurateCharge:
                    DALROVOEvents.OnCoreAccurateCharge.Unregister(core, HandleEvent);
                    break;
                case SimpleWeaponEventType.Charge:
                    DALROVOEvents.OnCoreCharge.Unregister(core, HandleEvent);
                    break;
            }
        }

        /// <summary>
        /// The charge count is passed on as the source object, and the owning core is used as the
        /// attacker.
        /// </summary>
        private void HandleEvent(int chargeCount)
        {
            HandleEvent(core, chargeCount);
        }

        private void HandleEvent()
        {
            HandleEvent(core, null);
        }

        private void HandleEvent(Core attacker)
        {
            HandleEvent(attacker, null);
        }

        private void HandleEvent(Core attacker, object source)
        {
            var selfCore = core;
            // When the event carries no attacker, the overloads pass the owning core, so both
            // CoreType settings pick the same core.
            var subjectCore = data.CoreType == WeaponEventInvokeWho.Defender ? selfCore : attacker;

            if (!subjectCore)
            {
                Debug.LogWarning($"[{nameof(WeaponEventTrigger)}] subject core is null");
                return;
            }

            // A negative RequiredCount becomes 0 before it reaches IncrementCounter.
            var count = Mathf.Max(0, data.RequiredCount);
            IncrementCounter(coreEventCounts, subjectCore, data.EventType, count, source: source);
        }
    }
}
