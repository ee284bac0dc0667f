/*
 * Serialized settings for HitLine, holding only the layer mask that HitLine widens with the
 * platform layers for its ray.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    [System.Serializable]
    public class HitLineData : ProjectileComponentData<HitLine>
    {
        [field: SerializeField]
        public LayerMask LayerMask { get; private set; }
    }
}
