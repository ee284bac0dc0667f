// Stand-in for Unity's UI module (UnityEngine): Canvas and CanvasGroup keep the values set on them;
// a canvas group's alpha is clamped and its interactable/blocksRaycasts are read by the UI's selectables.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int sortingLayerID { get; set; }
        public bool overrideSorting { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;
        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas c && c != null) root = c;
                return root;
            }
        }

        /// <summary>Brings the UI's layout up to date now (meshes are not drawn here).</summary>
        public static void ForceUpdateCanvases() => UnityEngine.UI.LayoutRebuilder.RebuildAll();
    }

    /// <summary>The UI's renderer on an object; it keeps the alpha and colour set on it.</summary>
    public sealed class CanvasRenderer : Component
    {
        private Color color = Color.white;
        public bool cullTransparentMesh { get; set; }
        public void SetColor(Color c) => color = c;
        public Color GetColor() => color;
        public void Clear() { }
    }

    /// <summary>Screen-space and world-space conversions for UI rects: overlay canvases (no camera) use
    /// screen pixels as world space; with a camera, the point is taken onto the rect's plane.</summary>
    public static class RectTransformUtility
    {
        private static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            if (cam == null) { worldPoint = new Vector3(screenPoint.x, screenPoint.y, rect.position.z); return true; }
            Vector3 normal = rect.rotation * Vector3.back;
            Vector3 near = cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, cam.nearClipPlane));
            Vector3 far = cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, cam.nearClipPlane + 1f));
            Vector3 dir = far - near;
            float denom = Vector3.Dot(dir, normal);
            if (Mathf.Abs(denom) < 1e-6f) { worldPoint = Vector3.zero; return false; }
            float t = Vector3.Dot(rect.position - near, normal) / denom;
            worldPoint = near + dir * t;
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out var world)) return false;
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam = null)
        {
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var local) && rect.rect.Contains(local);
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
    }

    public sealed class CanvasGroup : Behaviour
    {
        private float alphaValue = 1f;
        public float alpha { get => alphaValue; set => alphaValue = Mathf.Clamp01(value); }
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }
}
