using Cinemachine;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// After a teleport, the camera would snap to the new spot; this extension starts it at the
    /// pose the player last saw and eases the difference away over the pan's duration.
    /// </summary>
    public class TeleportCameraPanExtension : CinemachineExtension
    {
        private Vector3 startPosition;
        private Quaternion startRotation = Quaternion.identity;
        private float duration;
        private float elapsed;
        private bool panning;
        private bool captured;
        private Vector3 positionOffset;
        private Quaternion rotationOffset = Quaternion.identity;

        public void BeginPan(Vector3 fromPosition, Quaternion fromRotation, float panDuration)
        {
            startPosition = fromPosition;
            startRotation = fromRotation;
            duration = float.IsNaN(panDuration) || float.IsInfinity(panDuration) ? 0f : Mathf.Max(0f, panDuration);
            elapsed = 0f;
            captured = false;
            panning = duration > 0f;
        }

        protected override void PostPipelineStageCallback(CinemachineVirtualCameraBase vcam, CinemachineCore.Stage stage, ref CameraState state, float deltaTime)
        {
            if (!panning || stage != CinemachineCore.Stage.Finalize)
                return;
            if (!captured)
            {
                // The offset is fixed on the first frame after the warp, from the pose seen before
                // it to where the pipeline now puts the camera.
                positionOffset = startPosition - state.CorrectedPosition;
                rotationOffset = Quaternion.Inverse(state.CorrectedOrientation) * startRotation;
                captured = true;
            }
            else if (deltaTime >= 0f)
            {
                elapsed += deltaTime;
            }
            else
            {
                panning = false;
                return;
            }

            var weight = 1f - Mathf.SmoothStep(0f, 1f, elapsed / duration);
            if (weight <= 0f)
            {
                panning = false;
                return;
            }
            state.PositionCorrection += positionOffset * weight;
            state.OrientationCorrection = state.OrientationCorrection * Quaternion.Slerp(Quaternion.identity, rotationOffset, weight);
        }
    }
}
