/*
 * Finds a spot near a target point where a box the size of an entity's collider overlaps no
 * blocking collider and, if a boundary is set, stays inside it. The search tries the offset point
 * in front (mirrored by facing), then the point behind, then rings of candidates at growing radii
 * around the target. If none of those fit, it nudges a leftover candidate, or the target itself,
 * in eight directions. Each accepted point goes through an optional downward snap onto ground. The
 * local functions share the clamped sizes, masks and options, so the clamping at the top applies
 * to every stage.
 */
using System;
using Cysharp.Threading.Tasks;
using DALROVO.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace DALROVO
{
    public static class TeleportUtility
    {
        /// <summary>
        /// Caps the automatic ring expansion: with searchRadius 0.1, a needed backup distance of 12
        /// would ask for 120 rings and is cut to 96.
        /// </summary>
        private const int MaxAutoExpandedSearchRing = 96;

        /// <summary>
        /// Search for a safe teleport position around the target point without spawning any temporary GameObject.
        /// The candidate volume reuses the actual 2D collider box and includes its offset.
        /// </summary>
        /// <param name="targetPos">Base position the search wraps around</param>
        /// <param name="offset">Initial candidate offset from targetPos</param>
        /// <param name="facingDir">Facing direction (1 = right, -1 = left); mirrors offset.x</param>
        /// <param name="solidMask">Physics mask for blocking colliders</param>
        /// <param name="colliderSize">World-space collider box (full size) for overlap tests</param>
        /// <param name="safePos">Found safe position (if any)</param>
        /// <param name="searchRadius">Distance step for expanding rings</param>
        /// <param name="stepDeg">Angle step in degrees for ring iteration</param>
        /// <param name="maxRing">Maximum ring count</param>
        /// <param name="skin">Extra size added to the collider box for landing and backup overlap tests (wide box)</param>
        /// <param name="innerShrink">Clamped shrink of the collider box used to pre-filter ring candidates</param>
        /// <param name="snapDown">Snap the final point down onto the ground</param>
        /// <param name="maxSnap">Maximum downward snap distance</param>
        /// <param name="groundMask">Ground layers used by the downward snap ray</param>
        /// <returns>True when a safe position was found</returns>
        public static bool TryGetSafePosition2D(
            Vector2 targetPos,
            Vector2 offset,
            int facingDir,
            LayerMask solidMask,
            Vector2 colliderSize,
            out Vector2 safePos,
            float searchRadius = 0.1f,
            float stepDeg = 30f,
            int maxRing = 3,
            float skin = 0.03f,
            float innerShrink = 0.01f,
            bool snapDown = false,
            float maxSnap = 0.8f,
            LayerMask groundMask = default)
        {
            // Wraps the bare mask and size in an options object and delegates, so both overloads
            // run the same search.
            TeleportSafePositionOptions options = new(solidMask, colliderSize);
            return TryGetSafePosition2D(
                targetPos,
                offset,
                facingDir,
                options,
                out safePos,
                searchRadius,
                stepDeg,
                maxRing,
                skin,
                innerShrink,
                snapDown,
                maxSnap,
                groundMask);
        }

        /// <summary>
        /// Search for a safe teleport position using the collider box, offset, boundary and trigger rules of the options.
        /// A destination is counted safe when it stays inside the boundary and no blocking collider overlaps its box.
        /// </summary>
        public static bool TryGetSafePosition2D(
            Vector2 targetPos,
            Vector2 offset,
            int facingDir,
            TeleportSafePositionOptions options,
            out Vector2 safePos,
            float searchRadius = 0.1f,
            float stepDeg = 30f,
            int maxRing = 3,
            float skin = 0.03f,
            float innerShrink = 0.01f,
            bool snapDown = false,
            float maxSnap = 0.8f,
            LayerMask groundMask = default)
        {
            // The out parameter must be assigned before any return; every exit path below
            // overwrites it.
            safePos = targetPos;

            // Only x is mirrored: offset (1, 0.5) with facingDir -1 gives (-1, 0.5), and facingDir
            // 0 collapses x to 0.
            Vector2 direction = new(offset.x * facingDir, offset.y);
            LayerMask blockingMask = options.BlockingMask;
            // These floors keep the ring loop advancing (a zero stepDeg would never leave the
            // angle loop), avoid dividing by a zero radius, and rule out negative ring counts and
            // skins.
            stepDeg = Mathf.Max(0.1f, stepDeg);
            searchRadius = Mathf.Max(0.01f, searchRadius);
            maxRing = Mathf.Max(0, maxRing);
            skin = Mathf.Max(0f, skin);

            Vector2 sizeFull = options.WorldColliderSize;
            // The shrink is capped at a quarter of the smaller side: a (1, 2) box allows at most
            // 0.25, and the inner box never drops below 0.01 per axis.
            innerShrink = Mathf.Clamp(innerShrink, 0f, Mathf.Min(sizeFull.x, sizeFull.y) * 0.25f);
            Vector2 sizeInner = new(Mathf.Max(sizeFull.x - innerShrink, 0.01f), Mathf.Max(sizeFull.y - innerShrink, 0.01f));
            Vector2 sizeFat = new(sizeFull.x + skin, sizeFull.y + skin);

            // A default LayerMask has value 0, so the ground snap falls back to the blocking
            // layers.
            if (groundMask.value == 0)
            {
                groundMask = blockingMask;
            }

            // The front point is tried before the back point, so a clear spot in the facing
            // direction always wins.
            Vector2 posFront = targetPos + direction;
            if (TryValidate(posFront, out safePos))
            {
                return true;
            }

            Vector2 posBack = targetPos - direction;

            if (TryValidate(posBack, out safePos))
            {
                return true;
            }

            // Rings are widened only when the caller allows at least one, and only far enough to
            // reach past the blocking colliders around the front, back and target points.
            if (maxRing > 0)
            {
                float farthestOverlapDistance = Mathf.Max(
                    ComputeMaxDistance(posFront, sizeFat),
                    ComputeMaxDistance(posBack, sizeFat),
                    ComputeMaxDistance(targetPos, sizeFat));

                // Example: direction (1, 0), box (0.5, 1), skin 0.03 and a farthest blocking
                // corner at 2 give max(1 + 1, 2 + 0.5 + 0.03) = 2.53. With radius 0.1 that needs
                // ceil(25.3) = 26 rings.
                float maxBackupDistance = Mathf.Max(
                    direction.magnitude + Mathf.Max(sizeFull.x, sizeFull.y),
                    farthestOverlapDistance + Mathf.Max(sizeFull.x, sizeFull.y) * 0.5f + skin);

                int ringCoveringBackup = Mathf.Min(
                    MaxAutoExpandedSearchRing,
                    Mathf.CeilToInt(maxBackupDistance / searchRadius));
                // Expansion only raises the caller's ring count and never lowers it.
                maxRing = Mathf.Max(maxRing, ringCoveringBackup);
            }

            Vector2 nearestValidated = targetPos;
            float nearestSqrDistance = float.PositiveInfinity;
            bool hasNearestValidated = false;
            for (int ring = 1; ring <= maxRing; ring++)
            {
                float searchDistance = searchRadius * ring;
                // Each ring starts at a random angle, so two calls with the same input can return
                // different points.
                float angleOffset = UnityEngine.Random.Range(0f, stepDeg);

                // The loop covers exactly one turn: with stepDeg 30 and a start of 10 it visits
                // 10, 40 … 340, which is 12 candidates.
                for (float deg = angleOffset; deg < 360f + angleOffset; deg += stepDeg)
                {
                    Vector2 dir = new(Mathf.Cos(deg * Mathf.Deg2Rad), Mathf.Sin(deg * Mathf.Deg2Rad));
                    Vector2 candidateRoot = targetPos + dir * searchDistance;

                    // The slightly shrunken box is a cheap pre-filter that tolerates hairline
                    // contacts. Candidates that fail even this check are dropped and never
                    // remembered as fallbacks.
                    if (IsBlocked(candidateRoot, sizeInner, options))
                    {
                        continue;
                    }

                    // The first candidate that passes validation wins, so inner rings are
                    // preferred over outer ones.
                    if (TryValidate(candidateRoot, out safePos))
                    {
                        return true;
                    }

                    // Every candidate in a ring has the same distance, and the strict comparison
                    // keeps the first one seen in the innermost ring that got this far.
                    float sqrDistance = (candidateRoot - targetPos).sqrMagnitude;
                    if (sqrDistance < nearestSqrDistance)
                    {
                        nearestSqrDistance = sqrDistance;
                        nearestValidated = candidateRoot;
                        hasNearestValidated = true;
                    }
                }
            }

            // Falls back to the nearest candidate that passed the shrunken-box filter and retries
            // the eight-direction nudge from there.
            if (hasNearestValidated && TryBackupFree(nearestValidated, out Vector2 nearestBackup))
            {
                safePos = SnapToGround(nearestBackup);
                return true;
            }

            // Last resort: nudge outward from the target point itself.
            if (TryBackupFree(targetPos, out Vector2 baseBackup))
            {
                safePos = SnapToGround(baseBackup);
                return true;
            }

            // Even on failure, the caller gets a usable position (the target, snapped if enabled)
            // together with false.
            safePos = SnapToGround(targetPos);
            return false;

            // A position passes only when neither the exact box nor the wide box is blocked. A
            // blocked position is nudged before it is rejected. Every accepted result is snapped.
            bool TryValidate(Vector2 pos, out Vector2 result)
            {
                if (IsBlocked(pos, sizeFull, options) || IsBlocked(pos, sizeFat, options))
                {
                    if (TryBackupFree(pos, out Vector2 backupPos))
                    {
                        result = SnapToGround(backupPos);
                        return true;
                    }

                    result = default;
                    return false;
                }

                result = SnapToGround(pos);
                return true;
            }

            // Returns the distance from targetPos, not from rootPosition, to the farthest AABB
            // corner of any counted collider that overlaps the wide box at rootPosition. It
            // returns 0 when nothing overlaps. The trigger filtering matches IsBlocked.
            float ComputeMaxDistance(Vector2 rootPosition, Vector2 size)
            {
                Collider2D[] hits = PhysicUtilities.OverlapBox(
                    rootPosition + options.WorldColliderOffset,
                    size,
                    0f,
                    options.BlockingMask,
                    out int count);

                // Find farthest hit distance from targetPos (do NOT use closestPoint)
                float maxSqrDist = 0f;

                for (int i = 0; i < count; i++)
                {
                    Collider2D hit = hits[i];
                    if (!hit)
                    {
                        continue;
                    }

                    if (options.IgnoreTriggers &&
                        hit.isTrigger &&
                        !IsLayerInMask(hit.gameObject.layer, options.TriggerBlockingMask))
                    {
                        continue;
                    }

                    // Example: with the target at (0, 0) and bounds from (1, -1) to (3, 2), the
                    // farthest corner is (3, 2), at a squared distance of 13 (about 3.61).
                    Bounds hitBounds = hit.bounds;

                    // Take the farthest corner of each AABB from target
                    ExpandSearchBounds(hitBounds.min.x, hitBounds.min.y);
                    ExpandSearchBounds(hitBounds.min.x, hitBounds.max.y);
                    ExpandSearchBounds(hitBounds.max.x, hitBounds.min.y);
                    ExpandSearchBounds(hitBounds.max.x, hitBounds.max.y);
                }

                return Mathf.Sqrt(maxSqrDist);

                void ExpandSearchBounds(float x, float y)
                {
                    float sqr = (new Vector2(x, y) - targetPos).sqrMagnitude;

                    if (sqr > maxSqrDist)
                    {
                        maxSqrDist = sqr;
                    }
                }
            }

            // Returns the point unchanged when it is already clear. Otherwise it probes four axis
            // and four diagonal directions at growing distances and takes the first clear probe.
            bool TryBackupFree(Vector2 from, out Vector2 outPos)
            {
                if (!IsBlocked(from, sizeFull, options) && !IsBlocked(from, sizeFat, options))
                {
                    outPos = from;
                    return true;
                }

                Vector2[] dirs =
                {
                    Vector2.right, Vector2.left, Vector2.up, Vector2.down,
                    new Vector2(1f, 1f).normalized,
                    new Vector2(-1f, 1f).normalized,
                    new Vector2(1f, -1f).normalized,
                    new Vector2(-1f, -1f).normalized
                };

                // A random starting direction rotates the probe order, so ties at the same
                // distance are not always settled toward the right.
                int start = UnityEngine.Random.Range(0, dirs.Length);
                // Example: a (0.5, 1) box and radius 0.1 give step 0.125 and reach 0.2, so steps =
                // ceil(1.6) = 2. That probes 0.125 and 0.25 in all eight directions, 16 points in
                // all.
                float d = Mathf.Max(0.01f, Mathf.Min(sizeFull.x, sizeFull.y) * 0.25f);
                float maxDist = Mathf.Max(0.01f, Mathf.Max(searchRadius, 0.2f));

                int steps = Mathf.CeilToInt(maxDist / d);

                for (int st = 1; st <= steps; st++)
                {
                    float dist = d * st;

                    for (int i = 0; i < dirs.Length; i++)
                    {
                        Vector2 dir = dirs[(start + i) % dirs.Length];
                        Vector2 p = from + dir * dist;

                        if (!IsBlocked(p, sizeFull, options) && !IsBlocked(p, sizeFat, options))
                        {
                            outPos = p;
                            return true;
                        }
                    }
                }

                outPos = default;
                return false;
            }

            // The ray starts 0.05 above the top of the box and ends maxSnap + 0.05 below its
            // bottom. The snapped point is used only if the box is clear there; otherwise the
            // unsnapped point is returned.
            Vector2 SnapToGround(Vector2 pos)
            {
                if (!snapDown)
                {
                    return pos;
                }

                float halfHeight = sizeFull.y * 0.5f;
                Vector2 colliderOffset = options.WorldColliderOffset;
                RaycastHit2D hit = Physics2D.Raycast(
                    pos + colliderOffset + Vector2.up * (halfHeight + 0.05f),
                    Vector2.down,
                    sizeFull.y + maxSnap + 0.1f,
                    groundMask);

                if (hit.collider)
                {
                    // Rests the bottom of the box 0.01 above the hit, then removes the collider
                    // offset: a hit at y 0, half height 0.5 and offset y 0.2 give a root y of
                    // 0.31.
                    Vector2 snapped = new(pos.x, hit.point.y + halfHeight + 0.01f - colliderOffset.y);

                    if (!IsBlocked(snapped, sizeFull, options) && !IsBlocked(snapped, sizeFat, options))
                    {
                        return snapped;
                    }
                }

                return pos;
            }
        }

        /// <summary>
        /// Leaving the boundary counts as blocked. Otherwise the first overlapping collider that is
        /// not an ignored trigger blocks.
        /// </summary>
        private static bool IsBlocked(Vector2 rootPosition, Vector2 size, TeleportSafePositionOptions options)
        {
            if (!IsInsideBoundary(rootPosition, size, options))
            {
                return true;
            }

            Collider2D[] hits = PhysicUtilities.OverlapBox(
                rootPosition + options.WorldColliderOffset,
                size,
                0f,
                options.BlockingMask,
                out int count);

            for (int i = 0; i < count; i++)
            {
                Collider2D hit = hits[i];
                if (!hit)
                {
                    continue;
                }

                // With IgnoreTriggers set, triggers block only when their layer is in
                // TriggerBlockingMask.
                if (options.IgnoreTriggers &&
                    hit.isTrigger &&
                    !IsLayerInMask(hit.gameObject.layer, options.TriggerBlockingMask))
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        private static bool IsInsideBoundary(Vector2 rootPosition, Vector2 size, TeleportSafePositionOptions options)
        {
            // Without a boundary collider, any position counts as inside.
            if (!options.Boundary)
            {
                return true;
            }

            Vector2 center = rootPosition + options.WorldColliderOffset;
            Vector2 half = size * 0.5f;

            // The box center and its four corners, offset like the collider, must all lie within
            // the boundary collider.
            return options.Boundary.OverlapPoint(center) &&
                options.Boundary.OverlapPoint(center + new Vector2(half.x, half.y)) &&
                options.Boundary.OverlapPoint(center + new Vector2(half.x, -half.y)) &&
                options.Boundary.OverlapPoint(center + new Vector2(-half.x, half.y)) &&
                options.Boundary.OverlapPoint(center + new Vector2(-half.x, -half.y));
        }

        private static bool IsLayerInMask(int layer, LayerMask mask)
        {
            // Example: layer 8 tests bit 256 of the mask.
            return (mask.value & (1 << layer)) != 0;
        }
    }
}
