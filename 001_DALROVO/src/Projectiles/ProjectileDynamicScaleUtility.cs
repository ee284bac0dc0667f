/*
 * Gives projectile code the dynamic-scale math from DynamicScaleMath. Each public method forwards
 * its arguments unchanged, with DefaultMinSafeScale as the default lower bound. Only ApplyLoop
 * transforms anything: it first translates the projectile loop-mode enum into
 * DynamicScaleLoopMode.
 */
using DALROVO.AbilitySystem;
using UnityEngine;

namespace DALROVO.Projectiles
{
    /// <summary>
    /// 彈丸動態尺寸的共用數學工具。
    /// 彈丸層對 <see cref="DynamicScaleMath"/> 的封裝。
    /// </summary>
    public static class ProjectileDynamicScaleUtility
    {
        /// <summary>預設的尺寸安全下限。</summary>
        public const float DefaultMinSafeScale = 0.01f;

        /// <summary>將 <paramref name="scale"/> 卡入不小於 <paramref name="minSafeScale"/> 的範圍。</summary>
        public static float ClampScale(float scale, float minSafeScale = DefaultMinSafeScale)
            => DynamicScaleMath.ClampScale(scale, minSafeScale);

        /// <summary>
        /// 依曲線與 <paramref name="normalizedProgress"/> 評估起訖尺寸之間的尺寸。
        /// </summary>
        public static float EvaluateScale(
            float startScale,
            float endScale,
            AnimationCurve curve,
            float normalizedProgress,
            float minSafeScale = DefaultMinSafeScale)
            => DynamicScaleMath.EvaluateScale(startScale, endScale, curve, normalizedProgress, minSafeScale);

        /// <summary>按照循環模式映射進度。</summary>
        public static float ApplyLoop(float normalizedProgress, ProjectileDynamicScaleLoopMode loopMode, bool allowLoop)
            => DynamicScaleMath.ApplyLoop(normalizedProgress, ToDynamicScaleLoopMode(loopMode), allowLoop);

        /// <summary>以 <paramref name="scale"/> 縮放 <paramref name="rect"/>。</summary>
        public static Rect ScaleRect(Rect rect, float scale, bool scaleOffset, float minSafeScale = DefaultMinSafeScale)
            => DynamicScaleMath.ScaleRect(rect, scale, scaleOffset, minSafeScale);

        /// <summary>
        /// The projectile enum and the math enum are separate types, so they are matched case by
        /// case here. Restart and Yoyo map to their same-named counterparts.
        /// </summary>
        private static DynamicScaleLoopMode ToDynamicScaleLoopMode(ProjectileDynamicScaleLoopMode loopMode)
        {
            switch (loopMode)
            {
                case ProjectileDynamicScaleLoopMode.Restart:
                    return DynamicScaleLoopMode.Restart;

                case ProjectileDynamicScaleLoopMode.Yoyo:
                    return DynamicScaleLoopMode.Yoyo;

                // Any other value, including an undefined cast integer or a mode with no case
                // above, becomes None. A new projectile mode needs its own case here, or it loses
                // its looping behaviour.
                default:
                    return DynamicScaleLoopMode.None;
            }
        }
    }
}
