/*
 * Computes where a floating summon should hover around its owner. GetOrbitPosition adds together
 * the follow offset mirrored by a smoothed facing value, a sine bob, an optional orbit circle or
 * sway, and a separation offset from SummonManager. GetSafeOrbitPosition then pulls that point
 * back if a solid platform lies between the owner and the point.
 */
using UnityEngine;
using DALROVO.CoreSystem;

namespace DALROVO.Summon
{
    internal static class SummonFloatingOrbitPositionPolicy
    {
        internal static Vector3 GetOrbitPosition(SummonComponent owner)
        {
            FloatingSettings floatingConfig = owner.FloatingConfig;
            if (!owner.HasOwner || floatingConfig == null)
            {
                return owner.Core.Position;
            }

            float bob = Mathf.Sin(owner.SummonNow * floatingConfig.BobFrequency) * floatingConfig.BobAmplitude;
            Vector3 ownerPos = owner.OwnerTransform.position;
            Movement ownerMovement = owner.OwnerCore.GetCoreComponent<Movement>();
            float ownerFacingDirection = ownerMovement != null ? ownerMovement.FacingDirection : 1f;

            // This call writes FloatingOrbitSmoothedFacingX, so each call moves it one step. With
            // a speed of 4 and a 0.02 step, the value moves 0.08 per call, so swinging the offset
            // from one side to the other takes 25 calls.
            owner.FloatingOrbitSmoothedFacingX = Mathf.MoveTowards(
                owner.FloatingOrbitSmoothedFacingX,
                ownerFacingDirection,
                owner.FloatingPositionSmoothSpeed * owner.SummonFixedDeltaTime);

            float baseX = floatingConfig.FollowOffset.x * owner.FloatingOrbitSmoothedFacingX;
            float baseY = floatingConfig.FollowOffset.y + bob;

            float orbitX = 0f;
            float orbitY = 0f;
            if (owner.FloatingOrbitRadius > 0f)
            {
                float angleRad = CalculateOrbitAngle(owner.OrbitAngle, owner.FloatingOrbitSpeed, owner.SummonNow) * Mathf.Deg2Rad;
                orbitX = Mathf.Cos(angleRad) * owner.FloatingOrbitRadius;
                // Without a circular orbit, only X uses the angle, which gives a side-to-side sway
                // instead of a circle.
                if (floatingConfig.UseCircularOrbit)
                {
                    orbitY = Mathf.Sin(angleRad) * owner.FloatingOrbitRadius;
                }
            }

            float softOffsetX = SummonManager.Instance != null ? SummonManager.Instance.GetSoftSeparationOffsetX(owner) : 0f;
            return ownerPos + new Vector3(baseX + orbitX + softOffsetX, baseY + orbitY, 0f);
        }

        internal static Vector3 GetSafeOrbitPosition(SummonComponent owner, out bool wasClamped)
        {
            Vector3 orbitPos = GetOrbitPosition(owner);
            wasClamped = false;

            if (!owner.HasOwner)
            {
                return orbitPos;
            }

            Vector3 ownerPos = owner.OwnerTransform.position;
            RaycastHit2D hit = Physics2D.Linecast(ownerPos, orbitPos, CollisionSenses.SolidPlatformLayer);

            // On a hit, the point is moved back toward the owner by the wall margin and first
            // tried with the orbit height kept, then at the pulled-back point itself. If both
            // overlap solid ground, it falls back to directly above the owner at the follow offset
            // height, or 1 without settings.
            if (hit.collider != null && hit.distance > 0f)
            {
                wasClamped = true;
                float margin = owner.FloatingConfig?.WallCheckMargin ?? 0.15f;
                Vector2 dir = ((Vector2)(ownerPos - orbitPos)).normalized;
                Vector2 safePos = hit.point + dir * margin;

                Vector3 finalPos = new Vector3(safePos.x, orbitPos.y, 0);
                bool finalBlocked = Physics2D.OverlapPoint(finalPos, CollisionSenses.SolidPlatformLayer);

                if (finalBlocked)
                {
                    finalPos = new Vector3(safePos.x, safePos.y, 0);
                    finalBlocked = Physics2D.OverlapPoint(finalPos, CollisionSenses.SolidPlatformLayer);

                    if (finalBlocked)
                    {
                        finalPos = ownerPos + new Vector3(0, owner.FloatingConfig?.FollowOffset.y ?? 1f, 0);
                    }
                }

                return finalPos;
            }

            return orbitPos;
        }

        internal static float CalculateOrbitAngle(float slotAngle, float orbitSpeed, float elapsedTime)
        {
            // Wraps the angle into the range 0 to 360. For example, a slot of 90 at 30 degrees per
            // second after 10 seconds gives 390, which is returned as 30.
            return Mathf.Repeat(slotAngle + orbitSpeed * elapsedTime, 360f);
        }

        internal static void UpdateOrbitAngle(SummonComponent owner, float deltaTime)
        {
        }
    }
}
