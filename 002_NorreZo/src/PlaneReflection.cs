/*
 * Drives a second camera that mirrors the main camera across a plane to render reflections.
 * LateUpdate copies lens settings, places the reflection camera at the mirrored position, sets its
 * view matrix to the main view times a reflection matrix, and gives it an oblique projection that
 * clips geometry on the side opposite the plane normal. Mirroring flips triangle winding, so
 * culling is inverted only while the reflection camera renders and is reset on disable.
 */
using UnityEngine;

[DefaultExecutionOrder(300)]
public class PlaneReflection : MonoBehaviour {
    [SerializeField] private Camera reflectionCamera;
    [SerializeField] private Transform waterPlane;

    private const float clipPlaneOffset = 0.01f;
    private Vector3 lastEulerAngles;

    private Camera main;
    
    private void OnEnable() {
        main = Camera.main;

        if (!waterPlane) {
            waterPlane = transform;
        }
    }

    private void OnDisable() {
        GL.invertCulling = false;

        if (reflectionCamera) {
            reflectionCamera.ResetWorldToCameraMatrix();
            reflectionCamera.ResetProjectionMatrix();
        }
    }

    private void OnPreCull() {
        if (Camera.current == reflectionCamera) {
            GL.invertCulling = true;
        }
    }

    private void OnPostRender() {
        if (Camera.current == reflectionCamera) {
            GL.invertCulling = false;
        }
    }

    private void LateUpdate() {
        if (!main || !reflectionCamera) {
            return;
        }

        reflectionCamera.fieldOfView = main.fieldOfView;
        reflectionCamera.aspect = main.aspect;
        reflectionCamera.nearClipPlane = Mathf.Max(0.03f, main.nearClipPlane);
        reflectionCamera.farClipPlane = main.farClipPlane;

        Transform camTransform = main.transform;

        Vector3 planeCenter = waterPlane.position;
        Vector3 planeNormal = waterPlane.up.normalized;
        Vector3 cameraCurrentPosition = camTransform.position;
        // Signed distance from plane to camera along the normal: a camera 5 above a plane at
        // height 0 gives 5, so the mirror position is 5 - 10 = -5.
        float distance = Vector3.Dot(cameraCurrentPosition - planeCenter, planeNormal);
        reflectionCamera.transform.position = cameraCurrentPosition - 2 * distance * planeNormal;

        Vector3 cameraNewRotation = camTransform.eulerAngles;
        // Pitch is negated to mirror the look direction, and the angles are only rewritten when
        // the main camera's rotation changed.
        if (cameraNewRotation != lastEulerAngles) {
            reflectionCamera.transform.eulerAngles = new Vector3(-cameraNewRotation.x, cameraNewRotation.y,
            cameraNewRotation.z);
            lastEulerAngles = cameraNewRotation;
        }

        // Plane stored as (n, d) with d = -dot(n, point), so dot(n, p) + d is zero for points on
        // it.
        Vector4 reflectionPlane = new Vector4(planeNormal.x, planeNormal.y, planeNormal.z, -Vector3.Dot(planeNormal, planeCenter));
        reflectionCamera.worldToCameraMatrix = main.worldToCameraMatrix * CalculateReflectionMatrix(reflectionPlane);

        Vector4 clipPlane = CameraSpacePlane(reflectionCamera, planeCenter + planeNormal * clipPlaneOffset, planeNormal, 1.0f);
        reflectionCamera.projectionMatrix = reflectionCamera.CalculateObliqueMatrix(clipPlane);
    }

    /// <summary>
    /// Builds I - 2nnᵀ with translation -2dn, which maps p to p - 2(n·p + d)n; this expects a unit
    /// normal.
    /// </summary>
    private static Matrix4x4 CalculateReflectionMatrix(Vector4 plane) {
        Matrix4x4 m = Matrix4x4.identity;
        m.m00 = 1f - 2f * plane.x * plane.x;
        m.m01 = -2f * plane.x * plane.y;
        m.m02 = -2f * plane.x * plane.z;
        m.m03 = -2f * plane.w * plane.x;
        m.m10 = -2f * plane.y * plane.x;
        m.m11 = 1f - 2f * plane.y * plane.y;
        m.m12 = -2f * plane.y * plane.z;
        m.m13 = -2f * plane.w * plane.y;
        m.m20 = -2f * plane.z * plane.x;
        m.m21 = -2f * plane.z * plane.y;
        m.m22 = 1f - 2f * plane.z * plane.z;
        m.m23 = -2f * plane.w * plane.z;
        return m;
    }

    /// <summary>
    /// Converts a world point and normal into the camera's view space and returns that plane as (n,
    /// -dot(p, n)); sideSign flips which side counts as front.
    /// </summary>
    private static Vector4 CameraSpacePlane(Camera cam, Vector3 pos, Vector3 normal, float sideSign) {
        Matrix4x4 matrix = cam.worldToCameraMatrix;

        Vector3 cPos = matrix.MultiplyPoint(pos);
        Vector3 cNormal = matrix.MultiplyVector(normal).normalized * sideSign;

        return new Vector4(cNormal.x, cNormal.y, cNormal.z, -Vector3.Dot(cPos, cNormal));
    }
}
