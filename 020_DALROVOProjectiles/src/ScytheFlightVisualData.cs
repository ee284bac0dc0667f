/*
 * Prefab reference for ScytheFlightVisual, with a fixed component order value of 5.
 */
using System;
using UnityEngine;

namespace DALROVO.Projectiles
{
    [Serializable]
    public sealed class ScytheFlightVisualData : ProjectileComponentData<ScytheFlightVisual>
    {
        [field: SerializeField] public ScytheFlightEffect Prefab { get; private set; }
        public override int GetOrder() => 5;
    }
}
