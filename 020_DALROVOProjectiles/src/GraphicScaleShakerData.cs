/*
 * Inspector settings for GraphicScaleShaker: the tween duration and the scale that the visual
 * scale is lerped toward from one.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    [System.Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class GraphicScaleShakerData : ProjectileComponentData<GraphicScaleShaker>
    {
        [field: SerializeField] public float Duration { get; private set; }
        [field: SerializeField] public Vector3 Scale { get; private set; }
    }
}
