using System;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Sits next to the player's Animator and forwards its clip events to the Player: finish,
    /// action and interrupt frames, and the integer frame events of ability actions.
    /// </summary>
    public class PlayerAnimationEventHandler : MonoBehaviour
    {
        public event Action<PlayerAnimationEvent> OnAnimationEvent;
        public event Action<int> OnTceAnimationEvent;

        /// <summary>Animation event callback for a <see cref="PlayerAnimationEvent"/>.</summary>
        public void TriggerAnimationEvent(PlayerAnimationEvent animationEvent) => OnAnimationEvent?.Invoke(animationEvent);

        public void AnimationFinishTrigger() => TriggerAnimationEvent(PlayerAnimationEvent.OnFinish);
        public void AnimationActionTrigger() => TriggerAnimationEvent(PlayerAnimationEvent.OnAction);
        public void AnimationInterruptTrigger() => TriggerAnimationEvent(PlayerAnimationEvent.OnInterrupt);

        /// <summary>Animation event callback carrying a frame event id.</summary>
        public void TceAnimationEvent(int eventId) => OnTceAnimationEvent?.Invoke(eventId);
    }
}
