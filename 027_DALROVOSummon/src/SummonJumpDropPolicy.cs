/*
 * Decides, on each call, whether a summon should jump toward its owner or drop through a one-way
 * platform, reading all inputs from the SummonComponent passed in. ShouldJump is the main entry
 * point: it gates on CanJump and a ceiling, then checks for a clearable wall, then any navigation
 * command, then falls back to owner-height and ground-edge heuristics built from the smaller
 * queries below. Ground heights come from downward raycasts against the all-platform mask, with a
 * transform Y used when nothing is hit. No state is kept here; jump timing uses SummonNow and
 * LastJumpTime from the component.
 */
using DALROVO.CoreSystem;
using DALROVO.PlatformNavigation;
using UnityEngine;

namespace DALROVO.Summon
{
    internal static class SummonJumpDropPolicy
    {
        internal static bool CanJump(SummonComponent owner)
        {
            if (!owner.EnableJump) return false;
            CollisionSenses cs = owner.JumpPolicyCollisionSenses;
            if (cs == null) return false;
            bool isGrounded = cs.Ground;
            // Example: SummonNow 5.0, LastJumpTime 4.6 and JumpCooldown 0.5 give 0.4 < 0.5, so the
            // summon cannot jump yet.
            bool cooldownReady = (owner.SummonNow - owner.LastJumpTime) >= owner.JumpCooldown;
            return isGrounded && cooldownReady;
        }

        internal static bool IsOwnerAbove(SummonComponent owner)
        {
            if (!owner.HasOwner) return false;
            float ownerGroundY = GetOwnerGroundY(owner);
            float myGroundY = GetMyGroundY(owner);
            // Compares ground heights under each body rather than transform heights, so an owner
            // mid-jump over the same floor is not counted as above. Example: owner ground 3.0, own
            // ground 0.0 and threshold 2 give 3.0 > 2, so the owner is above.
            return (ownerGroundY - myGroundY) > owner.JumpHeightThreshold;
        }

        internal static bool IsOwnerBelow(SummonComponent owner)
        {
            if (!owner.HasOwner) return false;
            // Unlike IsOwnerAbove, this uses raw transform Y values with no ground raycast.
            float ownerBottomY = owner.OwnerTransform.position.y;
            float mySelfY = owner.Core.Position.y;
            return (mySelfY - ownerBottomY) > owner.JumpHeightThreshold;
        }

        internal static bool HasCeiling(SummonComponent owner)
        {
            CollisionSenses cs = owner.JumpPolicyCollisionSenses;
            return cs != null && cs.Ceiling;
        }

        internal static bool HasGroundAhead(SummonComponent owner)
        {
            Movement mv = owner.JumpPolicyMovement;
            // Without Movement, ground is assumed ahead, which turns off the edge-based jump
            // reasons in ShouldJump.
            if (mv == null) return true;
            return HasGroundInDirection(owner, mv.FacingDirection);
        }

        internal static bool HasGroundInDirection(SummonComponent owner, int direction, float checkDistance = -1f)
        {
            CollisionSenses cs = owner.JumpPolicyCollisionSenses;
            if (cs == null) return true;
            // A non-positive checkDistance, including the default -1, selects
            // GroundAheadCheckDistance.
            float dist = checkDistance > 0 ? checkDistance : owner.GroundAheadCheckDistance;
            Vector2 checkPos = owner.Core.Position + Vector3.right * direction * dist;
            // Probes 2 units straight down from a point offset sideways by dist in the given
            // direction.
            RaycastHit2D hit = Physics2D.Raycast(checkPos, Vector2.down, 2f, cs.WhatIsAllPlatform);
            return hit.collider != null;
        }

