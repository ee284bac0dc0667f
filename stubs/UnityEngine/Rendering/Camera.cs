// Stand-in for Unity's engine (UnityEngine): cameras. Nothing is rendered, but the conversions between
// world, viewport and screen points are computed from the camera's transform, projection and Screen size.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        private static readonly List<Camera> cameras = new List<Camera>();
        private float? aspectValue;
        private Matrix4x4? customProjection;
        private Matrix4x4? customWorldToCamera;

        public Camera() { cameras.Add(this); }

        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main => Live().FirstOrDefault(c => c.CompareTag("MainCamera"));

        /// <summary>The camera that is rendering now: none, as the stand-in renders nothing.</summary>
        public static Camera current => null;

        public static Camera[] allCameras => Live().ToArray();

        private static IEnumerable<Camera> Live()
        {
            cameras.RemoveAll(c => c == null);
            return cameras.Where(c => c.isActiveAndEnabled).ToList();
        }

        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        /// <summary>The part of the screen drawn to, in fractions of it.</summary>
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        public Rect pixelRect => new Rect(rect.x * Screen.width, rect.y * Screen.height, rect.width * Screen.width, rect.height * Screen.height);

        public float aspect
        {
            get
            {
                if (aspectValue.HasValue) return aspectValue.Value;
                Rect p = pixelRect;
                return p.height > 0f ? p.width / p.height : 1f;
            }
            set => aspectValue = value;
        }

        /// <summary>World to camera space: the camera looks down its negative z (OpenGL's convention, as Unity's).</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get => customWorldToCamera ?? Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            set => customWorldToCamera = value;
        }

        public void ResetWorldToCameraMatrix() => customWorldToCamera = null;

        public Matrix4x4 projectionMatrix
        {
            get => customProjection ?? ComputedProjection();
            set => customProjection = value;
        }

        public void ResetProjectionMatrix() => customProjection = null;

        private Matrix4x4 ComputedProjection()
        {
            float n = nearClipPlane, f = farClipPlane;
            var m = new Matrix4x4();
            if (orthographic)
            {
                float h = orthographicSize, w = h * aspect;
                m.m00 = 1f / w; m.m11 = 1f / h; m.m22 = -2f / (f - n); m.m23 = -(f + n) / (f - n); m.m33 = 1f;
            }
            else
            {
                float t = 1f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
                m.m00 = t / aspect; m.m11 = t; m.m22 = -(f + n) / (f - n); m.m23 = -2f * f * n / (f - n); m.m32 = -1f;
            }
            return m;
        }

        /// <summary>The projection with its near plane replaced by the camera-space plane (Lengyel's oblique clipping).</summary>
        public Matrix4x4 CalculateObliqueMatrix(Vector4 clipPlane)
        {
            Matrix4x4 m = projectionMatrix, inv = m.inverse;
            Vector4 corner = new Vector4(Mathf.Sign(clipPlane.x), Mathf.Sign(clipPlane.y), 1f, 1f);
            Vector4 q = new Vector4(
                inv.m00 * corner.x + inv.m01 * corner.y + inv.m02 * corner.z + inv.m03 * corner.w,
                inv.m10 * corner.x + inv.m11 * corner.y + inv.m12 * corner.z + inv.m13 * corner.w,
                inv.m20 * corner.x + inv.m21 * corner.y + inv.m22 * corner.z + inv.m23 * corner.w,
                inv.m30 * corner.x + inv.m31 * corner.y + inv.m32 * corner.z + inv.m33 * corner.w);
            Vector4 c = clipPlane * (2f / (clipPlane.x * q.x + clipPlane.y * q.y + clipPlane.z * q.z + clipPlane.w * q.w));
            m.m20 = c.x - m.m30; m.m21 = c.y - m.m31; m.m22 = c.z - m.m32; m.m23 = c.w - m.m33;
            return m;
        }

        // The camera's own frame: x right, y up, z the distance in front of it.
        private Vector3 ToLocal(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);
        private Vector3 ToWorld(Vector3 local) => transform.position + transform.rotation * local;

        private Vector2 HalfExtents(float depth)
        {
            float h = orthographic ? orthographicSize : depth * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector2(h * aspect, h);
        }

        /// <summary>
        /// These conversions and ScreenPointToRay are worked out from the transform, field of view
        /// or orthographic size and aspect alone, so a projectionMatrix or worldToCameraMatrix set
        /// on the camera is ignored here; Unity's conversions go through the camera's matrices.
        /// </summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = ToLocal(position);
            Vector2 half = HalfExtents(local.z);
            if (half.x == 0f || half.y == 0f) return new Vector3(0.5f, 0.5f, local.z);
            return new Vector3(local.x / half.x * 0.5f + 0.5f, local.y / half.y * 0.5f + 0.5f, local.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            Vector2 half = HalfExtents(position.z);
            return ToWorld(new Vector3((position.x * 2f - 1f) * half.x, (position.y * 2f - 1f) * half.y, position.z));
        }

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            Rect p = pixelRect;
            return new Vector3(p.x + position.x * p.width, p.y + position.y * p.height, position.z);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            Rect p = pixelRect;
            return new Vector3(p.width != 0f ? (position.x - p.x) / p.width : 0f, p.height != 0f ? (position.y - p.y) / p.height : 0f, position.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));
        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));

        /// <summary>The ray from the camera through the screen point, starting on the near plane.</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            Vector3 v = ScreenToViewportPoint(pos);
            Vector3 near = ViewportToWorldPoint(new Vector3(v.x, v.y, nearClipPlane));
            return new Ray(near, orthographic ? transform.forward : near - transform.position);
        }
    }
}
