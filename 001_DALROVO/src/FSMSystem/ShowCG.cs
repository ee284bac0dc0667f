/*
 * Triggers the CG entry mapped to an animation event and ignores events with no entry.
 */
namespace DALROVO.FSMSystem
{
    public class ShowCG : StateComponent<ShowCGData>
    {
        public override void OnAnimationEvent(AnimationEventType animationEventType)
        {
            if (data.Condition.TryGetValue(animationEventType, out var cgEntry))
            {
                DALROVO.ShowCG.Trigger(cgEntry);
            }
        }
    }
}
