/*
 * Moves each enabled layer by a fraction of the camera's movement since that layer's origin was
 * captured, so deeper layers trail the camera more closely. Instances register in a shared static
 * list, and the first LateUpdate in a frame moves every layer, with _lastFrame stopping the rest.
 * The reference distance is the camera's absolute z, read once; a layer whose virtualDepth is not
 * beyond it stays fixed. DomainReset clears the shared state before each play session.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO
{
    [AddComponentMenu("POB/Tools/Parallax Layer")]
    [DefaultExecutionOrder(100)]
    public sealed class ParallaxLayer : MonoBehaviour
    {
        [SerializeField][Min(1)][Tooltip("虚拟距离：模拟背景距相机的深度。越大越远，移动越慢。")]
        private float virtualDepth = 200;

        // ===== 全局共享状态 =====
        static Transform _cam;
        static float      _refDist;
        private Vector3 _origin;
        float _camOriginX, _camOriginY;
        static readonly List<ParallaxLayer> Layers = new(16);
        static int _lastFrame = -1;

        // ===== Play 开始时重置 =====
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void DomainReset()
        {
            Layers.Clear(); _cam = null; _refDist = 0; _lastFrame = -1;
        }

        // ===== 生命周期 =====
        void Start()
        {
            // An OnEnable before Start has no camera yet, so the origin is first captured here;
            // later re-enables recapture it so the layer does not jump.
            if (!_cam)
                _cam = CameraManager.Instance.MainCamera.transform;
            CaptureOrigin();
        }

        void OnEnable()
        {
            Layers.Add(this);
            if (_cam) CaptureOrigin();
        }

        void OnDisable()
        {
            Layers.Remove(this);
        }

        void LateUpdate()
        {
            int frame = Time.frameCount;
            if (_lastFrame == frame) return;
            _lastFrame = frame;

            // Zero marks the distance as unset, so it is read lazily on the first frame.
            if (_refDist == 0) _refDist = Mathf.Abs(_cam.position.z);

            Vector3 cp = _cam.position;
            for (int i = 0, n = Layers.Count; i < n; i++)
            {
                var l = Layers[i];
                // For example with _refDist 10 and virtualDepth 200, fc is 1 - 10 / 200 = 0.95, so
                // a camera moving 4 units right moves the layer 3.8 units.
                float fc = l.virtualDepth > _refDist ? 1f - _refDist / l.virtualDepth : 0f;
                l.transform.position = new(
                    l._origin.x + (cp.x - l._camOriginX) * fc,
                    l._origin.y + (cp.y - l._camOriginY) * fc,
                    l._origin.z);
            }
        }

        // ===== 内部 =====
        void CaptureOrigin()
        {
            _origin = transform.position;
            var cp = _cam.position;
            _camOriginX = cp.x;
            _camOriginY = cp.y;
        }

        // ===== 公开：开局/相机重置后调用 =====
        public static void ResetAll()
        {
            // Recaptures every layer's origin against the current camera position, so a camera
            // jump does not shift the layers.
            for (int i = 0, n = Layers.Count; i < n; i++)
                Layers[i].CaptureOrigin();
        }
    }
}
