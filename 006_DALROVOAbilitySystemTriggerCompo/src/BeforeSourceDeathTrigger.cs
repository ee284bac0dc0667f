/*
 * Registers the relay handler on the owner's Death component for its before-death event and fires
 * with the given core unless the health check in ShouldFire rejects it.
 */
using DALROVO.CoreSystem;
using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    public class BeforeSourceDeathTrigger : TriggerComponent<BeforeSourceDeathTriggerData>
    {
        private Death death;
        private IDisposable sub;

        public override void OnAdd()
        {
            death = core.GetCoreComponent<Death>();
            // The Death component serves as the relay key, and the two lambdas subscribe and
            // unsubscribe the relay's handler on OnBeforeSourceDeath.
            sub = OrderedRelay<Core>.Register(death, data.Order,
                h => { death.OnBeforeSourceDeath += h; },
                h => { death.OnBeforeSourceDeath -= h; },
                HandleOrdered);
        }

        public override void OnRemove()
        {
            sub?.Dispose();
            sub = null;
        }

        private void HandleOrdered(Core target)
        {
            Trigger(target);
        }

        protected override bool ShouldFire(Core target, object source)
        {
            // With ForceTrigger set, the health check is skipped entirely. Otherwise a missing
            // target fails and health must be at or below 0, so a core with 0.5 health does not
            // fire.
            if (data.ForceTrigger) return true;
            return target && target.GetCoreComponent<Stats>().Health.CurrentValue <= 0f;
        }
    }

    [AbilityComponentDoc(AbilityComponentDocCategory.Trigger,
        "来源死亡前",
        "在能力来源死亡前一刻触发，适合保命、转阶段和遗言前置。",
        "这个 Trigger 会在 source 即将死亡时抢先触发一次。常用于最后一击前的护盾、锁血、转阶段切形态，或先播演出再进入真正死亡流程。")]    
    [MovedFrom(autoUpdateAPI: true, sourceClassName: null, sourceNamespace: null, sourceAssembly: "DALROVO.Runtime")]
    public class BeforeSourceDeathTriggerData : TriggerComponentData<BeforeSourceDeathTrigger>
    {
        [field: SerializeField]
        [field: Tooltip("force rigger when hp <=0")]
        public bool ForceTrigger { get; private set; } = false;
    }
}
