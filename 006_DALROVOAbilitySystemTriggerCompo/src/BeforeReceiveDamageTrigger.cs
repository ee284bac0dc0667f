/*
 * Joins a global, ordered relay of incoming-hit contexts and fires the ability when a hit matches
 * one of the configured scopes, with the Effect target chosen by scope. The data class decides
 * whether self scope is active, and the handler tests the scopes in a fixed order, so the first
 * match wins.
 */
using DALROVO.CoreSystem;
using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    public class BeforeReceiveDamageTrigger : TriggerComponent<BeforeReceiveDamageTriggerData>
    {
        /// <summary>
        /// A single static key is shared by every instance, so all of them register under the same
        /// relay key, each with its own Order.
        /// </summary>
        private static readonly object GlobalRelayKey = new();
        private IDisposable sub;

        public override void OnAdd()
        {
            sub = OrderedRelay<IncomingHitContext>.Register(GlobalRelayKey, data.Order,
                BeforeReceiveDamageEvent.Register, BeforeReceiveDamageEvent.Unregister, HandleIncomingHit);
        }

        public override void OnRemove()
        {
            sub?.Dispose();
            sub = null;
        }

        private void HandleIncomingHit(IncomingHitContext incomingHitContext)
        {
            if (incomingHitContext == null)
            {
                return;
            }

            Core targetCore;
            // Scopes are tested self first, then target, then source. A hit on the owner goes to
            // self scope, and a hit the owner dealt to another core goes to the target branch,
            // where the struck core becomes the Effect target.
            if (data.EnableSelfScope && incomingHitContext.TargetCore == core)
            {
                targetCore = core;
            }
            else if (data.EnableTarget && incomingHitContext.SourceCore == core)
            {
                targetCore = incomingHitContext.TargetCore;
            }
            else if (data.EnableSource && incomingHitContext.SourceCore && incomingHitContext.SourceCore != core)
            {
                targetCore = incomingHitContext.SourceCore;
            }
            else
            {
                return;
            }

            Trigger(targetCore, incomingHitContext);
        }
    }

    [Serializable]
    [AbilityComponentDoc(AbilityComponentDocCategory.Trigger,
        "受击前触发",
        "全局监听 IncomingHitContext，并按自己受击、自己命中目标或外部来源过滤。",
        "BeforeReceiveDamageTrigger 会在 CombatUtilities.CheckDamage 进入结算前收到全局 IncomingHitContext。" +
        "EnableSelf 保持旧行为，只在能力持有者自己受击时触发；为兼容旧资产，三个响应范围都未选择时也会按自己受击处理。" +
        "EnableTarget 在能力持有者是伤害来源时触发，Effect 目标为被打者；EnableSource 可响应其他来源的伤害并把伤害来源作为 Effect 目标。" +
        "适合做格挡、反制、受击前置判定或需要抢先消费这次伤害的能力链。")]
    [MovedFrom(autoUpdateAPI: true, sourceClassName: null, sourceNamespace: null, sourceAssembly: "DALROVO.Runtime")]
    public class BeforeReceiveDamageTriggerData : TriggerComponentData<BeforeReceiveDamageTrigger>
    {
        [field: SerializeField]
        [field: Tooltip("能力持有者是本次伤害来源时触发，Effect 目标为被打者。")]
        public bool EnableTarget { get; private set; } = false;

        [field: SerializeField]
        [field: Tooltip("本次伤害来源不是能力持有者时触发，Effect 目标为伤害来源。")]
        public bool EnableSource { get; private set; } = false;

        /// <summary>
        /// Self scope is also on when neither of the other scopes is chosen, so an asset with all
        /// three flags off still fires on the owner's own hits.
        /// </summary>
        public bool EnableSelfScope => EnableSelf || (!EnableTarget && !EnableSource);

        [field: SerializeField]
        [field: Tooltip("能力持有者自己被打时触发。默认开启，用于保持旧配置行为。")]
        public bool EnableSelf { get; private set; } = true;
    }
}
