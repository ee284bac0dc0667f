/*
 * Raises OnNotify after a duration, once or repeatedly, using a DOTween tween as the timer. The
 * overloads that take a time source or IGameplayClock tie the tween's time scale to the clock's
 * EffectiveTimeScale and pause it at zero. The tie to the clock is removed on Stop, on restart, or
 * whenever the tween is killed.
 */
using System;
using DG.Tweening;
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO.Utilities.Notifiers
{
    public class TimerNotifier
    {
        public const string DiagnosticTweenId = "TimerNotifier";

        public event Action OnNotify;    
        private Tween timerTween;       
        private IGameplayClock boundClock;
        private Action<float> boundTimeScaleChanged;


        public void Start(float duration, bool loop = false, bool update = false, bool initTrigger = false)
        {
            UnbindTimeSource();
            StartTween(duration, loop, update, initTrigger);
        }

        public void Start(float duration, ILocalTimeScalable timeSource, bool loop = false, bool initTrigger = false)
        {
            Start(duration, GameplayClock.For(timeSource), loop, initTrigger);
        }

        /// <summary>
        /// The order matters here. The plain Start unbinds any previous clock and creates the
        /// tween, and only then can BindToClock attach, since it does nothing without a tween. On
        /// unbind the clock is disposed if it implements IDisposable, so the notifier treats it as
        /// its own.
        /// </summary>
        public void Start(float duration, IGameplayClock clock, bool loop = false, bool initTrigger = false)
        {
            Start(duration, loop, update: false, initTrigger);
            BindToClock(clock);
        }

        private void StartTween(float duration, bool loop, bool update, bool initTrigger)
        {
            // With initTrigger, OnNotify fires at once, before the old tween is killed and the new
            // one is created.
            if (initTrigger) TriggerEvent();        
            timerTween?.Kill();                     
            // The tweened value is ignored; the 0-to-1 float only measures time. SetUpdate(true)
            // makes the tween ignore Unity's time scale, and a loop count of -1 repeats forever,
            // firing each cycle through OnStepComplete.
            timerTween = DOVirtual.Float(0f, 1f, duration, _ => { })
                .SetId(DiagnosticTweenId)
                .SetUpdate(update)
                .SetLoops(loop ? -1 : 1)
                .OnKill(UnbindTimeSource);
            if (!loop) timerTween.OnComplete(TriggerEvent);    
            else timerTween.OnStepComplete(TriggerEvent);      
        }

        private void BindToClock(IGameplayClock clock)
        {
            if (clock == null || timerTween == null) return;
            boundClock = clock;
            boundTimeScaleChanged = ApplyTimeScale;
            clock.EffectiveTimeScaleChanged += boundTimeScaleChanged;
            ApplyTimeScale(clock.EffectiveTimeScale);
        }

        private void TriggerEvent()
        {
            OnNotify?.Invoke();  
        }

        public void Pause()
        {
            timerTween?.Pause();  
        }

        public void Resume()
        {
            timerTween?.Play();  
        }

        /// <summary>
        /// Unlike the clock path, setting a scale of 0 here leaves the tween playing at zero speed
        /// rather than pausing it.
        /// </summary>
        public void SetTimeScale(float scale)
        {
            SetTweenTimeScale(scale);
        }

        private void ApplyTimeScale(float scale)
        {
            SetTweenTimeScale(scale);
            if (timerTween == null) return;
            // A positive clock scale calls Play, which also resumes a tween that was paused
            // through Pause.
            if (scale <= 0f) timerTween.Pause();
            else             timerTween.Play();
        }

        private void SetTweenTimeScale(float scale)
        {
            if (timerTween == null) return;
            // Negative scales are clamped to 0.
            timerTween.timeScale = Mathf.Max(0f, scale);
        }

        public void Stop()
        {
            // Killing the tween also runs OnKill, which calls UnbindTimeSource again. The second
            // call returns early because the fields are already cleared.
            UnbindTimeSource();
            timerTween?.Kill();  
            timerTween = null;
        }

        private void UnbindTimeSource()
        {
            if (boundClock == null || boundTimeScaleChanged == null) return;
            boundClock.EffectiveTimeScaleChanged -= boundTimeScaleChanged;
            (boundClock as IDisposable)?.Dispose();
            boundClock = null;
            boundTimeScaleChanged = null;
        }
    }
}
