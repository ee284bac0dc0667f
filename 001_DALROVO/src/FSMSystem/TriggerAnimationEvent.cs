
/*
 * Event keyed by an int channel that carries AnimationInfo to its subscribers.
 */
namespace DALROVO.FSMSystem{
    public class TriggerAnimationEvent : SubjectEvent<TriggerAnimationEvent,int, AnimationInfo>{
        
    }
}
