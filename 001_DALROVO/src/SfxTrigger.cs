/*
 * Raises an SFXEvent carrying the serialized AudioInfo. With no director or a negative trigger
 * time, it fires each time the component is enabled in play mode; otherwise it fires once per pass
 * of the director's playback over the trigger time. Restarting playback, or rewinding to before
 * the trigger time, re-arms it.
 */
using UnityEngine;
using UnityEngine.Playables;

namespace DALROVO
{
    public sealed class SfxTrigger : MonoBehaviour
    {
        [SerializeField] private AudioInfo audioInfo;

        [SerializeField] private PlayableDirector timelineDirector;
        /// <summary>
        /// A negative value, the default, turns timeline mode off so the sound plays on enable.
        /// </summary>
        [SerializeField] private double timelineTriggerTime = -1d;
        private bool timelineTriggered;
        private double previousTimelineTime;

        private bool UsesTimeline => timelineDirector && timelineTriggerTime >= 0d;

        private void OnEnable()
        {
            if (!Application.isPlaying)
                return;

            if (UsesTimeline)
            {
                ResetTimelineTrigger(timelineDirector);
                timelineDirector.played += ResetTimelineTrigger;
            }
            else
            {
                Trigger();
            }
        }

        private void OnDisable()
        {
            if (timelineDirector)
                timelineDirector.played -= ResetTimelineTrigger;
        }

        private void Update()
        {
            if (!UsesTimeline)
                return;

            double time = timelineDirector.time;
            // A backward jump re-arms the trigger only when it lands before the trigger time, so
            // scrubbing after that point does not replay the sound.
            if (time < previousTimelineTime && time < timelineTriggerTime)
                timelineTriggered = false;

            // Fires on the first Playing frame at or past the trigger time, so a time that was
            // skipped over still plays once, late.
            if (!timelineTriggered && timelineDirector.state == PlayState.Playing && time >= timelineTriggerTime)
            {
                Trigger();
                timelineTriggered = true;
            }

            previousTimelineTime = time;
        }

        public void Trigger()
        {
            // Nothing is raised when there is no clip.
            if (!audioInfo.AudioClip)
                return;

            BaseEvent<SFXEvent, AudioInfo>.Trigger(audioInfo);
        }

        private void ResetTimelineTrigger(PlayableDirector director)
        {
            timelineTriggered = false;
            previousTimelineTime = director ? director.time : 0d;
        }
    }
}
