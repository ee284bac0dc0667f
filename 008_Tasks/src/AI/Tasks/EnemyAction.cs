using BehaviorDesigner.Runtime.Tasks;
using DALROVO;
using DALROVO.CoreSystem;
using UnityEngine;

namespace AI.Tasks
{
    /// <summary>
    /// Base of the enemy behaviour-tree actions: the owner's gameplay clock, the player as a
    /// fallback target, and a random spread for durations.
    /// </summary>
    public abstract class EnemyAction : Action
    {
        IGameplayClock ownerGameplayClock;

        /// <summary>
        /// The clock of the Core under the tree's owner, so the owner's time scale (slow, stop)
        /// applies to its tasks; realtime when the owner has no Core.
        /// </summary>
        protected IGameplayClock OwnerGameplayClock =>
            ownerGameplayClock ??= GameplayClock.For(gameObject ? gameObject.GetComponentInChildren<Core>() : null);

        /// <summary>The player's transform, or null while there is no active player.</summary>
        protected Transform player => TryResolvePlayer(out Transform playerTransform) ? playerTransform : null;

        protected bool TryResolvePlayer(out Transform playerTransform)
        {
            Player current = Player.Instance;
            playerTransform = current && current.gameObject.activeInHierarchy ? current.transform : null;
            return playerTransform;
        }

        /// <summary>A duration drawn between two thirds and one and a half times the given one.</summary>
        protected float RandomTime(float time) => Random.Range(time / 1.5f, time * 1.5f);
    }
}
