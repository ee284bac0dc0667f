using System;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Sits next to an Animator and turns the clip's animation events into one C# event. Clips
    /// call <see cref="TriggerAnimationEvent"/> with an <see cref="AnimationEventType"/>.
    /// </summary>
    public class AnimationEventHandler : MonoBehaviour
    {
        public event Action<AnimationEventType> OnAnimationEvent;

        /// <summary>Animation event callback.</summary>
        public void TriggerAnimationEvent(AnimationEventType eventType) => OnAnimationEvent?.Invoke(eventType);
    }
}
