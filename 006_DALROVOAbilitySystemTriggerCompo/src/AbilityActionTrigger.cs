/*
 * Fires ability effects when an ability action reaches a chosen lifecycle phase on the owning
 * core. OnAdd subscribes HandleActionEvent to that core's action events, and OnRemove unsubscribes
 * the same delegate, so the two calls must stay paired. Each event passes through Matches: first
 * the phase must equal the configured one, then the action must be listed unless any action is
 * accepted. Only then is Trigger called, with this core and the event context.
 */
using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    public class AbilityActionTrigger : TriggerComponent<AbilityActionTriggerData>
    {
        public override void OnAdd()
        {
            SubjectEvent<AbilityActionEvent, CoreSystem.Core, AbilityActionEventContext>
                .Register(core, HandleActionEvent);
        }

        public override void OnRemove()
        {
            SubjectEvent<AbilityActionEvent, CoreSystem.Core, AbilityActionEventContext>
                .Unregister(core, HandleActionEvent);
        }

        private void HandleActionEvent(AbilityActionEventContext context)
        {
            if (!Matches(context))
                return;

            Trigger(core, context);
        }

        private bool Matches(AbilityActionEventContext context)
        {
            if (context.Phase != data.Phase)
                return false;

            // If MatchAnyAction is true, the Actions list is ignored. For example, with Phase set
            // to Committed, every committed action fires.
            if (!data.MatchAnyAction && !ContainsAction(context.Action))
                return false;

            return true;
        }

        private bool ContainsAction(AbilityActionDataSO action)
        {
            // A null action, a null list or an empty list all give false. With MatchAnyAction off,
            // an empty Actions list therefore rejects every event.
            if (action == null || data.Actions == null || data.Actions.Length == 0)
                return false;

            // This is a linear scan by reference equality. Duplicate entries do no harm because
            // the first hit returns.
            for (int i = 0; i < data.Actions.Length; i++)
            {
                if (data.Actions[i] == action)
                    return true;
            }

            return false;
        }
    }

    [AbilityComponentDoc(
        AbilityComponentDocCategory.Trigger,
        "能力动作事件",
        "监听 Ability Action 的生命周期。",
        "适合把动作请求和实际效果拆开：先用 RequestAbilityActionEffect 进入动作，再在 Started、Committed、Finished、Canceled 或 Interrupted 阶段触发换弹、Buff、反馈或派生 Ability。需要精确到动画帧的效果请改用 AnimationFrameTrigger，并放在只含对应 Trigger 和 Effect 的独立 AbilityDataSO 中；不要与 StateTrigger 等 Trigger 混配，因为同一 Ability 内多个 Trigger 是任一触发就执行全部 Effect。"
    )]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    [Serializable]
    public class AbilityActionTriggerData : TriggerComponentData<AbilityActionTrigger>
    {
        [field: SerializeField] public bool MatchAnyAction { get; private set; }

        [field: SerializeField] public AbilityActionPhase Phase { get; private set; }
        /// <summary>
        /// The empty-array default avoids null for new data. Serialized data can still hold null,
        /// which ContainsAction handles.
        /// </summary>
        [field: SerializeField] public AbilityActionDataSO[] Actions { get; private set; } = Array.Empty<AbilityActionDataSO>();
    }
}
