// Stand-in for Feel's MoreMountains.Feedbacks: MMTimeManager, which owns the engine's Time.timeScale.
// SetTimeScaleTo sets the resting scale at once; SetTimeScale pushes a change that lasts Duration
// (unscaled) seconds and then gives way to the one below it or to the resting scale; a change with
// no Duration becomes the new resting scale. Changes may ease in over a duration or at a speed.
using System.Collections.Generic;
using MoreMountains.Tools;
using UnityEngine;

namespace MoreMountains.Feedbacks
{
    public enum MMTimeScaleLerpModes { Speed, Duration }

    public struct TimeScaleProperties
    {
        public float TimeScale;
        public float Duration;
        public bool TimeScaleLerp;
        public float LerpSpeed;
        public MMTimeScaleLerpModes TimeScaleLerpMode;
        public MMTweenType TimeScaleLerpCurve;
        public float TimeScaleLerpDuration;
    }

    public class MMTimeManager : MMSingleton<MMTimeManager>
    {
        /// <summary>The scale time rests at when no timed change is running.</summary>
        public float NormalTimeScale = 1f;

        protected Stack<TimeScaleProperties> _timeScaleProperties = new Stack<TimeScaleProperties>();

        private float target = 1f, from = 1f, elapsed;
        private TimeScaleProperties easing;

        public virtual void SetTimeScaleTo(float newTimeScale)
        {
            _timeScaleProperties.Clear();
            NormalTimeScale = newTimeScale;
            Time.timeScale = target = from = newTimeScale;
            easing = default;
        }

        public virtual void SetTimeScale(TimeScaleProperties properties)
        {
            if (properties.Duration > 0f)
                _timeScaleProperties.Push(properties);
            else
                NormalTimeScale = properties.TimeScale;
            MoveTo(properties.TimeScale, properties);
            Step(0f);
        }

        /// <summary>Freezes time for duration unscaled seconds, then returns to the scale before.</summary>
        public virtual void OnMMFreezeFrameEvent(float duration)
        {
            if (duration > 0f)
                SetTimeScale(new TimeScaleProperties { TimeScale = 0f, Duration = duration });
        }

        protected virtual void Update()
        {
            float dt = Time.unscaledDeltaTime;
            if (_timeScaleProperties.Count > 0)
            {
                TimeScaleProperties top = _timeScaleProperties.Pop();
                top.Duration -= dt;
                if (top.Duration > 0f)
                {
                    _timeScaleProperties.Push(top);
                    MoveTo(top.TimeScale, top);
                }
                else
                {
                    // The expired change eases back out the way it eased in.
                    MoveTo(_timeScaleProperties.Count > 0 ? _timeScaleProperties.Peek().TimeScale : NormalTimeScale, top);
                }
            }
            Step(dt);
        }

        private void MoveTo(float newTarget, TimeScaleProperties properties)
        {
            if (newTarget == target && properties.TimeScaleLerp == easing.TimeScaleLerp)
                return;
            from = Time.timeScale;
            target = newTarget;
            elapsed = 0f;
            easing = properties;
        }

        private void Step(float dt)
        {
            if (!easing.TimeScaleLerp)
            {
                Time.timeScale = target;
            }
            else if (easing.TimeScaleLerpMode == MMTimeScaleLerpModes.Duration)
            {
                elapsed += dt;
                float t = easing.TimeScaleLerpDuration > 0f ? Mathf.Clamp01(elapsed / easing.TimeScaleLerpDuration) : 1f;
                float eased = easing.TimeScaleLerpCurve != null ? easing.TimeScaleLerpCurve.Evaluate(t) : t;
                Time.timeScale = Mathf.LerpUnclamped(from, target, eased);
            }
            else
            {
                Time.timeScale = Mathf.MoveTowards(Time.timeScale, target, easing.LerpSpeed * dt);
            }
        }
    }
}
