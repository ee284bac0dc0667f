using UnityEngine;

namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// Shared math of dynamic scale: a safe lower bound, curve evaluation between two scales, loop
    /// mapping of progress and scaling of hit box rects (position is the offset, size the size).
    /// </summary>
    public static class DynamicScaleMath
    {
        public static float ClampScale(float scale, float minSafeScale)
            => Mathf.Max(minSafeScale, scale);

        /// <summary>
        /// The curve maps progress to a 0-to-1 blend between start and end; with no curve the
        /// blend is the progress itself.
        /// </summary>
        public static float EvaluateScale(float startScale, float endScale, AnimationCurve curve, float normalizedProgress, float minSafeScale)
        {
            float t = curve != null && curve.length > 0 ? curve.Evaluate(normalizedProgress) : normalizedProgress;
            return ClampScale(Mathf.LerpUnclamped(startScale, endScale, t), minSafeScale);
        }

        /// <summary>
        /// Without looping, progress is clamped to 0..1; Restart wraps it, Yoyo bounces it.
        /// </summary>
        public static float ApplyLoop(float normalizedProgress, DynamicScaleLoopMode loopMode, bool allowLoop)
        {
            if (!allowLoop || loopMode == DynamicScaleLoopMode.None || normalizedProgress <= 1f)
            {
                return Mathf.Clamp01(normalizedProgress);
            }

            if (loopMode != DynamicScaleLoopMode.Yoyo)
            {
                return Mathf.Repeat(normalizedProgress, 1f);
            }

            // One cycle is there and back: 0..1 rises, 1..2 falls.
            float cycle = Mathf.Repeat(normalizedProgress, 2f);
            return cycle <= 1f ? cycle : 2f - cycle;
        }

        public static Rect ScaleRect(Rect rect, float scale, bool scaleOffset, float minSafeScale)
        {
            float s = ClampScale(scale, minSafeScale);
            var offset = scaleOffset ? rect.position * s : rect.position;
            return new Rect(offset, rect.size * s);
        }
    }
}
