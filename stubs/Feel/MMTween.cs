// Stand-in for Feel's MoreMountains.Tools: MMTween's easing curves, MMTweenType and MMMaths.Spring.
using UnityEngine;

namespace MoreMountains.Tools
{
    public static class MMTween
    {
        /// <summary>
        /// Only ten of Feel's easing curves exist here; its elastic, bounce and back eases, among
        /// others, are absent.
        /// </summary>
        public enum MMTweenCurve
        {
            LinearTween,
            EaseInQuadratic, EaseOutQuadratic, EaseInOutQuadratic,
            EaseInCubic, EaseOutCubic, EaseInOutCubic,
            EaseInSinusoidal, EaseOutSinusoidal, EaseInOutSinusoidal
        }

        /// <summary>Eases t (0 to 1, clamped) along the curve.</summary>
        public static float Evaluate(float t, MMTweenCurve curve)
        {
            t = Mathf.Clamp01(t);
            switch (curve)
            {
                case MMTweenCurve.EaseInQuadratic: return t * t;
                case MMTweenCurve.EaseOutQuadratic: return t * (2f - t);
                case MMTweenCurve.EaseInOutQuadratic: return t < 0.5f ? 2f * t * t : 1f - 2f * (1f - t) * (1f - t);
                case MMTweenCurve.EaseInCubic: return t * t * t;
                case MMTweenCurve.EaseOutCubic: return 1f - (1f - t) * (1f - t) * (1f - t);
                case MMTweenCurve.EaseInOutCubic: return t < 0.5f ? 4f * t * t * t : 1f - 4f * (1f - t) * (1f - t) * (1f - t);
                case MMTweenCurve.EaseInSinusoidal: return 1f - Mathf.Cos(t * Mathf.PI / 2f);
                case MMTweenCurve.EaseOutSinusoidal: return Mathf.Sin(t * Mathf.PI / 2f);
                case MMTweenCurve.EaseInOutSinusoidal: return 0.5f * (1f - Mathf.Cos(t * Mathf.PI));
                default: return t;
            }
        }
    }

    [System.Serializable]
    public class MMTweenType
    {
        /// <summary>
        /// Only the enum curve is kept; Feel's MMTweenType can also evaluate an AnimationCurve
        /// instead.
        /// </summary>
        public MMTween.MMTweenCurve MMTweenCurve;

        public MMTweenType(MMTween.MMTweenCurve newCurve) => MMTweenCurve = newCurve;

        public float Evaluate(float t) => MMTween.Evaluate(t, MMTweenCurve);
    }

    public static class MMMaths
    {
        /// <summary>
        /// One step of a damped spring pulling currentValue towards targetValue (implicit Euler, so it
        /// stays stable for any step); damping 1 is critical, frequency in oscillations per second,
        /// speed scales the step.
        /// </summary>
        public static void Spring(ref Vector3 currentValue, Vector3 targetValue, ref Vector3 velocity, float damping, float frequency, float speed, float deltaTime)
        {
            float h = deltaTime * speed;
            float omega = 2f * Mathf.PI * frequency;
            float f = 1f + 2f * h * damping * omega;
            float hoo = h * omega * omega;
            float hhoo = h * hoo;
            float detInv = 1f / (f + hhoo);
            Vector3 x = (currentValue * f + velocity * h + targetValue * hhoo) * detInv;
            Vector3 v = (velocity + (targetValue - currentValue) * hoo) * detInv;
            currentValue = x;
            velocity = v;
        }
    }
}
