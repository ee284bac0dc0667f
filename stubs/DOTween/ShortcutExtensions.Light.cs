// Stand-in for DOTween (DG.Tweening): the intensity tween of a light.
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;

namespace DG.Tweening
{
    public static partial class ShortcutExtensions
    {
        public static TweenerCore<float, float, FloatOptions> DOIntensity(this Light target, float endValue, float duration) =>
            DOTween.To(() => target.intensity, x => target.intensity = x, endValue, duration).SetTarget(target);
    }
}
