
/*
 * Forwards an animation event to its channel's listeners when the data maps that event type;
 * unmapped events are ignored.
 */
namespace DALROVO.FSMSystem{
    public class TriggerAnimation : StateComponent<TriggerAnimationData>{
        public override void OnAnimationEvent(AnimationEventType animationEventType){
            if (data.AnimationInfo.TryGetValue(animationEventType, out var animationInfo))
                TriggerAnimationEvent.Trigger(animationInfo.Channel, animationInfo);
        }
    }
}
