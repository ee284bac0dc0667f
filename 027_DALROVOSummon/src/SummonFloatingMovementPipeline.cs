/*
 * Moves and tilts the root of a floating summon in 2D physics space. SpringFollowTo advances the
 * position toward a target with a damped spring and turns the displacement into a velocity. It
 * hands both to ApplyMovement, which clamps the step against walls, lifts it above the ground,
 * limits its distance from the owner, writes the position and then eases the rotation. Rotation
 * either aims at the current target or tilts with horizontal speed. Without FloatingSettings,
 * ApplyMovement writes the position with no clamping or rotation, and SpringFollowTo does nothing.
 */
using MoreMountains.Tools;
using UnityEngine;
using DALROVO.CoreSystem;

namespace DALROVO.Summon
{
    internal static class SummonFloatingMovementPipeline
    {
        internal static void ApplyMovement(SummonComponent owner, Vector3 currentPos, Vector3 newPos, Vector3 velocity, bool skipWallClamp = false)
        {
            FloatingSettings floatingConfig = owner.FloatingConfig;
            if (floatingConfig == null)
            {
                owner.Core.Root.transform.position = DALROVO.GameplayRenderDepthPolicy.PreserveDepth(newPos, currentPos.z);
                return;
            }

            if (!skipWallClamp)
            {
                // The wall clamp keeps the step from crossing solid platforms, and the ground
                // clamp may then raise it. The follow-distance limit runs last, so it applies to
                // the position that is actually written.
                newPos = ClampPositionByWall(currentPos, newPos, floatingConfig.WallCheckMargin);
            }

            newPos = ClampAboveGround(newPos);

            if (owner.FloatingMaxFollowDistance > 0f && owner.HasOwner)
            {
                Vector3 ownerPos = owner.OwnerTransform.position;
                Vector3 delta = newPos - ownerPos;
                // Example: with a limit of 3 and a new position 5 units from the owner, the
                // position is pulled back along the same direction to 3 units away.
                if (delta.sqrMagnitude > owner.FloatingMaxFollowDistance * owner.FloatingMaxFollowDistance)
                {
                    newPos = ownerPos + delta.normalized * owner.FloatingMaxFollowDistance;
                }
            }

            owner.Core.Root.transform.position = DALROVO.GameplayRenderDepthPolicy.PreserveDepth(newPos, currentPos.z);
            UpdateRotation(owner, velocity);
        }

        internal static void SpringFollowTo(SummonComponent owner, Vector3 targetPos, bool skipWallClamp = false)
        {
            FloatingSettings floatingConfig = owner.FloatingConfig;
            if (floatingConfig == null)
            {
                return;
            }

            Vector3 from = owner.Core.Root.transform.position;
            Vector3 newPos = from;
            // The time step also divides the displacement below, so a zero or negative step
            // returns before any movement.
            float unscaledDeltaTime = owner.SummonFixedDeltaTime;
            if (unscaledDeltaTime <= 0f)
            {
                return;
            }

            // SpringVelocity is stored on the owner and passed by reference, so the spring's
            // momentum carries over between calls.
            MMMaths.Spring(
                ref newPos,
                targetPos,
                ref owner.SpringVelocity,
                floatingConfig.SpringDamping,
                floatingConfig.SpringFrequency,
                owner.FloatingPositionSmoothSpeed,
                unscaledDeltaTime);

            Vector3 currentVelocity = (newPos - from) / unscaledDeltaTime;
            ApplyMovement(owner, from, newPos, currentVelocity, skipWallClamp);
        }

        internal static Vector3 ClampPositionByWall(Vector3 from, Vector3 to, float margin = 0.15f)
        {
            RaycastHit2D hit = Physics2D.Linecast(from, to, CollisionSenses.SolidPlatformLayer);
            // A hit reported at distance zero is ignored. Otherwise the result is the hit point
            // moved back toward the start by margin, so the body stops short of the surface.
            if (hit.collider != null && hit.distance > 0f)
            {
                Vector2 dir = ((Vector2)(from - to)).normalized;
                return hit.point + dir * margin;
            }

            return to;
        }

        internal static Vector3 ClampAboveGround(Vector3 pos, float minHeightAboveGround = 0.5f)
        {
            // Checks up to 50 units down. Example: with ground at y 2, a position at y 2.2 is
            // raised to 2.5, while a position already higher is left unchanged.
            RaycastHit2D hit = Physics2D.Raycast(pos, Vector2.down, 50f, CollisionSenses.SolidPlatformLayer);
            if (hit.collider != null && hit.distance > 0f && pos.y < hit.point.y + minHeightAboveGround)
            {
                pos.y = hit.point.y + minHeightAboveGround;
            }

            return pos;
        }

        internal static float GetTiltAngle(SummonComponent owner, Vector3 velocity)
        {
            if (owner.FloatingConfig == null)
            {
                return 0f;
            }

            float maxSpeed = Mathf.Max(0.0001f, owner.FloatingChaseSpeed);
            // Horizontal speed as a fraction of chase speed, capped to plus or minus one, scales
            // the tilt with its sign flipped. For example, half the chase speed to the right with
            // a tilt angle of 20 gives minus 10 degrees. The floor of 0.0001 prevents division by
            // zero.
            return -Mathf.Clamp(velocity.x / maxSpeed, -1f, 1f) * owner.FloatingTiltAngle;
        }

        internal static void UpdateRotation(SummonComponent owner, Vector3 velocity)
        {
            if (owner.FloatingConfig == null)
            {
                return;
            }

            float targetAngle;
            if (owner.FloatingConfig.EnableAimRotation
                && owner.HasTarget
                && owner.Core.CurrentTargetCore != null)
            {
                int facing = owner.FloatingPipelineMovement?.FacingDirection ?? 1;
                targetAngle = CalculateFloatingAimAngle(
                    (Vector2)(owner.Core.CurrentTargetCore.DamagePosition - owner.Core.Position).normalized,
                    facing,
                    owner.FloatingAimMaxTilt,
                    owner.FloatingAimDeadZone);
            }
            else
            {
                targetAngle = GetTiltAngle(owner, velocity);
            }

            Quaternion targetRot = Quaternion.Euler(0f, 0f, targetAngle);
            float dt = owner.SummonFixedDeltaTime;
            // Each call eases the rotation toward the target using dt times the smoothing speed as
            // the blend factor. A factor of 1 or more reaches the target at once.
            owner.Core.Root.transform.rotation = Quaternion.Slerp(owner.Core.Root.transform.rotation, targetRot, dt * owner.FloatingRotationSmoothSpeed);
        }

        private static float CalculateFloatingAimAngle(Vector2 directionToTarget, int facing, float maxTilt, float deadZone)
        {
            if (directionToTarget == Vector2.zero)
            {
                return 0f;
            }

            int flip = facing < 0 ? -1 : 1;
            // The angle is measured as if the body faced right, then mirrored back for a
            // left-facing body. Example: facing left with the target up and to the left at 45
            // degrees gives minus 45, which a maximum tilt of 30 clamps to minus 30. A result
            // smaller in size than deadZone becomes 0.
            float rawAngle = Mathf.Atan2(directionToTarget.y, directionToTarget.x * flip) * Mathf.Rad2Deg;
            if (flip < 0)
            {
                rawAngle = -rawAngle;
            }

            float clampedAngle = Mathf.Clamp(rawAngle, -maxTilt, maxTilt);
            return Mathf.Abs(clampedAngle) < deadZone ? 0f : clampedAngle;
        }
    }
}
