// Stand-in for DOTween (DG.Tweening, DG.Tweening.Core.Easing): the ease types and their curves (the
// standard Penner equations), or an AnimationCurve, mapping time within a loop to progress.
using System;
using UnityEngine;

namespace DG.Tweening
{
    /// <summary>
    /// DOTween's Flash, InFlash, OutFlash, InOutFlash and INTERNAL_Zero are absent here. The
    /// remaining members keep DOTween's numeric values, which is why INTERNAL_Custom is set to 37.
    /// </summary>
    public enum Ease
    {
        Unset, Linear, InSine, OutSine, InOutSine, InQuad, OutQuad, InOutQuad, InCubic, OutCubic, InOutCubic,
        InQuart, OutQuart, InOutQuart, InQuint, OutQuint, InOutQuint, InExpo, OutExpo, InOutExpo,
        InCirc, OutCirc, InOutCirc, InElastic, OutElastic, InOutElastic, InBack, OutBack, InOutBack,
        InBounce, OutBounce, InOutBounce, INTERNAL_Custom = 37
    }
}

namespace DG.Tweening.Core.Easing
{
    public static class EaseManager
    {
        private const float HalfPi = (float)(Math.PI / 2), TwoPi = (float)(Math.PI * 2);

        /// <summary>Progress (0 at the start, 1 at the end, may overshoot) at time of duration.</summary>
        public static float Evaluate(Ease easeType, AnimationCurve curve, float time, float duration, float overshootOrAmplitude = 1.70158f, float period = 0f)
        {
            if (duration <= 0f) return 1f;
            float t = Math.Max(0f, Math.Min(1f, time / duration));
            if (curve != null && easeType == Ease.INTERNAL_Custom) return curve.Evaluate(t);
            float s = overshootOrAmplitude;
            switch (easeType)
            {
                case Ease.Linear: return t;
                case Ease.InSine: return 1f - (float)Math.Cos(t * HalfPi);
                case Ease.OutSine: return (float)Math.Sin(t * HalfPi);
                case Ease.InOutSine: return -0.5f * ((float)Math.Cos(Math.PI * t) - 1f);
                case Ease.InQuad: return t * t;
                case Ease.Unset: case Ease.OutQuad: return -t * (t - 2f);
                case Ease.InOutQuad: return t < 0.5f ? 2f * t * t : -1f + (4f - 2f * t) * t;
                case Ease.InCubic: return t * t * t;
                case Ease.OutCubic: t -= 1f; return t * t * t + 1f;
                case Ease.InOutCubic: return t < 0.5f ? 4f * t * t * t : (t - 1f) * (2f * t - 2f) * (2f * t - 2f) + 1f;
                case Ease.InQuart: return t * t * t * t;
                case Ease.OutQuart: t -= 1f; return 1f - t * t * t * t;
                case Ease.InOutQuart: if (t < 0.5f) return 8f * t * t * t * t; t -= 1f; return 1f - 8f * t * t * t * t;
                case Ease.InQuint: return t * t * t * t * t;
                case Ease.OutQuint: t -= 1f; return t * t * t * t * t + 1f;
                case Ease.InOutQuint: if (t < 0.5f) return 16f * t * t * t * t * t; t -= 1f; return 1f + 16f * t * t * t * t * t;
                case Ease.InExpo: return t <= 0f ? 0f : (float)Math.Pow(2, 10 * (t - 1f));
                case Ease.OutExpo: return t >= 1f ? 1f : 1f - (float)Math.Pow(2, -10 * t);
                case Ease.InOutExpo:
                    if (t <= 0f || t >= 1f) return t;
                    return t < 0.5f ? 0.5f * (float)Math.Pow(2, 20 * t - 10) : 1f - 0.5f * (float)Math.Pow(2, -20 * t + 10);
                case Ease.InCirc: return 1f - (float)Math.Sqrt(1f - t * t);
                case Ease.OutCirc: t -= 1f; return (float)Math.Sqrt(1f - t * t);
                case Ease.InOutCirc:
                    return t < 0.5f ? 0.5f * (1f - (float)Math.Sqrt(1f - 4f * t * t)) : 0.5f * ((float)Math.Sqrt(1f - (2f * t - 2f) * (2f * t - 2f)) + 1f);
                // The elastic curves here never receive overshootOrAmplitude, so they always swing
                // with amplitude 1. DOTween scales the swing by that value when it is 1 or more.
                case Ease.InElastic: return Elastic(t, period <= 0f ? 0.3f : period, false);
                case Ease.OutElastic: return Elastic(t, period <= 0f ? 0.3f : period, true);
                case Ease.InOutElastic:
                    return t < 0.5f ? 0.5f * Elastic(2f * t, period <= 0f ? 0.45f : period, false) : 0.5f + 0.5f * Elastic(2f * t - 1f, period <= 0f ? 0.45f : period, true);
                case Ease.InBack: return t * t * ((s + 1f) * t - s);
                case Ease.OutBack: t -= 1f; return t * t * ((s + 1f) * t + s) + 1f;
                case Ease.InOutBack:
                    s *= 1.525f;
                    if (t < 0.5f) { t *= 2f; return 0.5f * (t * t * ((s + 1f) * t - s)); }
                    t = 2f * t - 2f; return 0.5f * (t * t * ((s + 1f) * t + s) + 2f);
                case Ease.InBounce: return 1f - OutBounce(1f - t);
                case Ease.OutBounce: return OutBounce(t);
                case Ease.InOutBounce: return t < 0.5f ? 0.5f * (1f - OutBounce(1f - 2f * t)) : 0.5f * OutBounce(2f * t - 1f) + 0.5f;
                default: return curve != null ? curve.Evaluate(t) : t;
            }
        }

        private static float Elastic(float t, float period, bool outward)
        {
            if (t <= 0f || t >= 1f) return t;
            float s = period / 4f;
            if (outward) return (float)(Math.Pow(2, -10 * t) * Math.Sin((t - s) * TwoPi / period)) + 1f;
            t -= 1f;
            return -(float)(Math.Pow(2, 10 * t) * Math.Sin((t - s) * TwoPi / period));
        }

        private static float OutBounce(float t)
        {
            if (t < 1f / 2.75f) return 7.5625f * t * t;
            if (t < 2f / 2.75f) { t -= 1.5f / 2.75f; return 7.5625f * t * t + 0.75f; }
            if (t < 2.5f / 2.75f) { t -= 2.25f / 2.75f; return 7.5625f * t * t + 0.9375f; }
            t -= 2.625f / 2.75f;
            return 7.5625f * t * t + 0.984375f;
        }
    }
}
