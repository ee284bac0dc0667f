// Stand-in for Unity's UI package (UnityEngine.UI): selectables, buttons, toggles, sliders, scrollbars
// and scroll rects. Clicks, submits, selection, navigation and values work as in Unity; transitions
// only set the target graphic's colour.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct Navigation
    {
        [System.Flags] public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255), highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255), selectedColor = new Color32(245, 245, 245, 255),
            disabledColor = new Color32(200, 200, 200, 128), colorMultiplier = 1f, fadeDuration = 0.1f
        };
    }

    public class Selectable : UIBehaviour, IMoveHandler, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        protected enum SelectionState { Normal, Highlighted, Pressed, Selected, Disabled }

        private static readonly List<Selectable> s_Selectables = new List<Selectable>();
        public static Selectable[] allSelectablesArray => s_Selectables.ToArray();

        [SerializeField] private bool m_Interactable = true;
        [SerializeField] private Graphic m_TargetGraphic;
        private bool isPointerInside, isPointerDown, hasSelection;

        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        /// <summary>
        /// Setting transition or colors only stores the value here and leaves the tint as it was,
        /// unlike Unity, whose setters re-apply the current state's tint at once.
        /// </summary>
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Graphic targetGraphic { get => m_TargetGraphic; set { m_TargetGraphic = value; DoStateTransition(currentSelectionState, true); } }
        public Image image { get => m_TargetGraphic as Image; set => m_TargetGraphic = value; }

        public bool interactable
        {
            get => m_Interactable;
            set
            {
                if (m_Interactable == value) return;
                m_Interactable = value;
                if (!m_Interactable && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                    EventSystem.current.SetSelectedGameObject(null);
                DoStateTransition(currentSelectionState, false);
            }
        }

        protected override void Awake() { if (m_TargetGraphic == null) m_TargetGraphic = GetComponent<Graphic>(); }
        protected override void OnEnable()
        {
            if (!s_Selectables.Contains(this)) s_Selectables.Add(this);
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject) hasSelection = true;
            isPointerDown = false;
            DoStateTransition(currentSelectionState, true);
        }
        /// <summary>
        /// On disable Unity resets the tint to plain white at once; this stub re-applies the
        /// current state instead, which for an interactable selectable is normalColor times
        /// colorMultiplier.
        /// </summary>
        protected override void OnDisable()
        {
            s_Selectables.Remove(this);
            isPointerInside = isPointerDown = hasSelection = false;
            DoStateTransition(currentSelectionState, true);
        }

        /// <summary>Interactable, and no CanvasGroup above it forbids interaction.</summary>
        public virtual bool IsInteractable()
        {
            if (!m_Interactable) return false;
            for (var t = transform; t != null; t = t.parent)
            {
                foreach (var group in t.GetComponents<CanvasGroup>())
                {
                    if (group.enabled && !group.interactable) return false;
                    if (group.enabled && group.ignoreParentGroups) return true;
                }
            }
            return true;
        }

        protected SelectionState currentSelectionState =>
            !IsInteractable() ? SelectionState.Disabled : isPointerDown ? SelectionState.Pressed : hasSelection ? SelectionState.Selected
            : isPointerInside ? SelectionState.Highlighted : SelectionState.Normal;

        protected virtual void DoStateTransition(SelectionState state, bool instant)
        {
            if (transition != Transition.ColorTint || m_TargetGraphic == null) return;
            var c = colors;
            var tint = state switch
            {
                SelectionState.Highlighted => c.highlightedColor, SelectionState.Pressed => c.pressedColor,
                SelectionState.Selected => c.selectedColor, SelectionState.Disabled => c.disabledColor, _ => c.normalColor
            };
            m_TargetGraphic.CrossFadeColor(tint * c.colorMultiplier, instant ? 0f : c.fadeDuration, true, true);
        }

        public virtual void Select()
        {
            if (EventSystem.current == null || EventSystem.current.alreadySelecting) return;
            EventSystem.current.SetSelectedGameObject(gameObject);
        }

        /// <summary>The best selectable in a world direction, scored as Unity does: nearest along the direction.</summary>
        public Selectable FindSelectable(Vector3 dir)
        {
            dir = dir.normalized;
            Vector3 pos = transform.position;
            Selectable best = null;
            float bestScore = Mathf.NegativeInfinity;
            // Distances run between transform pivots here, whereas Unity measures from this
            // selectable's rect edge toward each candidate's rect centre, so large or offset rects
            // can pick another target.
            foreach (var sel in s_Selectables)
            {
                if (sel == this || sel == null || !sel.IsInteractable() || sel.navigation.mode == Navigation.Mode.None) continue;
                Vector3 v = sel.transform.position - pos;
                float dot = Vector3.Dot(dir, v);
                if (dot <= 0f) continue;
                float score = dot / v.sqrMagnitude;
                if (score > bestScore) { bestScore = score; best = sel; }
            }
            return best;
        }

        private Selectable FindOn(Navigation.Mode axis, Vector3 dir, System.Func<Navigation, Selectable> explicitTarget)
        {
            var nav = navigation;
            if (nav.mode == Navigation.Mode.Explicit) return explicitTarget(nav);
            return (nav.mode & axis) != 0 ? FindSelectable(transform.rotation * dir) : null;
        }

        public virtual Selectable FindSelectableOnLeft() => FindOn(Navigation.Mode.Horizontal, Vector3.left, n => n.selectOnLeft);
        public virtual Selectable FindSelectableOnRight() => FindOn(Navigation.Mode.Horizontal, Vector3.right, n => n.selectOnRight);
        public virtual Selectable FindSelectableOnUp() => FindOn(Navigation.Mode.Vertical, Vector3.up, n => n.selectOnUp);
        public virtual Selectable FindSelectableOnDown() => FindOn(Navigation.Mode.Vertical, Vector3.down, n => n.selectOnDown);

        public virtual void OnMove(AxisEventData eventData)
        {
            Selectable target = eventData.moveDir switch
            {
                MoveDirection.Right => FindSelectableOnRight(), MoveDirection.Up => FindSelectableOnUp(),
                MoveDirection.Left => FindSelectableOnLeft(), MoveDirection.Down => FindSelectableOnDown(), _ => null
            };
            if (target != null && target.IsActive()) eventData.selectedObject = target.gameObject;
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            isPointerDown = true;
            DoStateTransition(currentSelectionState, false);
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            isPointerDown = false;
            DoStateTransition(currentSelectionState, false);
        }

        public virtual void OnPointerEnter(PointerEventData eventData) { isPointerInside = true; DoStateTransition(currentSelectionState, false); }
        public virtual void OnPointerExit(PointerEventData eventData) { isPointerInside = false; DoStateTransition(currentSelectionState, false); }
        public virtual void OnSelect(BaseEventData eventData) { hasSelection = true; DoStateTransition(currentSelectionState, false); }
        public virtual void OnDeselect(BaseEventData eventData) { hasSelection = false; DoStateTransition(currentSelectionState, false); }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [System.Serializable] public class ButtonClickedEvent : UnityEvent { }

        [SerializeField] private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        private void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            m_OnClick.Invoke();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            Press();
        }

        /// <summary>
        /// Unity also shows the pressed tint on submit and fades it back; here submit only invokes
        /// onClick and the tint does not change.
        /// </summary>
        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [System.Serializable] public class ToggleEvent : UnityEvent<bool> { }

        [SerializeField] private bool m_IsOn;
        public ToggleEvent onValueChanged = new ToggleEvent();
        public Graphic graphic;

        public bool isOn { get => m_IsOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        private void Set(bool value, bool sendCallback)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            // The alpha always snaps here and there is no toggle group, whereas Unity fades it
            // over 0.1 seconds under the Fade transition and lets a group turn other toggles off.
            if (graphic != null) graphic.CrossFadeAlpha(m_IsOn ? 1f : 0f, 0f, true);
            if (sendCallback) onValueChanged.Invoke(m_IsOn);
        }

        private void InternalToggle() { if (IsActive() && IsInteractable()) isOn = !isOn; }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) InternalToggle(); }
        public virtual void OnSubmit(BaseEventData eventData) => InternalToggle();
    }

    /// <summary>
    /// Pointer presses and drags never change the value in this stub, unlike Unity's slider, which
    /// sets it from the pointer's position along its handle or fill area.
    /// </summary>
    public class Slider : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        [System.Serializable] public class SliderEvent : UnityEvent<float> { }

        [SerializeField] private float m_MinValue, m_MaxValue = 1f, m_Value;
        [SerializeField] private bool m_WholeNumbers;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public Direction direction { get; set; }

        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value, true); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value, true); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { m_WholeNumbers = value; Set(m_Value, true); } }
        public virtual float value { get => m_WholeNumbers ? Mathf.Round(m_Value) : m_Value; set => Set(value, true); }
        public float normalizedValue
        {
            get => Mathf.Approximately(minValue, maxValue) ? 0f : Mathf.InverseLerp(minValue, maxValue, value);
            set => this.value = Mathf.Lerp(minValue, maxValue, value);
        }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        private float ClampValue(float input)
        {
            float v = Mathf.Clamp(input, minValue, maxValue);
            return m_WholeNumbers ? Mathf.Round(v) : v;
        }

        protected virtual void Set(float input, bool sendCallback)
        {
            float newValue = ClampValue(input);
            if (m_Value == newValue) return;
            m_Value = newValue;
            if (sendCallback) onValueChanged.Invoke(newValue);
        }

        private float stepSize => m_WholeNumbers ? 1f : (maxValue - minValue) * 0.1f;
        private bool horizontalAxis => direction == Direction.LeftToRight || direction == Direction.RightToLeft;
        private bool reverse => direction == Direction.RightToLeft || direction == Direction.TopToBottom;

        /// <summary>Moves by a step along its own axis, and navigates away along the other, as Unity's slider.</summary>
        public override void OnMove(AxisEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) { base.OnMove(eventData); return; }
            bool alongAxis = horizontalAxis ? eventData.moveDir is MoveDirection.Left or MoveDirection.Right : eventData.moveDir is MoveDirection.Up or MoveDirection.Down;
            // This stub always steps along its axis unless the mode is Explicit, then always
            // navigates; Unity steps only when no selectable is found that way, so it can navigate
            // in Horizontal or Vertical mode and step in Explicit mode with no target.
            if (!alongAxis || navigation.mode == Navigation.Mode.Explicit) { base.OnMove(eventData); return; }
            bool increase = eventData.moveDir is MoveDirection.Right or MoveDirection.Up;
            Set(value + ((increase ^ reverse) ? stepSize : -stepSize), true);
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        [System.Serializable] public class ScrollEvent : UnityEvent<float> { }

        /// <summary>
        /// No numberOfSteps exists here, so the value is never snapped and a move always steps by
        /// 0.1, as Unity does only with fewer than two steps; pointer drags leave the value alone.
        /// </summary>
        [SerializeField] private float m_Value, m_Size = 0.2f;
        public Direction direction { get; set; }
        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();
        public float size { get => m_Size; set => m_Size = Mathf.Clamp01(value); }
        public float value { get => m_Value; set => Set(value, true); }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool sendCallback)
        {
            float old = m_Value;
            m_Value = Mathf.Clamp01(input);
            if (old == value) return;
            if (sendCallback) onValueChanged.Invoke(value);
        }

        private bool horizontalAxis => direction == Direction.LeftToRight || direction == Direction.RightToLeft;
        private bool reverse => direction == Direction.RightToLeft || direction == Direction.TopToBottom;

        public override void OnMove(AxisEventData eventData)
        {
            bool alongAxis = horizontalAxis ? eventData.moveDir is MoveDirection.Left or MoveDirection.Right : eventData.moveDir is MoveDirection.Up or MoveDirection.Down;
            if (!IsActive() || !IsInteractable() || !alongAxis || navigation.mode == Navigation.Mode.Explicit) { base.OnMove(eventData); return; }
            bool increase = eventData.moveDir is MoveDirection.Right or MoveDirection.Up;
            Set(Mathf.Clamp01(m_Value + ((increase ^ reverse) ? 0.1f : -0.1f)), true);
        }
    }

    /// <summary>
    /// Velocity, inertia and elasticity are kept but never applied, and scrollbars are only
    /// updated, never listened to, whereas Unity's scroll rect glides, springs back and scrolls
    /// when a scrollbar is moved.
    /// </summary>
    public class ScrollRect : UIBehaviour, IScrollHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        [System.Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }

        public RectTransform content { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float elasticity { get; set; } = 0.1f;
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar horizontalScrollbar { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
        public Vector2 velocity { get; set; }
        [SerializeField] private RectTransform m_Viewport;
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        public RectTransform viewRect => m_Viewport != null ? m_Viewport : transform as RectTransform;
        private Vector2 prevPosition = new Vector2(float.NaN, float.NaN);

        // Bounds of the content and of the view, in the view's local space.
        private void Bounds(int axis, out float viewMin, out float viewSize, out float contentMin, out float contentSize)
        {
            Rect view = viewRect != null ? viewRect.rect : default;
            viewMin = axis == 0 ? view.xMin : view.yMin;
            viewSize = axis == 0 ? view.width : view.height;
            if (content == null) { contentMin = viewMin; contentSize = viewSize; return; }
            Rect c = content.rect;
            Vector3 local = viewRect != null ? viewRect.InverseTransformPoint(content.position) : content.localPosition;
            Vector3 scale = content.localScale;
            contentMin = axis == 0 ? local.x + c.xMin * scale.x : local.y + c.yMin * scale.y;
            contentSize = axis == 0 ? c.width * scale.x : c.height * scale.y;
        }

        private float GetNormalized(int axis)
        {
            Bounds(axis, out float viewMin, out float viewSize, out float contentMin, out float contentSize);
            if (contentSize <= viewSize || Mathf.Approximately(contentSize, viewSize)) return viewMin > contentMin ? 1f : 0f;
            return (viewMin - contentMin) / (contentSize - viewSize);
        }

        private void SetNormalized(float value, int axis)
        {
            if (content == null) return;
            Bounds(axis, out float viewMin, out float viewSize, out float contentMin, out float contentSize);
            float hidden = contentSize - viewSize;
            float offset = viewMin - value * hidden - contentMin;
            Vector3 p = content.localPosition;
            float scale = content.parent != null ? (axis == 0 ? content.parent.lossyScale.x : content.parent.lossyScale.y) : 1f;
            float localOffset = viewRect != null && content.parent != viewRect && scale != 0f ? offset * (axis == 0 ? viewRect.lossyScale.x : viewRect.lossyScale.y) / scale : offset;
            if (axis == 0) p.x += localOffset; else p.y += localOffset;
            if (Mathf.Abs(localOffset) > 0.01f) content.localPosition = p;
            var v = velocity; if (axis == 0) v.x = 0f; else v.y = 0f; velocity = v;
        }

        public float horizontalNormalizedPosition { get => GetNormalized(0); set => SetNormalized(value, 0); }
        public float verticalNormalizedPosition { get => GetNormalized(1); set => SetNormalized(value, 1); }
        public Vector2 normalizedPosition
        {
            get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);
            set { SetNormalized(value.x, 0); SetNormalized(value.y, 1); }
        }

        public virtual void StopMovement() => velocity = Vector2.zero;

        /// <summary>Scrolls the content by the wheel's delta, clamped to its bounds when the movement is Clamped.</summary>
        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || content == null) return;
            Vector2 delta = data.scrollDelta;
            delta.y *= -1f;
            if (vertical && !horizontal) { if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x; delta.x = 0f; }
            if (horizontal && !vertical) { if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y; delta.y = 0f; }
            content.anchoredPosition += delta * scrollSensitivity;
            // Elastic is clamped at once here, as Clamped is, while Unity clamps only Clamped and
            // lets Elastic overshoot and spring back in LateUpdate.
            if (movementType != MovementType.Unrestricted)
            {
                if (horizontal) SetNormalized(Mathf.Clamp01(horizontalNormalizedPosition), 0);
                if (vertical) SetNormalized(Mathf.Clamp01(verticalNormalizedPosition), 1);
            }
        }

        public virtual void OnBeginDrag(PointerEventData eventData) { }
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || content == null) return;
            Vector2 d = eventData.delta;
            if (!horizontal) d.x = 0f;
            if (!vertical) d.y = 0f;
            // The raw screen delta is added without the canvas scale and never clamped, unlike
            // Unity, which follows the pointer in the view's local space and applies the movement
            // type.
            content.anchoredPosition += d;
        }
        public virtual void OnEndDrag(PointerEventData eventData) { }

        /// <summary>Reports a change of position once a frame, after the frame's updates, as Unity's scroll rect.</summary>
        protected virtual void LateUpdate()
        {
            if (content == null) return;
            Vector2 now = normalizedPosition;
            if (now != prevPosition)
            {
                bool first = float.IsNaN(prevPosition.x);
                prevPosition = now;
                if (horizontalScrollbar != null) horizontalScrollbar.SetValueWithoutNotify(now.x);
                if (verticalScrollbar != null) verticalScrollbar.SetValueWithoutNotify(now.y);
                if (!first) onValueChanged.Invoke(now);
            }
        }
    }
}
