/*
 * Recovers a summon that has become separated from its owner. CheckStuck compares the core
 * position with the one seen on the previous call, adds SummonDeltaTime while the move stays under
 * 0.1, and teleports to the owner once StuckTimeout is reached. CheckLeashDistance finds the
 * summon too far or too high, then either teleports or, for a floating summon with teleport off,
 * clears its target. Both checks do nothing without an owner. The stuck state carries over between
 * calls, so it relies on ResetRuntimeState seeding the start position and on being called
 * regularly.
 */
using UnityEngine;

namespace DALROVO.Summon
{
    internal sealed class SummonRecoveryController
    {
        private float _stuckTimer;
        private Vector3 _lastStuckCheckPosition;
        private bool _hasLoggedTeleportDisabledWarning;

        internal void ResetRuntimeState(Vector3 startPosition)
        {
            _stuckTimer = 0f;
            _lastStuckCheckPosition = startPosition;
            _hasLoggedTeleportDisabledWarning = false;
        }

        internal void CheckStuck(SummonComponent owner)
        {
            if (!owner.HasOwner)
            {
                return;
            }

            // A timeout of zero or less turns stuck detection off.
            if (owner.StuckTimeout <= 0f)
            {
                return;
            }

            // Skip stuck handling while the summon is deliberately floating so that gentle bob
            // motion is not misread as a stall that should trigger a teleport.
            if (owner.IsFloating)
            {
                return;
            }

            // Reset timer if close to owner (target reached)
            if (owner.IsNearOwner)
            {
                _stuckTimer = 0f;
                _lastStuckCheckPosition = owner.Core.Position;
                return;
            }

            var positionDelta = Vector3.Distance(owner.Core.Position, _lastStuckCheckPosition);

            // Example: with a timeout of 2 and a delta time of 0.02, staying within 0.1 for 100
            // calls in a row triggers a teleport. One larger move resets the timer.
            if (positionDelta < 0.1f)
            {
                _stuckTimer += owner.SummonDeltaTime;

                if (_stuckTimer >= owner.StuckTimeout)
                {
                    // The timer restarts after a teleport, so a summon that is still stuck waits a
                    // full timeout before the next teleport.
                    owner.TeleportToOwner();
                    _stuckTimer = 0f;
                }
            }
            else
            {
                _stuckTimer = 0f;
            }

            // The reference position updates on every call, so each delta is movement since the
            // previous call. A slow creep under 0.1 per call still counts as stuck.
            _lastStuckCheckPosition = owner.Core.Position;
        }

        internal void CheckLeashDistance(SummonComponent owner)
        {
            if (!owner.HasOwner)
            {
                return;
            }

            var distanceToOwner = owner.DistanceToOwner;
            var verticalDistance = owner.OwnerTransform.position.y - owner.Core.Position.y;

            // Leash distance is exceeded only when the distance is strictly greater than
            // MaxLeashDistance.
            var tooFar = distanceToOwner > owner.MaxLeashDistance;
            var tooHigh = false;

            // When the grounded owner is above jump height, treat it as too high only when
            // no usable jump target exists.
            if (!owner.IsFloating
                && verticalDistance > owner.MaxJumpHeight
                && owner.RecoveryIsOwnerGrounded())
            {
                var nextPlatform = owner.GetNextJumpTarget();
                // Too high requires both an invalid jump target and a height of zero or less.
                tooHigh = !nextPlatform.IsValid && nextPlatform.Height <= 0f;
            }

            if (tooFar || tooHigh)
            {
                if (owner.TeleportWhenTooFar)
                {
                    owner.TeleportToOwner();
                    _hasLoggedTeleportDisabledWarning = false;
                    return;
                }

                // When teleporting is off and the summon is not floating, nothing is done for a
                // too-far or too-high summon.
                if (owner.IsFloating)
                {
                    RequestFloatingReturnToOwner(owner);
                    _hasLoggedTeleportDisabledWarning = false;
                    return;
                }
            }
            else
            {
                _hasLoggedTeleportDisabledWarning = false;
            }
        }

        private static void RequestFloatingReturnToOwner(SummonComponent owner)
        {
            // A floating return is requested only by clearing the target; the component decides
            // the movement that follows.
            owner.ClearTarget();
        }
    }
}