        internal static bool HasJumpableWall(SummonComponent owner)
        {
            CollisionSenses cs = owner.JumpPolicyCollisionSenses;
            if (cs == null || !cs.FrontWall) return false;
            Movement mv = owner.JumpPolicyMovement;
            if (mv == null) return false;

            // The wall counts as jumpable only when a forward ray cast at MaxJumpHeight finds
            // nothing, meaning the wall top is within jump reach.
            Vector2 checkPos = owner.Core.Position + Vector3.up * owner.MaxJumpHeight;
            RaycastHit2D hit = Physics2D.Raycast(checkPos, Vector2.right * mv.FacingDirection, cs.WallCheckDistance * 2f, cs.WhatIsAllPlatform);
            return hit.collider == null;
        }

        internal static bool ShouldJump(SummonComponent owner)
        {
            if (!CanJump(owner)) return false;

            if (HasCeiling(owner)) return false;

            // A clearable wall triggers a jump before any navigation command is considered.
            if (HasJumpableWall(owner)) return true;

            PlatformNavigationCommandFrame commandFrame = owner.CurrentNavigationCommandFrame;
            if (commandFrame.HasCommand && commandFrame.CommandType == PlatformNavigationCommandType.Jump)
            {
                // A Jump command is refused only when a solid ceiling lies within jump height and
                // there is ground ahead, so the summon is not crossing a gap.
                if (HasCeilingObstruction(owner) && HasGroundAhead(owner)) return false;
                return true;
            }

            // Any other command type suppresses all the heuristic jumps below.
            if (commandFrame.HasCommand) return false;

            if (IsOwnerJumpingInPlace(owner)) return false;

            bool ownerAbove = IsOwnerAbove(owner);
            Movement mv = owner.JumpPolicyMovement;
            bool hasGroundAhead = HasGroundAhead(owner);
            // True when ground is missing ahead, or when Movement exists and ground is missing
            // behind.
            bool noGroundOppositeSide = !hasGroundAhead || (mv != null && !HasGroundInDirection(owner, -mv.FacingDirection));

            CollisionSenses cs = owner.JumpPolicyCollisionSenses;
            bool hasFrontWall = cs != null && cs.FrontWall;

            if (ownerAbove && (hasFrontWall || noGroundOppositeSide))
            {
                // When directly below the target platform, the jump is skipped if both sides have
                // ground or a solid ceiling blocks the way up.
                if (owner.IsDirectlyBelowTargetPlatform() && (!noGroundOppositeSide || HasCeilingObstruction(owner))) return false;
                return true;
            }

            // Owner stands higher and is not rising, so the summon may jump even with ground on
            // both sides and no wall.
            if (ownerAbove && IsOwnerGrounded(owner) && !IsOwnerJumpingUp(owner))
            {
                if (owner.IsDirectlyBelowTargetPlatform() && !noGroundOppositeSide) return false;
                if (noGroundOppositeSide || hasFrontWall) return true;
                return false;
            }

            if (noGroundOppositeSide)
            {
                if (mv == null) return false;

                float dxToOwner = owner.HasOwner ? owner.OwnerTransform.position.x - owner.Core.Position.x : 0f;
                float dyToOwner = owner.HasOwner ? owner.OwnerTransform.position.y - owner.Core.Position.y : 0f;

                // An owner below the summon never triggers an edge jump.
                if (dyToOwner < 0f) return false;

                if (dyToOwner > owner.JumpHeightThreshold && IsOwnerGrounded(owner)) return true;

                bool ownerAhead = (dxToOwner > 0 && mv.FacingDirection > 0) || (dxToOwner < 0 && mv.FacingDirection < 0);
                // Jumps at an edge when the owner is ahead in the facing direction and less than 5
                // units away horizontally.
                if (ownerAhead && Mathf.Abs(dxToOwner) < 5.0f) return true;
            }

            return false;
        }

        internal static bool ShouldDropDown(SummonComponent owner)
        {
            if (!owner.CanDropThroughPlatform) return false;
            CollisionSenses cs = owner.JumpPolicyCollisionSenses;
            if (cs == null) return false;
            if (!cs.GroundOneWay) return false;
            // Drops only while standing on one-way ground and the owner is more than
            // JumpHeightThreshold below.
            return IsOwnerBelow(owner);
        }

