using UnityEngine;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    /// <summary>
    /// One change of an input sequence's progress, sent by the trigger with this id: the whole
    /// sequence, the steps matched, the timeout's end (0 when none), how it looks, and the Core's
    /// transform to follow.
    /// </summary>
    public readonly struct SequenceProgressData
    {
        public SequenceProgressData(int triggerId, InputTriggerToken[] fullSequence, int currentIndex, float timeoutEndTime,
            float timeoutDuration, SequenceVisualConfig config, SequenceProgressType type, Transform coreTransform)
        {
            TriggerId = triggerId;
            FullSequence = fullSequence;
            CurrentIndex = currentIndex;
            TimeoutEndTime = timeoutEndTime;
            TimeoutDuration = timeoutDuration;
            Config = config;
            Type = type;
            CoreTransform = coreTransform;
        }

        public int TriggerId { get; }
        public InputTriggerToken[] FullSequence { get; }
        public int CurrentIndex { get; }
        public float TimeoutEndTime { get; }
        public float TimeoutDuration { get; }
        public SequenceVisualConfig Config { get; }
        public SequenceProgressType Type { get; }
        public Transform CoreTransform { get; }
    }
}
