using DALROVO.CoreSystem;
using DG.Tweening;

namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// Delayed calls that run on an object's local time: the tween's time scale follows the time
    /// source's EffectiveTimeScale while it lives, so slowing or freezing that object stretches the
    /// wait. onKill runs when the tween ends or is killed, after the binding is released.
    /// </summary>
    public static class LocalTimeTweenBinding
    {
        public static Tween DelayedCall(float delay, TweenCallback callback, ILocalTimeScalable timeSource, TweenCallback onKill = null)
        {
            var tween = DOVirtual.DelayedCall(delay, callback, false);
            if (timeSource == null)
            {
                return onKill != null ? tween.OnKill(onKill) : tween;
            }

            void Follow(float scale) => tween.timeScale = scale;
            tween.timeScale = timeSource.EffectiveTimeScale;
            timeSource.EffectiveTimeScaleChanged += Follow;
            return tween.OnKill(() =>
            {
                timeSource.EffectiveTimeScaleChanged -= Follow;
                onKill?.Invoke();
            });
        }
    }
}
