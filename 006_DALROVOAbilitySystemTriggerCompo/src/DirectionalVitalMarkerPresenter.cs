/*
 * Keeps a marker beside a target Core every frame and pulses its scale slightly. Configure stores
 * target, side and offsets and places the marker at once. LateUpdate recomputes the position
 * through DirectionalVitalTrigger.CalculateMarkerPosition, and Clear stops updates and restores
 * the resting scale.
 */
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    public sealed class DirectionalVitalMarkerPresenter : MonoBehaviour
    {
        /// <summary>
        /// Resting scale, read from the transform once, in Awake or the first Configure, so pulsed
        /// scale is never taken as the base.
        /// </summary>
        private Vector3 baseLocalScale = Vector3.one;
        private Core targetCore;
        private DirectionalVitalSide side;
        private float edgeOffset;
        private float verticalOffset;
        private float depthOffset;
        private bool hasBaseLocalScale;

        private void Awake()
        {
            CaptureBaseScaleIfNeeded();
        }

        public void Configure(Core target, DirectionalVitalSide newSide, float newEdgeOffset, float newVerticalOffset, float newDepthOffset)
        {
            targetCore = target;
            side = newSide;
            edgeOffset = newEdgeOffset;
            verticalOffset = newVerticalOffset;
            depthOffset = newDepthOffset;
            CaptureBaseScaleIfNeeded();
            transform.localScale = baseLocalScale;
            RefreshPosition();
        }

        public void Clear()
        {
            targetCore = null;
            side = DirectionalVitalSide.None;
            transform.localScale = baseLocalScale;
        }

        private void LateUpdate()
        {
            RefreshPosition();
        }

        private void RefreshPosition()
        {
            // A missing target or side None leaves the marker at its last position.
            if (!targetCore || side == DirectionalVitalSide.None)
                return;

            transform.position = DirectionalVitalTrigger.CalculateMarkerPosition(
                targetCore,
                side,
                edgeOffset,
                verticalOffset,
                depthOffset);
            // Example: the sine term moves scale between 0.94 and 1.06 of base, one cycle about
            // every 0.79 units of DomainTime.
            transform.localScale = baseLocalScale * (1f + Mathf.Sin(targetCore.DomainTime * 8f) * 0.06f);
        }

        private void CaptureBaseScaleIfNeeded()
        {
            if (hasBaseLocalScale)
                return;

            baseLocalScale = transform.localScale;
            hasBaseLocalScale = true;
        }
    }
}