        internal static float GetOwnerGroundY(SummonComponent owner)
        {
            if (!owner.HasOwner) return owner.Core.Position.y;
            CollisionSenses cs = owner.JumpPolicyCollisionSenses;
            if (cs == null) return owner.OwnerTransform.position.y;

            // Starting 0.5 above the transform lets the ray hit a surface at the transform's own
            // height; the owner ray reaches 10 units, while the summon's own ray reaches 2.
            Vector2 rayStart = new Vector2(owner.OwnerTransform.position.x, owner.OwnerTransform.position.y + 0.5f);
            RaycastHit2D hit = Physics2D.Raycast(rayStart, Vector2.down, 10f, cs.WhatIsAllPlatform);
            if (hit.collider != null) return hit.point.y;
            return owner.OwnerTransform.position.y;
        }

        internal static float GetMyGroundY(SummonComponent owner)
        {
            CollisionSenses cs = owner.JumpPolicyCollisionSenses;
            if (cs == null) return owner.Core.Position.y;

            Vector2 rayStart = new Vector2(owner.Core.Position.x, owner.Core.Position.y + 0.5f);
            RaycastHit2D hit = Physics2D.Raycast(rayStart, Vector2.down, 2f, cs.WhatIsAllPlatform);
            if (hit.collider != null) return hit.point.y;
            return owner.Core.Position.y;
        }

        internal static bool IsOwnerJumpingUp(SummonComponent owner)
        {
            if (!owner.HasOwner) return false;
            Movement ownerMovement = owner.OwnerCore.GetCoreComponent<Movement>();
            // Vertical speed above 0.1 counts as rising.
            return ownerMovement != null && ownerMovement.CurrentVelocity.y > 0.1f;
        }

        internal static bool IsOwnerJumpingInPlace(SummonComponent owner)
        {
            if (!owner.HasOwner) return false;
            if (IsOwnerGrounded(owner)) return false;
            Movement ownerMovement = owner.OwnerCore.GetCoreComponent<Movement>();
            if (ownerMovement == null) return false;
            Vector3 ownerVel = ownerMovement.CurrentVelocity;
            // Airborne with horizontal speed under 1 counts as jumping in place, which ShouldJump
            // uses to hold the summon still.
            return Mathf.Abs(ownerVel.x) < 1f;
        }

        internal static bool IsOwnerGrounded(SummonComponent owner)
        {
            if (!owner.HasOwner) return false;
            CollisionSenses ownerSenses = owner.OwnerCore.GetCoreComponent<CollisionSenses>();
            if (ownerSenses != null)
            {
                return ownerSenses.Ground;
            }
            // Fallback ray of 0.5 units down from the owner; when the summon's senses are null the
            // mask is 0, so the ray hits nothing and the result is false.
            return Physics2D.Raycast(
                owner.OwnerTransform.position,
                Vector2.down,
                0.5f,
                owner.JumpPolicyCollisionSenses?.WhatIsAllPlatform ?? 0
            ).collider != null;
        }

        private static bool HasCeilingObstruction(SummonComponent owner)
        {
            CollisionSenses cs = owner.JumpPolicyCollisionSenses;
            if (cs == null) return false;

            Vector2 checkOrigin = (Vector2)owner.Core.Position + Vector2.up * 0.5f;
            float dist = owner.MaxJumpHeight;
            RaycastHit2D hit = Physics2D.Raycast(checkOrigin, Vector2.up, dist, cs.WhatIsAllPlatform);
            if (hit.collider == null) return false;
            // Converts the hit collider's layer into a bit and tests it against the one-way mask.
            // Example: layer 8 gives 256, and if that bit is set, the hit is a one-way platform
            // and is not counted as an obstruction.
            return (1 << hit.collider.gameObject.layer & (int)CollisionSenses.OneWayPlatformLayer) == 0;
        }
    }
}
