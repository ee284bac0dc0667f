/*
 * Fires effects on a numbered animation frame event of one specific ability action on the owning
 * core. The handler is registered and removed on the core's frame events in OnAdd and OnRemove.
 * Each event must match both the configured Action and EventId, and, when RequireCommitted is set,
 * it must arrive after the action has committed.
 */
using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    public class AnimationFrameTrigger : TriggerComponent<AnimationFrameTriggerData>
    {
        public override void OnAdd()
        {
            SubjectEvent<AbilityAnimationFrameEvent, CoreSystem.Core, AbilityAnimationFrameEventContext>
                .Register(core, HandleAnimationFrameEvent);
        }

        public override void OnRemove()
        {
            SubjectEvent<AbilityAnimationFrameEvent, CoreSystem.Core, AbilityAnimationFrameEventContext>
                .Unregister(core, HandleAnimationFrameEvent);
        }

        private void HandleAnimationFrameEvent(AbilityAnimationFrameEventContext context)
        {
            // Take Action X, EventId 2 and RequireCommitted true. An event (X, 2, committed)
            // fires. An event (X, 2, not committed) or (X, 3, committed) is ignored.
            if (context.Action != data.Action ||
                context.EventId != data.EventId ||
                (data.RequireCommitted && !context.IsCommitted))
            {
                return;
            }

            Trigger(core, context);
        }
    }

    [AbilityComponentDoc(
        AbilityComponentDocCategory.Trigger,
        "动画帧事件",
        "监听指定 Ability Action 的整数动画帧事件。",
        "在 Action Clip 的目标帧添加 TceAnimationEventTrigger(int EventId)，本 Trigger 按 Action 和 EventId 精确匹配。编号从 1 开始，只在所属 Action 内有意义，不需要 EventKey、CueId 或额外事件目录。默认要求动作已提交；确需提交前播放演出时再关闭 RequireCommitted。精确帧效果应放在只含本 Trigger 和对应 Effect 的独立 AbilityDataSO 中，避免与 StateTrigger 等 Trigger 混配。"
    )]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    [Serializable]
    public class AnimationFrameTriggerData : TriggerComponentData<AnimationFrameTrigger>
    {
        [field: SerializeField] public AbilityActionDataSO Action { get; private set; }
        /// <summary>
        /// Min(1) keeps inspector values at 1 or above, matching numbering that starts at 1.
        /// </summary>
        [field: SerializeField] [field: Min(1)] public int EventId { get; private set; } = 1;
        /// <summary>
        /// The default is true, so uncommitted frame events are ignored unless this is switched
        /// off.
        /// </summary>
        [field: SerializeField] public bool RequireCommitted { get; private set; } = true;
    }
}
