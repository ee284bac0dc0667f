using UnityEngine;

namespace DALROVO.Projectiles
{
    /// <summary>
    /// One batch of a projectile's hits: the first Count entries of Hits are valid, and
    /// ApproachDirection is the way the projectile was moving. The array is pooled, so it is only
    /// valid while the hit events run.
    /// </summary>
    public readonly struct ProjectileHitContext
    {
        public ProjectileHitContext(RaycastHit2D[] hits, int count, Vector2 approachDirection)
        {
            Hits = hits;
            Count = count;
            ApproachDirection = approachDirection;
        }

        public RaycastHit2D[] Hits { get; }
        public int Count { get; }
        public Vector2 ApproachDirection { get; }
    }
}
