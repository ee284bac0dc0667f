// Stand-in for DOTween (DG.Tweening): virtual tweens — a float tweened without a target, reported to a
// callback each update; a delayed call; and an eased value computed at once.
using DG.Tweening.Core.Easing;

namespace DG.Tweening
{
    public static class DOVirtual
    {
        public static Tweener Float(float from, float to, float duration, TweenCallback<float> onVirtualUpdate)
        {
            float value = from;
            return DOTween.To(() => value, x => { value = x; onVirtualUpdate?.Invoke(x); }, to, duration);
        }

        /// <summary>Calls the callback after the delay (on unscaled time unless told otherwise).</summary>
        public static Tween DelayedCall(float delay, TweenCallback callback, bool ignoreTimeScale = true) =>
            DOTween.Sequence().AppendInterval(delay).OnStepComplete(callback).SetUpdate(ignoreTimeScale);

        public static float EasedValue(float from, float to, float lifetimePercentage, Ease easeType) =>
            from + (to - from) * EaseManager.Evaluate(easeType, null, lifetimePercentage, 1f);
    }
}
