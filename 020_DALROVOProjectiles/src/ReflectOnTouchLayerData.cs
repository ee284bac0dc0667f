/*
 * Settings for ReflectOnTouchLayer: the layers that reflect, the starting bounce count fed into
 * the ReflectTimes stat, and whether to disable the projectile once the count runs out.
 */
using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    [Serializable, MovedFrom(true, null, "DALROVO.Runtime")]
    public class ReflectOnTouchLayerData : ProjectileComponentData<ReflectOnTouchLayer>
    {
        [field: SerializeField] public LayerMask Layer { get; private set; }
        [field: SerializeField] public bool DisableOnReflectTimesZero { get; private set; }
        [field: SerializeField] public int ReflectTimes { get; private set; } = 3;
    }
}
