/*
 * Cinemachine extension that, after the Body stage, shifts the camera on X and Y so its view stays
 * inside the world-space bounding box of a single-path PolygonCollider2D. The view's half-height
 * comes from the lens at the camera's distance along the boundary's forward axis. The correction
 * is applied in full on invalid frames or with zero damping, and eased in after a boundary change
 * or a sharp turn in correction direction. Configure and Clear set the boundary and enable or
 * disable the extension. Static helpers let other code test whether a rectangle is too small for
 * the view.
 */
using System.Collections.Generic;
using Cinemachine;
using Cinemachine.Utility;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Confines a Cinemachine camera to a rectangular boundary on the X and Y axes.
    /// </summary>
    public class StableRectCameraConfiner : CinemachineExtension
    {
        /// <summary>
        /// Threshold on the previous correction's squared magnitude; also the slack used when
        /// comparing a rectangle's size with the view's size.
        /// </summary>
        private const float ViewFitTolerance = 0.01f;
        /// <summary>
        /// Degrees the correction direction must turn between frames before the jump is added to
        /// the damped residual.
        /// </summary>
        private const float CornerAngleThreshold = 10f;

        private PolygonCollider2D boundary;
        private float damping;
        private Vector3 previousDisplacement;
        private Vector3 dampedDisplacement;
        /// <summary>
        /// Set by ResetDamping so that the next valid frame starts from the unconfined position and
        /// eases in.
        /// </summary>
        private bool startFromUnconfined;

        private readonly List<Vector2> boundaryPath = new List<Vector2>(4);

        public PolygonCollider2D Boundary => boundary;

        /// <param name="newBoundary">Authored state boundary, or <see langword="null"/>.</param>
        /// <param name="newDamping">Damping time; negative values are treated as zero.</param>
        public void Configure(PolygonCollider2D newBoundary, float newDamping)
        {
            // Changing the boundary normally restarts damping. If a boundary was already set and
            // this camera is live, the residual is kept instead.
            if (boundary != newBoundary && !ShouldPreserveDampingForLiveCamera())
                ResetDamping();

            boundary = newBoundary;
            damping = Mathf.Max(0f, newDamping);
            // Unity's object-to-bool conversion disables the extension when the boundary is null
            // or destroyed.
            enabled = boundary;
        }

        private bool ShouldPreserveDampingForLiveCamera()
        {
            CinemachineVirtualCameraBase vcam = VirtualCamera;
            return boundary && vcam && CinemachineCore.Instance.IsLive(vcam);
        }

        public void Clear()
        {
            boundary = null;
            ResetDamping();
            enabled = false;
        }

        public override float GetMaxDampTime() => damping;

        protected override void PostPipelineStageCallback(
            CinemachineVirtualCameraBase vcam,
            CinemachineCore.Stage stage,
            ref CameraState state,
            float deltaTime)
        {
            if (stage != CinemachineCore.Stage.Body || !TryGetWorldPathBounds(out Bounds bounds))
                return;

            Vector3 rawPosition = state.CorrectedPosition;
            Vector3 sightDirection = boundary.transform.forward.normalized;
            // Distance measured along the boundary's facing axis; it matters only for perspective
            // lenses.
            float cameraDistance = Mathf.Abs(Vector3.Dot(boundary.transform.position - rawPosition, sightDirection));
            float halfFrustumHeight = CalculateHalfFrustumHeight(state.Lens, cameraDistance);
            Vector3 targetPosition = ConfineToBounds(bounds, rawPosition, halfFrustumHeight, state.Lens.Aspect);

            Vector3 previous = previousDisplacement;
            Vector3 current = targetPosition - rawPosition;
            previousDisplacement = current;

            // On these frames the full correction is applied at once and any pending ease-in is
            // dropped.
            bool firstReconfinedFrame = vcam == null || !vcam.PreviousStateIsValid || deltaTime < 0
                || damping <= 0f;
            if (firstReconfinedFrame)
            {
                dampedDisplacement = Vector3.zero;
                startFromUnconfined = false;
            }
            else
            {
                if (startFromUnconfined)
                {
                    // The whole correction becomes the residual, so the camera starts at its
                    // unconfined position and damps toward the bound.
                    dampedDisplacement = current;
                    startFromUnconfined = false;
                }
                else if (previous.sqrMagnitude > ViewFitTolerance
                         && Vector2.Angle(previous, current) > CornerAngleThreshold)
                {
                    // Adds only the change in correction. For example, a correction turning from
                    // (2,0) to (0,2) adds (-2,2) to the residual, which smooths the jump.
                    dampedDisplacement += current - previous;
                }

                // Damper.Damp gives the share of the residual to remove this frame, so the
                // residual decays toward zero at a rate set by damping.
                dampedDisplacement -= Damper.Damp(dampedDisplacement, damping, deltaTime);
                // The applied correction is the target correction minus the part still being eased
                // in.
                current -= dampedDisplacement;
            }

            state.PositionCorrection += current;
        }

        /// <summary>
        /// True only for an axis-aligned rectangle whose width or height is no larger than the view
        /// on that axis. For example, a 10 by 5 box with half-height 3 and aspect 16/9 (view about
        /// 10.67 by 6) returns true. Non-rectangles always return false.
        /// </summary>
        public static bool RequiresStableFallback(PolygonCollider2D candidate, float halfFrustumHeight, float aspect)
        {
            if (!IsAxisAlignedRectangle(candidate))
                return false;

            Bounds bounds = candidate.bounds;
            float safeHalfHeight = Mathf.Max(0f, halfFrustumHeight);
            float safeAspect = Mathf.Max(Mathf.Abs(aspect), Mathf.Epsilon);
            float viewWidth = safeHalfHeight * safeAspect * 2f;
            float viewHeight = safeHalfHeight * 2f;

            return bounds.size.x <= viewWidth + ViewFitTolerance || bounds.size.y <= viewHeight + ViewFitTolerance;
        }

        private bool TryGetWorldPathBounds(out Bounds bounds)
        {
            bounds = default;
            boundaryPath.Clear();
            // Only a single path is handled. Zero or several paths, or an empty path, skip
            // confinement for the frame.
            if (!boundary || boundary.pathCount != 1 || boundary.GetPath(0, boundaryPath) == 0)
                return false;

            Vector3 first = boundary.transform.TransformPoint(boundaryPath[0] + boundary.offset);
            // The box is built from transformed points, so a rotated or scaled collider becomes
            // its world-space axis-aligned bounds.
            bounds = new Bounds(first, Vector3.zero);
            for (int i = 1; i < boundaryPath.Count; i++)
                bounds.Encapsulate(boundary.transform.TransformPoint(boundaryPath[i] + boundary.offset));

            return true;
        }

        public static float CalculateHalfFrustumHeight(LensSettings lens, float cameraDistance)
        {
            if (lens.Orthographic)
                return Mathf.Max(0f, lens.OrthographicSize);

            // FOV is clamped to at most 179 degrees so the tangent stays finite. For example, 60
            // degrees at distance 10 gives 10 times tan 30 degrees, about 5.77.
            float halfFov = Mathf.Clamp(lens.FieldOfView, 0f, 179f) * 0.5f * Mathf.Deg2Rad;
            return Mathf.Abs(cameraDistance) * Mathf.Tan(halfFov);
        }

        /// <summary>
        /// Clamps a Cinemachine camera state position inside axes X and Y.
        /// </summary>
        public static Vector3 ConfineToBounds(
            Bounds bounds,
            Vector3 desiredPosition,
            float halfFrustumHeight,
            float aspect)
        {
            float safeHalfHeight = Mathf.Max(0f, halfFrustumHeight);
            // Half-width is half-height times aspect; a negative aspect is made positive and zero
            // is replaced by Epsilon.
            float safeHalfWidth = safeHalfHeight * Mathf.Max(Mathf.Abs(aspect), Mathf.Epsilon);

            desiredPosition.x = ConfineAxis(desiredPosition.x, bounds.min.x, bounds.max.x, safeHalfWidth);
            desiredPosition.y = ConfineAxis(desiredPosition.y, bounds.min.y, bounds.max.y, safeHalfHeight);
            return desiredPosition;
        }

        public static bool IsAxisAlignedRectangle(PolygonCollider2D candidate)
        {
            if (!candidate || candidate.pathCount != 1)
                return false;

            Vector2[] localPath = candidate.GetPath(0);
            if (localPath.Length != 4)
                return false;

            float minX = float.PositiveInfinity;
            float maxX = float.NegativeInfinity;
            float minY = float.PositiveInfinity;
            float maxY = float.NegativeInfinity;
            var worldPath = new Vector2[localPath.Length];
            for (int i = 0; i < localPath.Length; i++)
            {
                worldPath[i] = candidate.transform.TransformPoint(localPath[i] + candidate.offset);
                minX = Mathf.Min(minX, worldPath[i].x);
                maxX = Mathf.Max(maxX, worldPath[i].x);
                minY = Mathf.Min(minY, worldPath[i].y);
                maxY = Mathf.Max(maxY, worldPath[i].y);
            }

            float width = maxX - minX;
            float height = maxY - minY;
            // The tolerance scales with size, for example 0.01 for a shape 100 units wide, and
            // never drops below 0.001.
            float tolerance = Mathf.Max(0.001f, Mathf.Max(width, height) * 0.0001f);
            if (width <= tolerance || height <= tolerance)
                return false;

            int cornerMask = 0;
            for (int i = 0; i < worldPath.Length; i++)
            {
                bool left = Mathf.Abs(worldPath[i].x - minX) <= tolerance;
                bool right = Mathf.Abs(worldPath[i].x - maxX) <= tolerance;
                bool bottom = Mathf.Abs(worldPath[i].y - minY) <= tolerance;
                bool top = Mathf.Abs(worldPath[i].y - maxY) <= tolerance;
                // Each vertex must lie on the minimum or maximum X and on the minimum or maximum
                // Y, which places it on a corner.
                if ((!left && !right) || (!bottom && !top))
                    return false;

                // Corner index: bit 0 means right and bit 1 means top, so bottom-left is 0 and
                // top-right is 3. A repeated corner fails.
                int bit = (right ? 1 : 0) | (top ? 2 : 0);
                int mask = 1 << bit;
                if ((cornerMask & mask) != 0)
                    return false;
                cornerMask |= mask;
            }

            // 15 means each of the four corners was seen exactly once.
            return cornerMask == 15;
        }

        private static float ConfineAxis(float desired, float min, float max, float halfExtent)
        {
            float safeMin = min + halfExtent;
            float safeMax = max - halfExtent;
            // For example, bounds 0..20 with half-extent 4 clamp to 4..16. Bounds 0..6 give
            // safeMin 4 above safeMax 2, so the view is centred at 3.
            return safeMin > safeMax ? (min + max) * 0.5f : Mathf.Clamp(desired, safeMin, safeMax);
        }

        private void ResetDamping()
        {
            previousDisplacement = Vector3.zero;
            dampedDisplacement = Vector3.zero;
            startFromUnconfined = true;
        }
    }
}
