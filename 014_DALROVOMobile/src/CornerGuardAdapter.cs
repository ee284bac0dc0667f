/*
 * Keeps a UI element clear of one chosen screen corner by moving its anchored position away from
 * the unsafe area. OnEnable records the element's baseline position. Each apply rewinds to that
 * baseline, forces a canvas layout pass and reads the current insets. It then asks
 * CornerGuardGeometry for a pixel shift, converts the shift to canvas units and adds it to the
 * baseline. LateUpdate applies again once after enable, whenever the safe area, screen size or
 * orientation changes, and when a retry is due. OnDisable puts the baseline position back.
 */
using UnityEngine;

namespace DALROVO.Mobile
{
    [DisallowMultipleComponent]
    public sealed class CornerGuardAdapter : MonoBehaviour
    {
        [SerializeField] private RectTransform targetRect;
        [SerializeField] private MobileScreenCorner corner = MobileScreenCorner.TopRight;
        /// <summary>
        /// Margin in dp, turned into pixels by multiplying by insets.Density, and used only when
        /// insets.ApplyCornerComfort is set; for example, 12 at density 2 gives 24 pixels.
        /// </summary>
        [SerializeField, Min(0f)] private float comfortDp = 12f;

        private Canvas targetCanvas;
        /// <summary>
        /// Every shift is measured from this position, never from the current one, so repeated
        /// applies do not stack.
        /// </summary>
        private Vector2 baselineAnchoredPosition;
        private Rect lastSafeArea;
        private Vector2Int lastScreenSize;
        private ScreenOrientation lastOrientation;
        private float nextRetryAt;
        private bool retryPending;
        /// <summary>
        /// Makes the first LateUpdate after enable apply once more, after that frame's layout has
        /// run.
        /// </summary>
        private bool applyAfterLayout;
        private bool baselineCaptured;

        private void Awake()
        {
            ResolveReferences();
        }

        private void OnEnable()
        {
            ResolveReferences();
            // With no RectTransform the baseline stays uncaptured, so every later
            // ApplyCurrentInsets returns without doing anything.
            if (targetRect == null) return;
            baselineAnchoredPosition = targetRect.anchoredPosition;
            baselineCaptured = true;
            applyAfterLayout = true;
            ApplyCurrentInsets();
        }

        /// <summary>
        /// OnEnable runs before Start, so the baseline is already captured when this call runs.
        /// </summary>
        private void Start() => ApplyCurrentInsets();

        private void LateUpdate()
        {
            bool changed = lastSafeArea != Screen.safeArea ||
                           lastScreenSize.x != Screen.width ||
                           lastScreenSize.y != Screen.height ||
                           lastOrientation != Screen.orientation;
            // Uses unscaled time so a pending retry still fires when Time.timeScale is 0.
            bool retryDue = retryPending && Time.unscaledTime >= nextRetryAt;
            if (!applyAfterLayout && !changed && !retryDue) return;
            applyAfterLayout = false;
            ApplyCurrentInsets();
        }

        private void OnDisable()
        {
            // Restores the position from before the guard ran; clearing the flag keeps later
            // applies from using a stale baseline.
            if (baselineCaptured && targetRect != null) targetRect.anchoredPosition = baselineAnchoredPosition;
            baselineCaptured = false;
            retryPending = false;
        }

        public void Refresh()
        {
            // Invalidates the provider's cache first, for callers whose insets changed while the
            // values LateUpdate watches stayed the same.
            MobileScreenInsetsProvider.InvalidateCache();
            ApplyCurrentInsets();
        }

        private void ResolveReferences()
        {
            if (targetRect == null) targetRect = transform as RectTransform;
            // Uses the root canvas, whose scale factor and render mode decide how canvas units map
            // to screen pixels; a null canvas means scale 1 and a null camera.
            if (targetRect != null)
                targetCanvas = targetRect.GetComponentInParent<Canvas>()?.rootCanvas;
        }

        private void ApplyCurrentInsets()
        {
            if (!baselineCaptured || targetRect == null) return;

            // The guard protects the element's original on-screen position. Rewind
            // prevents repeated LateUpdate passes from accumulating a previous guard.
            targetRect.anchoredPosition = baselineAnchoredPosition;
            // Without this forced layout, GetWorldCorners could report the position from before
            // the rewind.
            Canvas.ForceUpdateCanvases();

            MobileScreenInsets insets = MobileScreenInsetsProvider.GetCurrent();
            lastSafeArea = insets.SafeArea;
            lastScreenSize = new Vector2Int(Screen.width, Screen.height);
            lastOrientation = Screen.orientation;
            retryPending = insets.ShouldRetry;
            // Polls again 0.5 seconds later until the insets stop asking for a retry.
            if (retryPending) nextRetryAt = Time.unscaledTime + 0.5f;

            Rect target = GetScreenRect(targetRect, targetCanvas);
            float comfort = insets.ApplyCornerComfort ? comfortDp * insets.Density : 0f;
            Vector2 shiftPixels = CornerGuardGeometry.CalculateShift(target, insets, corner, comfort);
            float scale = targetCanvas != null ? targetCanvas.scaleFactor : 1f;
            Vector2 shiftCanvas = new Vector2(
                TouchKeyboardAvoidance.PixelsToCanvasUnits(shiftPixels.x, scale),
                TouchKeyboardAvoidance.PixelsToCanvasUnits(shiftPixels.y, scale));
            targetRect.anchoredPosition = baselineAnchoredPosition + shiftCanvas;
        }

        private static Rect GetScreenRect(RectTransform target, Canvas canvas)
        {
            // A camera is passed only for Screen Space - Camera canvases; every other render mode
            // gets null.
            Camera camera = canvas != null && canvas.renderMode == RenderMode.ScreenSpaceCamera
                ? canvas.worldCamera
                : null;
            // Takes the screen-space bounding box of all four corners, so a rotated or scaled
            // element still gives an axis-aligned rect.
            Vector3[] corners = new Vector3[4];
            target.GetWorldCorners(corners);
            Vector2 first = RectTransformUtility.WorldToScreenPoint(camera, corners[0]);
            float minX = first.x, maxX = first.x, minY = first.y, maxY = first.y;
            for (int i = 1; i < corners.Length; i++)
            {
                Vector2 point = RectTransformUtility.WorldToScreenPoint(camera, corners[i]);
                minX = Mathf.Min(minX, point.x); maxX = Mathf.Max(maxX, point.x);
                minY = Mathf.Min(minY, point.y); maxY = Mathf.Max(maxY, point.y);
            }
            return Rect.MinMaxRect(minX, minY, maxX, maxY);
        }
    }
}
