/*
 * Settings for RotateProjectile: direction, speed, curve shaping, stop on hit and update loop.
 */
using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    [Serializable, MovedFrom(true, null, "DALROVO.Runtime")]
    public class RotateProjectileData : ProjectileComponentData<RotateProjectile>
    {
        [field: SerializeField] public bool Clockwise { get; private set; }
        [field: SerializeField] public bool NotInvert { get; private set; }
        [field: SerializeField] public bool UseCurve { get; private set; }
        /// <summary>
        /// Only the magnitude is used; the sign comes from Clockwise and the projectile's facing.
        /// </summary>
        [field: SerializeField] public float AngularSpeed { get; private set; } = 360f;
        [field: SerializeField] public bool ApplyContinuously { get; private set; } = true;
        [field: SerializeField] public bool StopWhenHit { get; private set; } = true;
        [field: SerializeField] public bool UseFixedUpdate { get; private set; } = true;
        /// <summary>
        /// The default curve is 1 at both ends, so the multiplier stays 1 and the speed equals
        /// AngularSpeed.
        /// </summary>
        [field: SerializeField] public AnimationCurve AngularCurve { get; private set; } = AnimationCurve.EaseInOut(0, 1, 1, 1);
        [field: SerializeField] public float Duration { get; private set; } = 1.0f;
    }
}
