/*
 * Pointer input reaches the stick in two ways: through its own handlers, or in floating mode
 * through the zone calling BeginFromZone, DragFromZone and EndFromZone. Both paths share one
 * pointerId field, so only the first finger is tracked until it lifts. Each position is converted
 * into the background's local space and taken as an offset from the rect centre.
 * JoystickInput.Compute turns that offset into input, which then feeds the stabilizer and places
 * the handle. While the component is enabled, layout loads overwrite the floating flag and dead
 * zone, and disabling it releases any drag.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DALROVO.Mobile
{
    /// <summary>
    /// The movement stick. A drag on the stick (or, in floating mode, on its FloatingJoystickZone,
    /// which first moves the stick under the finger) turns the finger's offset from the stick's
    /// centre into InputValue (-1..1 per axis, dead zone applied) and an eight-way
    /// StabilizedDirection; releasing returns both to zero.
    /// </summary>
    public class VirtualJoystick : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
    {
        /// <summary>
        /// This value marks that no finger is tracked; IsDragging is true whenever pointerId
        /// differs from it.
        /// </summary>
        private const int NoPointer = int.MinValue;

        [SerializeField] private RectTransform background;
        [SerializeField] private RectTransform handle;
        [SerializeField, Range(0f, 1f)] private float deadZone = 0.1f;
        [SerializeField] private bool floatingEnabled = true;

        private readonly JoystickDirectionStabilizer stabilizer = new JoystickDirectionStabilizer();
        private Graphic raycastGraphic;
        private Camera canvasCamera;
        /// <summary>
        /// The stick returns here on release in floating mode. The position is captured once, in
        /// Awake.
        /// </summary>
        private Vector3 restLocalPosition;
        private int pointerId = NoPointer;

        public Vector2 InputValue { get; private set; }
        public Vector2 StabilizedDirection { get; private set; }
        public bool IsDragging => pointerId != NoPointer;
        public bool FloatingEnabled => floatingEnabled;
        public RectTransform Handle => handle;

        private void Awake()
        {
            if (background == null)
                background = transform as RectTransform;
            raycastGraphic = GetComponent<Graphic>();
            // A screen-space overlay canvas needs a null camera for screen-to-local conversion, so
            // a camera is taken only for the other render modes.
            Canvas canvas = GetComponentInParent<Canvas>();
            if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                canvasCamera = canvas.worldCamera;
            if (background != null)
                restLocalPosition = background.localPosition;
        }

        private void OnEnable()
        {
            MobileLayoutPersistence.OnLayoutLoaded += HandleLayoutLoaded;
            // This applies a config that was loaded before the component subscribed, which the
            // event alone would never deliver.
            if (MobileLayoutPersistence.CurrentConfig != null)
                HandleLayoutLoaded(MobileLayoutPersistence.CurrentConfig);
        }

        private void OnDisable()
        {
            MobileLayoutPersistence.OnLayoutLoaded -= HandleLayoutLoaded;
            Release();
        }

        private void HandleLayoutLoaded(MobileLayoutConfig config)
        {
            if (config == null)
                return;
            floatingEnabled = config.joystickFloating;
            // The stored value is clamped to the same 0..1 range the inspector enforces on the
            // serialized field.
            deadZone = Mathf.Clamp01(config.joystickDeadZone);
        }

        /// <summary>Only one of zone and stick takes raycasts at a time.</summary>
        public void SetSelfRaycast(bool enabled)
        {
            if (raycastGraphic != null)
                raycastGraphic.raycastTarget = enabled;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // A second finger is ignored while another one is being tracked.
            if (IsDragging)
                return;
            pointerId = eventData.pointerId;
            UpdateInput(eventData.position);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (eventData.pointerId == pointerId)
                UpdateInput(eventData.position);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.pointerId == pointerId)
                Release();
        }

        /// <summary>Floating mode: the stick jumps under the finger, then reads from there.</summary>
        public void BeginFromZone(PointerEventData eventData)
        {
            if (IsDragging || background == null)
                return;

            // If the point cannot be mapped into the parent, the stick stays where it was, but the
            // drag still starts.
            if (background.parent is RectTransform parent
                && RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, eventData.position, canvasCamera, out Vector2 local))
                background.localPosition = new Vector3(local.x, local.y, background.localPosition.z);
            pointerId = eventData.pointerId;
            UpdateInput(eventData.position);
        }

        /// <summary>
        /// Zone events pass the same pointerId check as the stick's own events.
        /// </summary>
        public void DragFromZone(PointerEventData eventData) => OnDrag(eventData);

        public void EndFromZone(PointerEventData eventData) => OnPointerUp(eventData);

        private void UpdateInput(Vector2 screenPosition)
        {
            if (background == null
                || !RectTransformUtility.ScreenPointToLocalPointInRectangle(background, screenPosition, canvasCamera, out Vector2 local))
                return;

            Rect rect = background.rect;
            // The offset is measured from the rect's centre rather than its pivot, so the pivot
            // setting does not move the neutral point.
            InputValue = JoystickInput.Compute(local - rect.center, rect.size, deadZone);
            StabilizedDirection = stabilizer.Step(InputValue);
            if (handle != null)
                handle.anchoredPosition = Vector2.Scale(InputValue, rect.size * 0.5f);
        }

        private void Release()
        {
            pointerId = NoPointer;
            InputValue = Vector2.zero;
            StabilizedDirection = Vector2.zero;
            stabilizer.Reset();
            if (handle != null)
                handle.anchoredPosition = Vector2.zero;
            // Only floating mode moves the stick, so only floating mode puts it back at
            // restLocalPosition.
            if (floatingEnabled && background != null)
                background.localPosition = restLocalPosition;
        }
    }
}
