using UnityEngine;
using DALROVO.CoreSystem;

namespace DALROVO.Summon
{
    internal static class SummonFloatingFacingPolicy
    {
        /// <summary>
        /// Turns a floating summon to face the way its owner faces. The turn waits until the
        /// summon is at least FlipDeadZone away from the owner's X, so it does not flicker while
        /// the orbit carries it across the owner, and until FlipCooldown has passed since the last
        /// turn.
        /// </summary>
        internal static void SyncFacingToOwner(SummonComponent owner)
        {
            FloatingSettings floatingConfig = owner.FloatingConfig;
            Movement movement = owner.FloatingPipelineMovement;
            if (!owner.HasOwner || floatingConfig == null || movement == null)
            {
                return;
            }

            Movement ownerMovement = owner.OwnerCore.GetCoreComponent<Movement>();
            int ownerFacingDirection = ownerMovement != null ? ownerMovement.FacingDirection : 1;
            if (movement.FacingDirection == ownerFacingDirection)
            {
                return;
            }

            float offsetX = owner.Core.Position.x - owner.OwnerTransform.position.x;
            if (Mathf.Abs(offsetX) < floatingConfig.FlipDeadZone)
            {
                return;
            }

            ref float lastFlipTime = ref owner.FloatingLastFlipTime;
            if (floatingConfig.FlipCooldown > 0f && owner.SummonNow - lastFlipTime < floatingConfig.FlipCooldown)
            {
                return;
            }

            movement.Flip();
            lastFlipTime = owner.SummonNow;
        }
    }
}
