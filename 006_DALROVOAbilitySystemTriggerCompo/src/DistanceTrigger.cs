/*
 * Fires the owning Ability whenever a DistanceNotifier reports that the owner's transform has met
 * the configured distance condition. OnAdd wires the callback and starts the notifier from
 * DistanceTriggerData, and OnRemove undoes both steps.
 */
using DALROVO.CoreSystem;
using DALROVO.Utilities.Notifiers;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    public class DistanceTrigger : TriggerComponent<DistanceTriggerData>
    {
        private readonly DistanceNotifier distanceNotifier = new DistanceNotifier();
        public override void OnAdd()
        {
            // The handler is subscribed before Start, so any notification raised once tracking
            // begins reaches TriggerEvent.
            distanceNotifier.OnTarget += TriggerEvent;
            distanceNotifier.Start(
                newTransform: core.transform,
                newDistance: data.TriggerDistance,
                isInside: data.TriggerWhenInside,
                loop: data.TriggerLoop,
                distanceMode: data.TriggerMode);
        }

        public override void OnRemove()
        {
            // The notifier is stopped before the handler is detached, so no further notifications
            // arrive after removal.
            distanceNotifier.Stop();
            distanceNotifier.OnTarget -= TriggerEvent;
        }

        private void TriggerEvent()
        {
            // The owning core is passed as the trigger target.
            Trigger(core);
        }
    }
}
