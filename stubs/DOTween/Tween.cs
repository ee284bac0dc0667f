// Stand-in for DOTween (DG.Tweening): the tween itself. A tween waits out its delay, then runs its loops
// over its duration with its ease, writes its value each update, and fires its callbacks; it is driven
// by the tween manager on the player loop, or by its parent sequence when nested.
using System;
using DG.Tweening.Core.Easing;
using UnityEngine;

namespace DG.Tweening
{
    public delegate void TweenCallback();
    public delegate void TweenCallback<in T>(T value);

    public enum LoopType { Restart, Yoyo, Incremental }
    public enum RotateMode { Fast, FastBeyond360, WorldAxisAdd, LocalAxisAdd }
    public enum LinkBehaviour { KillOnDisable = 5, KillOnDestroy = 6 }

    public abstract class Tween
    {
        public float timeScale = 1f;
        public object id;
        public object target;

        internal float duration, delay, elapsedDelay, fullPosition;
        internal int loops = 1, completedLoops;
        internal LoopType loopType = LoopType.Restart;
        internal Ease easeType = Ease.OutQuad;
        internal AnimationCurve easeCurve;
        internal bool isRelative, autoKill = true, isIndependentUpdate, recyclable;
        internal bool active = true, isPlaying = true, isBackwards, isComplete, startedUp, startFired;
        internal Sequence parent;
        internal GameObject linkTarget;
        internal LinkBehaviour linkBehaviour;
        internal TweenCallback onStart, onUpdate, onStepComplete, onComplete, onKill;

        internal bool IsInfinite => loops < 0;
        internal int LoopCount => loops < 0 ? 1 : Math.Max(1, loops);

        /// <summary>Length of the loops after the delay (a nested infinite tween counts one loop).</summary>
        internal float FullDuration => IsInfinite && parent == null ? float.PositiveInfinity : duration * (loops < 0 ? 1 : Math.Max(1, loops));

        /// <summary>Reads the start values the first time the tween runs.</summary>
        internal virtual void Startup() { }

        /// <summary>Applies the tween at a loop and a position within it.</summary>
        internal abstract void Apply(int loop, float position, bool forward);

        /// <summary>Resets what the tween did so it can run again from the start (sequences rewind their children).</summary>
        internal virtual void ResetForRestart() { }

        internal float Eased(float position) =>
            duration <= 0f ? 1f : EaseManager.Evaluate(easeType, easeCurve, position, duration);

        /// <summary>Advances by one update's time: the delay first, then the loops (backwards when played backwards).</summary>
        internal void Advance(float deltaTime)
        {
            if (!active || !isPlaying) return;
            deltaTime *= timeScale;
            if (!isBackwards && elapsedDelay < delay)
            {
                elapsedDelay += deltaTime;
                if (elapsedDelay < delay) return;
                deltaTime = elapsedDelay - delay;
                elapsedDelay = delay;
            }
            Goto(fullPosition + (isBackwards ? -deltaTime : deltaTime), true);
        }

        /// <summary>Moves to a position (time after the delay, across loops), firing the callbacks crossed.</summary>
        internal void Goto(float to, bool fromUpdate)
        {
            if (!active) return;
            if (!startedUp) { startedUp = true; Startup(); }
            if (!startFired) { startFired = true; Fire(onStart); }
            float total = FullDuration;
            to = Math.Max(0f, Math.Min(to, total));
            bool reachedEnd = !float.IsInfinity(total) && to >= total;
            int count = LoopCount, fromLoop = completedLoops;
            completedLoops = reachedEnd ? count : duration <= 0f ? 0 : (int)(to / duration);
            bool forward = to >= fullPosition;
            fullPosition = to;
            int loop = reachedEnd ? count - 1 : completedLoops;
            float position = reachedEnd ? duration : to - loop * duration;
            Apply(loop, position, forward);
            Fire(onUpdate);
            for (int i = fromLoop; i < completedLoops && active; i++) Fire(onStepComplete);
            if (!active) return;
            if (reachedEnd && !isComplete)
            {
                isComplete = true;
                if (parent == null) isPlaying = false;
                Fire(onComplete);
                if (autoKill && parent == null && active) Kill();
                else FireCompletion();
            }
            else if (!reachedEnd) isComplete = false;
            if (isBackwards && to <= 0f && fromUpdate) isPlaying = false;
        }

        internal void Kill()
        {
            if (!active) return;
            active = false;
            isPlaying = false;
            (this as Sequence)?.KillChildren();
            Fire(onKill);
            FireCompletion();
        }

        private Action completion;

        /// <summary>For the awaiting helpers: called once, when the tween next completes or is killed.</summary>
        internal void AddCompletion(Action action) => completion += action;

        private void FireCompletion()
        {
            var action = completion;
            completion = null;
            action?.Invoke();
        }

        internal void Restart(bool includeDelay, float changeDelayTo)
        {
            if (!active) return;
            if (changeDelayTo >= 0f) delay = changeDelayTo;
            elapsedDelay = includeDelay ? 0f : delay;
            isBackwards = false;
            isComplete = false;
            if (startedUp) { ResetForRestart(); fullPosition = 0f; Apply(0, 0f, false); }
            fullPosition = 0f;
            completedLoops = 0;
            Play();
        }

        internal void Play()
        {
            if (!active || isPlaying) return;
            isPlaying = true;
        }

        internal void Pause()
        {
            if (!active || !isPlaying) return;
            isPlaying = false;
        }

        /// <summary>Jumps to the end: the end value is written and OnComplete fires (then the kill if autoKill).</summary>
        internal void Complete()
        {
            if (!active || IsInfinite && parent == null) return;
            elapsedDelay = delay;
            isBackwards = false;
            Goto(FullDuration, false);
        }

        internal static void Fire(TweenCallback callback)
        {
            if (callback == null) return;
            try { callback(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    /// <summary>A tween of one value, from where its getter reads it to its end value.</summary>
    public abstract class Tweener : Tween
    {
        public abstract Tweener ChangeStartValue(object newStartValue, float newDuration = -1f);
        public abstract Tweener ChangeEndValue(object newEndValue, float newDuration = -1f, bool snapStartValue = false);
        public Tweener ChangeEndValue(object newEndValue, bool snapStartValue) => ChangeEndValue(newEndValue, -1f, snapStartValue);
    }
}
