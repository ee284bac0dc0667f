// Stand-in for DOTween's audio module (DG.Tweening.DOTweenModuleAudio): the tween of an audio mixer's
// exposed float.
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine.Audio;

namespace DG.Tweening
{
    public static class DOTweenModuleAudio
    {
        public static TweenerCore<float, float, FloatOptions> DOSetFloat(this AudioMixer target, string floatName, float endValue, float duration) =>
            DOTween.To(() => target.GetFloat(floatName, out float value) ? value : 0f, x => target.SetFloat(floatName, x), endValue, duration).SetTarget(target);
    }
}
