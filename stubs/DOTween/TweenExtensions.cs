// Stand-in for DOTween (DG.Tweening): control and state of a tween — Play, Pause, Restart, Complete, Kill,
// playing backwards, IsActive/IsPlaying/IsComplete, Duration — and waiting for its end (coroutine or Task).
// A null or killed tween is simply inactive, as in DOTween.
using System.Threading.Tasks;

namespace DG.Tweening
{
    public static class TweenExtensions
    {
        public static void Kill(this Tween t, bool complete = false)
        {
            if (t == null || !t.active || t.parent != null) return;
            if (complete) t.Complete();
            t.Kill();
        }

        public static void Complete(this Tween t) => t?.Complete();

        public static T Play<T>(this T t) where T : Tween { t?.Play(); return t; }
        public static T Pause<T>(this T t) where T : Tween { t?.Pause(); return t; }

        public static void Restart(this Tween t, bool includeDelay = true, float changeDelayTo = -1f) => t?.Restart(includeDelay, changeDelayTo);

        public static void PlayForward(this Tween t)
        {
            if (t == null || !t.active) return;
            t.isBackwards = false;
            if (!t.isComplete) t.Play();
        }

        public static void PlayBackwards(this Tween t)
        {
            if (t == null || !t.active) return;
            t.isBackwards = true;
            if (t.fullPosition > 0f) t.Play();
        }

        public static bool IsActive(this Tween t) => t != null && t.active;
        public static bool IsPlaying(this Tween t) => t != null && t.active && t.isPlaying;
        public static bool IsComplete(this Tween t) => t != null && t.active && t.isComplete;

        public static float Duration(this Tween t, bool includeLoops = true) =>
            t == null ? 0f : includeLoops ? (t.loops < 0 ? float.PositiveInfinity : t.FullDuration) : t.duration;

        /// <summary>Completes when the tween completes or is killed.</summary>
        public static Task AsyncWaitForCompletion(this Tween t)
        {
            if (t == null || !t.active || t.isComplete) return Task.CompletedTask;
            var source = new TaskCompletionSource<bool>();
            t.AddCompletion(() => source.TrySetResult(true));
            return source.Task;
        }
    }
}
