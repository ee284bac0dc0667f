/*
 * Fires the ability when the owning core's Death component raises OnCoreDeath. OnAdd looks up that
 * component and caches it, and OnRemove unsubscribes through the cached field, so OnAdd must have
 * run first.
 */
using DALROVO.CoreSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Trigger,
        "来源死亡后",
        "能力来源死亡后触发，适合遗言、清场和死亡掉落。",
        "与 BeforeSourceDeath 不同，这个 Trigger 发生在 source 已进入死亡结果之后。适合做死亡爆炸、召唤物随主死亡消失，或死亡后给场上留下效果。"
    )]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class SourceDeathTriggerData : TriggerComponentData<SourceDeathTrigger>
    {

    }

    public class SourceDeathTrigger : TriggerComponent<SourceDeathTriggerData>
    {
        /// <summary>
        /// Kept so OnRemove detaches from the same Death instance it attached to.
        /// </summary>
        private Death death;

        public override void OnAdd()
        {
            death = core.GetCoreComponent<Death>();
            death.OnCoreDeath += HandleEvent;
        }

        public override void OnRemove()
        {
            death.OnCoreDeath -= HandleEvent;
        }

        private void HandleEvent()
        {
            Trigger(core);
        }
    }
}
