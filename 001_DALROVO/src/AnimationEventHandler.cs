using System;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Sits next to an Animator and turns the clip's animation events into C# events. Clips call
    /// <see cref="TriggerAnimationEvent"/> with an <see cref="AnimationEventType"/>, or
    /// <see cref="TriggerSuperArmorEvent"/> with the super armor the frame grants.
    /// </summary>
    public class AnimationEventHandler : MonoBehaviour
    {
        public event Action<AnimationEventType> OnAnimationEvent;
        public event Action<SuperArmorLevel> OnSuperArmorEvent;

        /// <summary>Animation event callback.</summary>
        public void TriggerAnimationEvent(AnimationEventType eventType) => OnAnimationEvent?.Invoke(eventType);

        /// <summary>Animation event callback.</summary>
        public void TriggerSuperArmorEvent(SuperArmorLevel level) => OnSuperArmorEvent?.Invoke(level);
    }
}
