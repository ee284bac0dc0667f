/*
 * Serialized settings for ProjectileRicochetModifier: bounce count, search radius, delay after
 * damage and two flags for start-up and no-target behaviour.
 */
using System;
using DALROVO.Projectiles;
using DALROVO.Weapons;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    [Serializable]
    public class ProjectileRicochetModifierData : ProjectileComponentData<ProjectileRicochetModifier>
    {
        public override int GetOrder() => -1;

        /// <summary>
        /// Base value handed to the chain stats, whose HitLimit becomes the bounce budget.
        /// </summary>
        [field: SerializeField] public int  BounceTimes              { get; private set; } = 2;
        [field: SerializeField] public float Radius                   { get; private set; } = 2f;
        /// <summary>
        /// Seconds of projectile time waited after each damage event before bouncing.
        /// </summary>
        [field: SerializeField] public float CheckDelay               { get; private set; } = 0.1f;
        [field: SerializeField] public bool InitCheck                 { get; private set; }
        /// <summary>
        /// Only matters when hits exist but none is eligible; an empty cast always disables.
        /// </summary>
        [field: SerializeField] public bool NotDisableWhenNoTarget    { get; private set; }
    }
}
