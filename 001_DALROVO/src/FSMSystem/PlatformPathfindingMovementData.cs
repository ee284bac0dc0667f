/*
 * Holds the inspector-set speeds, distances and drop-through timing for
 * PlatformPathfindingMovement.
 */
using System;
using UnityEngine;

namespace DALROVO.FSMSystem
{
    [Serializable]
    public sealed class PlatformPathfindingMovementData : StateComponentData<PlatformPathfindingMovement>
    {
        [field: SerializeField, Min(0f)]
        public float MoveSpeed { get; private set; } = 5f;

        /// <summary>
        /// Passed to the navigation agent with each path update.
        /// </summary>
        [field: SerializeField, Min(0f)]
        public float MinPathDistance { get; private set; } = 1f;

        [field: SerializeField]
        public bool UsePlayerFallback { get; private set; } = true;

        /// <summary>
        /// Used when a Jump frame gives no upward velocity above 0.1.
        /// </summary>
        [field: SerializeField, Min(0f)]
        public float FallbackJumpVelocity { get; private set; } = 14f;

        /// <summary>
        /// The drop-through collision is restored after this many seconds, or earlier if the
        /// command changes.
        /// </summary>
        [field: SerializeField, Min(0f)]
        public float DropThroughDuration { get; private set; } = 0.3f;

        /// <summary>
        /// Applied as the vertical velocity when a drop starts, so it is normally negative.
        /// </summary>
        [field: SerializeField]
        public float DropVelocity { get; private set; } = -2f;
    }
}
