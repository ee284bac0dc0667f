/*
 * Lets a VirtualJoystick start wherever a finger lands inside a UI area by catching pointer events
 * and forwarding them to the joystick. Awake records the area's authored layout. Then OnEnable and
 * each MobileLayoutPersistence load either mirror that layout horizontally or restore it, and
 * decide whether the area or the joystick itself receives raycasts. The pointer handlers track one
 * captured pointer id. They ignore presses in a screen-edge gesture strip and pass begin, drag and
 * end to the joystick.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DALROVO.Mobile
{
    /// <summary>
    /// Runs this component's Awake and OnEnable ahead of scripts with the default order of 0.
    /// </summary>
    [DefaultExecutionOrder(-200)]
    public class FloatingJoystickZone : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
    {
        [SerializeField] private VirtualJoystick joystick;

        private Image zoneImage;
        private RectTransform zoneRect;
        private Canvas parentCanvas;
        private Camera canvasCamera;

        /// <summary>
        /// Sentinel for "no finger captured"; int.MinValue is used because Unity gives mouse
        /// pointers small negative ids such as -1.
        /// </summary>
        private const int NoCapture = int.MinValue;
        private int capturedPointerId = NoCapture;

        private bool Active => joystick != null && joystick.FloatingEnabled;

        /// <summary>
        /// The authored layout, captured once in Awake, so that every mirror or unmirror starts
        /// from it and repeated toggles never compound.
        /// </summary>
        private Vector2 baseAnchorMin;
        private Vector2 baseAnchorMax;
        private Vector2 baseAnchoredPosition;
        private Vector2 baseSizeDelta;
        private Vector2 basePivot;

        private const float ZoneRightFraction = 0.42f;
        private const float ZoneTopFraction = 0.88f;

        private bool mirror;

        private void Awake()
        {
            zoneRect = transform as RectTransform;
            if (zoneRect != null)
            {
                baseAnchorMin = zoneRect.anchorMin;
                baseAnchorMax = zoneRect.anchorMax;
                baseAnchoredPosition = zoneRect.anchoredPosition;
                baseSizeDelta = zoneRect.sizeDelta;
                basePivot = zoneRect.pivot;
            }

            parentCanvas = GetComponentInParent<Canvas>();
            // Screen-space overlay canvases need no camera, so canvasCamera stays null for them.
            if (parentCanvas != null && parentCanvas.renderMode != RenderMode.ScreenSpaceOverlay)
                canvasCamera = parentCanvas.worldCamera;
            zoneImage = GetComponent<Image>();
            // Falls back to the first VirtualJoystick under the same parent, inactive ones
            // included.
            if (joystick == null && transform.parent != null)
                joystick = transform.parent.GetComponentInChildren<VirtualJoystick>(true);

            var renderer = GetComponent<CanvasRenderer>();
            if (renderer != null)
                renderer.cullTransparentMesh = false;
        }

        private void OnEnable()
        {
            MobileLayoutPersistence.OnLayoutLoaded += HandleLayoutLoaded;

            // A layout that was loaded before this component was enabled will not raise the event
            // again, so it is applied here; with none loaded, the joystick's own floating setting
            // decides.
            var config = MobileLayoutPersistence.CurrentConfig;
            if (config != null)
                HandleLayoutLoaded(config);
            else
                ApplyMode(Active);
        }

        private void OnDisable()
        {
            MobileLayoutPersistence.OnLayoutLoaded -= HandleLayoutLoaded;
            // Drops any capture and gives raycasts back to the joystick, so the fixed stick still
            // works while the zone is off.
            capturedPointerId = NoCapture;
            if (joystick != null)
                joystick.SetSelfRaycast(true);
        }

        private void HandleLayoutLoaded(MobileLayoutConfig config)
        {
            // A null config means unmirrored, with the mode taken from the joystick's own setting.
            mirror = config != null && config.mirrorLayout;
            ApplyMode(config != null ? config.joystickFloating : Active);
        }

        private void ApplyMode(bool floating)
        {
            ApplyMirroredRect();

            // Exactly one of the zone image and the joystick takes touches: the zone when floating
            // and a joystick exists, otherwise the joystick.
            bool land = joystick != null && floating;
            if (zoneImage != null)
                zoneImage.raycastTarget = land;

            if (joystick != null)
                joystick.SetSelfRaycast(!land);
        }

        private void ApplyMirroredRect()
        {
            if (zoneRect == null)
                return;

            if (mirror)
            {
                // Reflects the anchors across the screen's vertical centre line; for example, base
                // anchor x 0 to 0.42 becomes 0.58 to 1, with position x negated and pivot x
                // flipped.
                zoneRect.anchorMin = new Vector2(1f - baseAnchorMax.x, baseAnchorMin.y);
                zoneRect.anchorMax = new Vector2(1f - baseAnchorMin.x, baseAnchorMax.y);
                zoneRect.anchoredPosition = new Vector2(-baseAnchoredPosition.x, baseAnchoredPosition.y);
                zoneRect.sizeDelta = baseSizeDelta;
                zoneRect.pivot = new Vector2(1f - basePivot.x, basePivot.y);
            }
            else
            {
                zoneRect.anchorMin = baseAnchorMin;
                zoneRect.anchorMax = baseAnchorMax;
                zoneRect.anchoredPosition = baseAnchoredPosition;
                zoneRect.sizeDelta = baseSizeDelta;
                zoneRect.pivot = basePivot;
            }
        }

        /// <summary>
        /// 24 density-independent units in pixels; an unreported dpi falls back to 160, giving 24
        /// px, while 480 dpi gives 72 px.
        /// </summary>
        private static float EdgeInsetPx
        {
            get
            {
                float dpi = Screen.dpi;
                if (dpi <= 0f)
                    dpi = 160f;
                return 24f * dpi / 160f;
            }
        }

        private bool InSystemGestureInset(Vector2 screenPos)
        {
            // Unmirrored, the reserved strip is at the left screen edge; mirrored, it is at the
            // right edge.
            if (!mirror)
                return screenPos.x < EdgeInsetPx;

            float width = Screen.width;
            // The width check stops a screen narrower than the inset from rejecting every press.
            return width > EdgeInsetPx && screenPos.x > width - EdgeInsetPx;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (!Active)
                return;

            // A second finger is ignored while the captured one is still dragging the stick.
            if (capturedPointerId != NoCapture && joystick.IsDragging)
                return;

            if (InSystemGestureInset(eventData.position))
            {
                capturedPointerId = NoCapture;
                return;
            }

            capturedPointerId = eventData.pointerId;

            joystick.BeginFromZone(eventData);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!Active)
                return;
            if (eventData.pointerId != capturedPointerId)
                return;
            // If the joystick ended the drag on its own, the capture is released so a new press
            // can take over.
            if (!joystick.IsDragging)
            {
                capturedPointerId = NoCapture;
                return;
            }
            joystick.DragFromZone(eventData);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (!Active)
                return;
            // Only the captured finger can end the drag; other fingers lifting are ignored.
            if (eventData.pointerId != capturedPointerId)
                return;

            capturedPointerId = NoCapture;
            joystick.EndFromZone(eventData);
        }
    }
}
