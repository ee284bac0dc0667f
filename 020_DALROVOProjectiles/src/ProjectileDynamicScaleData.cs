/*
 * Serialized configuration for ProjectileDynamicScale: which quantity drives progress, how it
 * loops, the scale range and curve, which projectile parts are scaled, and a lower scale bound.
 */
using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class ProjectileDynamicScaleData : ProjectileComponentData<ProjectileDynamicScale>
    {
        [field: SerializeField] public ProjectileDynamicScaleDriverMode DriverMode { get; private set; }

        [field: SerializeField] public ProjectileDynamicScaleLoopMode LoopMode { get; private set; }

        /// <summary>
        /// Duration drives Time mode and is the LifetimeNormalized fallback; Distance drives
        /// Distance mode only.
        /// </summary>
        [field: SerializeField] [field: Min(0f)] public float Duration { get; private set; } = 1f;
        [field: SerializeField] [field: Min(0f)] public float Distance { get; private set; } = 1f;
        [field: SerializeField] public float StartScale { get; private set; } = 1f;
        [field: SerializeField] public float EndScale { get; private set; } = 1f;
        /// <summary>
        /// Defaults to a linear curve from 0 to 1 over progress 0 to 1.
        /// </summary>
        [field: SerializeField] public AnimationCurve Curve { get; private set; } = AnimationCurve.Linear(0f, 0f, 1f, 1f);
        [field: SerializeField]
        public ProjectileDynamicScaleTargets ApplyTargets { get; private set; } =
            ProjectileDynamicScaleTargets.Visual | ProjectileDynamicScaleTargets.Collider |
            ProjectileDynamicScaleTargets.Hitbox;
        [field: SerializeField] public bool ScaleOffset { get; private set; } = true;
        [field: SerializeField] [field: Min(0.01f)] public float MinSafeScale { get; private set; } = 0.01f;

        /// <summary>
        /// Overrides the component order with -100.
        /// </summary>
        public override int GetOrder() => -100;
    }
}
