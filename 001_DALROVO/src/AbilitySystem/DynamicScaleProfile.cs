using System;
using UnityEngine;

namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// How a scale factor develops: from StartScale to EndScale along Curve, driven by time over
    /// Duration or by distance over Distance, optionally looping.
    /// </summary>
    [Serializable]
    public class DynamicScaleProfile
    {
        [field: SerializeField] public DynamicScaleDriverMode DriverMode { get; private set; } = DynamicScaleDriverMode.Time;
        [field: SerializeField] public float Duration { get; private set; } = 1f;
        [field: SerializeField] public float Distance { get; private set; } = 1f;
        [field: SerializeField] public float StartScale { get; private set; } = 1f;
        [field: SerializeField] public float EndScale { get; private set; } = 1f;
        [field: SerializeField] public AnimationCurve Curve { get; private set; } = AnimationCurve.Linear(0f, 0f, 1f, 1f);
        [field: SerializeField] public DynamicScaleLoopMode LoopMode { get; private set; } = DynamicScaleLoopMode.None;
        [field: SerializeField] public float MinSafeScale { get; private set; } = 0.01f;

        /// <summary>
        /// Scale at a normalized progress; progress past 1 holds the end scale unless it loops.
        /// </summary>
        public float Evaluate(float normalizedProgress)
        {
            float progress = DynamicScaleMath.ApplyLoop(normalizedProgress, LoopMode, true);
            return DynamicScaleMath.EvaluateScale(StartScale, EndScale, Curve, progress, MinSafeScale);
        }
    }
}
