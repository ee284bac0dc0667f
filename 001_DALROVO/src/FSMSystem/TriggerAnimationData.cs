/*
 * Maps animation event types to the AnimationInfo that TriggerAnimation broadcasts; while empty,
 * nothing is forwarded.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO.FSMSystem{
    public class TriggerAnimationData : StateComponentData<TriggerAnimation>{
        [field: SerializeField] public Dictionary<AnimationEventType, AnimationInfo> AnimationInfo { get; private set; } = new Dictionary<AnimationEventType, AnimationInfo>();
    }
}
