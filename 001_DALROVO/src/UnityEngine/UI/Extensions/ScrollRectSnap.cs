/*
 * Keeps the selected UI element inside a ScrollRect's viewport during keyboard or gamepad
 * navigation. On enable, a coroutine rebuilds the layout and jumps straight to the current
 * selection. Update watches for selection changes and only follows a change made while a direction
 * key, d-pad or stick is held. Mouse wheel input or OnScroll drops the target and cancels any
 * animation, and the wheel path also blocks following for 0.3 seconds. ScrollRectToSelection
 * validates references and dispatches per axis. Each axis measures how far the element lies
 * outside a padded safe zone, then either sets anchoredPosition at once or eases it over
 * snapDuration with SmoothStep in unscaled time. The target stays set until scrolling clears it,
 * so the correction is re-evaluated every frame.
 */
namespace UnityEngine.UI.Extensions
{
    using UnityEngine.EventSystems;
    using UnityEngine.InputSystem;

    /// <summary>
    ///     优化参考 EnhancedScroller，自动滚动到选中对象并对齐视口中心。
    ///     可以是垂直或水平，同时支持两者。
    /// </summary>
    [RequireComponent(typeof(ScrollRect))]
    [AddComponentMenu("UI/Extensions/ScrollRectSnap")]
    public class ScrollRectSnap : MonoBehaviour, IScrollHandler
    {
        /// <summary>
        /// DebugOnce returns immediately unless this is set.
        /// </summary>
        [Header("[ Debug ]")]
        [SerializeField] private bool debugSnap;
        [SerializeField] private bool debugVerbose;
        /// <summary>
        /// Element currently being kept in view; null means nothing is followed.
        /// </summary>
        protected RectTransform CurrentTargetRectTransform;
        /// <summary>
        /// Progress grows by unscaledDeltaTime / snapDuration each frame, so 0.15 s finishes in
        /// about 9 frames at 60 fps.
        /// </summary>
        [Header("[ Snapping Motion ]")] [Tooltip("吸附时间（秒），不管距离多远都用这个时间完成")] [SerializeField]
        private float snapDuration = 0.15f;
        // Lerp动画状态
        private float _lerpStartY;
        private float _lerpTargetY;
        private float _lerpProgressY;
        private float _lerpStartX;
        private float _lerpTargetX;
        private float _lerpProgressX;
        private bool _isLerpingY;
        private bool _isLerpingX;

        /// <summary>
        /// Safe margin inside the top and bottom viewport edges; an element already inside it
        /// causes no scrolling.
        /// </summary>
        [Header("[ Padding ]")]
        [Tooltip("垂直边距。注意：不要超过元素高度的一半，否则相邻元素会互相争抢导致抖动")]
        [SerializeField]
        private float yPadding = 50f;

        [Tooltip("水平边距。注意：不要超过元素宽度的一半，否则相邻元素会互相争抢导致抖动")] [SerializeField]
        private float xPadding = 50f;

        /// <summary>
        /// Seconds of unscaled time after wheel input during which navigation detection and
        /// selection following are skipped.
        /// </summary>
        private float _scrollWheelCooldown;
        /// <summary>
        /// Last target and reason passed through DebugOnce, used to suppress repeats.
        /// </summary>
        private GameObject _lastDebugTarget;
        private string _lastDebugReason;

        /// <summary>
        /// The ScrollRect's content, whose anchoredPosition is what gets moved.
        /// </summary>
        protected RectTransform LayoutListGroup => TargetScrollRect == null ? null : TargetScrollRect.content;

        protected RectTransform ScrollWindow { get; set; }

        protected ScrollRect TargetScrollRect { get; set; }

        protected GameObject LastCheckedGameObject { get; set; }

        protected GameObject CurrentSelectedGameObject => EventSystem.current.currentSelectedGameObject;

        /// <summary>
        /// 定义允许的滚动方向
        /// </summary>
        protected enum ScrollType
        {
            VERTICAL,
            HORIZONTAL,
            BOTH
        }

        /// <summary>
        /// Halves scroll sensitivity, and leaves each scrollbar interactable only when its axis can
        /// scroll.
        /// </summary>
        protected virtual void Awake()
        {
            TargetScrollRect = GetComponent<ScrollRect>();
            if (TargetScrollRect)
            {
                ResolveScrollWindow();

                TargetScrollRect.scrollSensitivity = 0.5f;

                if (TargetScrollRect.verticalScrollbar)
                {
                    TargetScrollRect.verticalScrollbar.interactable = TargetScrollRect.vertical;
                }

                if (TargetScrollRect.horizontalScrollbar)
                {
                    TargetScrollRect.horizontalScrollbar.interactable = TargetScrollRect.horizontal;
                }
            }
        }

        /// <summary>
        /// Re-resolves the viewport in case it changed, then snaps to whatever is selected when the
        /// window reopens.
        /// </summary>
        protected virtual void OnEnable()
        {
            ResolveScrollWindow();
            ForceSnapToCurrentSelection();
        }

        /// <summary>
        /// 窗口重新打开时调用，强制将滚动位置吸附到当前选中元素。
        /// 等待布局重建完成后才执行滚动，避免因布局未更新导致累积错误偏移。
        /// </summary>
        public void ForceSnapToCurrentSelection()
        {
            // Stops every coroutine on this component, so only the latest snap request runs.
            StopAllCoroutines();
            StartCoroutine(SnapImmediateRoutine());
        }

        private System.Collections.IEnumerator SnapImmediateRoutine()
        {
            // 强制 Canvas 立即刷新
            Canvas.ForceUpdateCanvases();

            // 如果有 ContentSizeFitter，先强制重建布局
            if (LayoutListGroup.GetComponent<UnityEngine.UI.ContentSizeFitter>() != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(LayoutListGroup);
            }

            // 等待一帧确保布局完全更新
            yield return new WaitForEndOfFrame();

            // 再次重建以确保（双重保险）
            LayoutRebuilder.ForceRebuildLayoutImmediate(LayoutListGroup);

            // 滚动到当前选中对象
            if (CurrentSelectedGameObject != null && IsChildOfLayoutGroup(CurrentSelectedGameObject.transform))
            {
                // Recording the selection here keeps Update from treating it as a new selection on
                // the next frame.
                LastCheckedGameObject   = CurrentSelectedGameObject;
                CurrentTargetRectTransform = CurrentSelectedGameObject.GetComponent<RectTransform>();
                ScrollRectToSelection(immediate: true);
            }
        }

        protected virtual void Update()
        {
            // Counts down in unscaled time, so the cooldown still expires while timeScale is zero.
            if (_scrollWheelCooldown > 0f)
            {
                _scrollWheelCooldown -= Time.unscaledDeltaTime;
            }

            var mouse = Mouse.current; // 从 InputSystem 读取鼠标滚轮输入
            // A wheel or touchpad reading above 0.1 counts as manual scrolling.
            if (mouse != null && Mathf.Abs(mouse.scroll.ReadValue().y) > 0.1f)
            {
                // Manual scrolling wins: the followed element and both animations are cancelled.
                CurrentTargetRectTransform = null;
                _isLerpingY = false;
                _isLerpingX = false;
                _scrollWheelCooldown = 0.3f;     // 鼠标滚轮后冷却 0.3s，防止触控板连续产生的假事件被误认为键盘按键
                return;
            }

            // While cooling down, even the selection-change check is skipped; a change made
            // meanwhile is handled once the cooldown ends.
            if (_scrollWheelCooldown > 0f) return;

            bool keyPressed = false;
            var keyboard = Keyboard.current;
            var gamepad = Gamepad.current;

            // isPressed means held, not just pressed this frame, so a selection change during a
            // held arrow or WASD key counts as navigation.
            if (keyboard != null)
            {
                keyPressed = keyboard.upArrowKey.isPressed || keyboard.downArrowKey.isPressed ||
                             keyboard.leftArrowKey.isPressed || keyboard.rightArrowKey.isPressed ||
                             keyboard.wKey.isPressed || keyboard.sKey.isPressed ||
                             keyboard.aKey.isPressed || keyboard.dKey.isPressed;
            }

            // 手柄方向键/摇杆也算键盘导航
            if (!keyPressed && gamepad != null)
            {
                // 去抖：只算真正的摇杆推动（超过死区）或方向键按下，不算轻微回中抖动
                keyPressed = gamepad.dpad.up.isPressed || gamepad.dpad.down.isPressed ||
                             gamepad.dpad.left.isPressed || gamepad.dpad.right.isPressed ||
                             Mathf.Abs(gamepad.leftStick.ReadValue().y) > 0.5f ||
                             Mathf.Abs(gamepad.leftStick.ReadValue().x) > 0.5f;
            }

            // A selection change without navigation input held, such as a pointer click, clears
            // the target instead of scrolling to it.
            if (CurrentSelectedGameObject != LastCheckedGameObject)
            {
                LastCheckedGameObject = CurrentSelectedGameObject;
                CurrentTargetRectTransform =
                    keyPressed && CurrentSelectedGameObject != null
                        ? CurrentSelectedGameObject.GetComponent<RectTransform>()
                        : null;
            }

            // 如果没有新的目标但滚动还在进行中，继续插值
            if (CurrentTargetRectTransform != null)
            {
                // Runs every frame while a target is set; each axis stops animating once its delta
                // drops below one unit.
                ScrollRectToSelection(immediate: false);
            }
        }

        /// <summary>
        /// Recursive walk up the parents; true for a descendant at any depth, false once the root
        /// is passed.
        /// </summary>
        private bool IsChildOfLayoutGroup(Transform child)
        {
            if (child == null) return false;
            var parent = child.parent;
            return parent == LayoutListGroup.transform || IsChildOfLayoutGroup(parent);
        }

        private void ScrollRectToSelection(bool immediate = false)
        {
            // Any missing reference aborts silently, apart from the optional debug record.
            if (TargetScrollRect == null || LayoutListGroup == null || ScrollWindow == null)
            {
                DebugOnce(CurrentSelectedGameObject, "Missing ScrollRect refs");
                return;
            }

            var selection = CurrentTargetRectTransform;
            if (selection == null || !IsChildOfLayoutGroup(selection))
            {
                DebugOnce(CurrentSelectedGameObject, "Selection invalid or not under content");
                return;
            }

            // Neither axis can scroll, so there is nothing to move.
            if (!TargetScrollRect.vertical && !TargetScrollRect.horizontal)
            {
                DebugOnce(CurrentSelectedGameObject, "ScrollRect has both axes disabled");
                return;
            }

            switch (GetEffectiveScrollDirection())
            {
                case ScrollType.VERTICAL:
                    UpdateVerticalScrollPosition(selection, immediate);
                    break;

                case ScrollType.HORIZONTAL:
                    UpdateHorizontalScrollPosition(selection, immediate);
                    break;

                case ScrollType.BOTH:
                    UpdateVerticalScrollPosition(selection, immediate);
                    UpdateHorizontalScrollPosition(selection, immediate);
                    break;
            }
        }

        /// <summary>
        /// Treats y = 0 as the viewport's top edge and -viewportH as its bottom, and content
        /// anchoredPosition.y grows as the list scrolls down.
        /// </summary>
        private void UpdateVerticalScrollPosition(RectTransform selection, bool immediate)
        {
            // 内容总高度
            float contentH = LayoutListGroup.rect.height;
            // 视口高度
            float viewportH = ScrollWindow.rect.height;
            // 可滚动范围
            float maxScroll = contentH - viewportH;

            // Content that fits inside the viewport has nothing to scroll.
            if (maxScroll <= 0)
            {
                DebugOnce(selection.gameObject, $"Vertical scroll disabled: contentH={contentH:F2} viewH={viewportH:F2} childCount={LayoutListGroup.childCount}");
                return;
            }

            // 获取选中元素相对于 Content 的精确位置（不受 Canvas 影响）
            var childLocalPos = LayoutListGroup.InverseTransformPoint(selection.TransformPoint(selection.rect.center));
            // Half height turns the element's centre into top and bottom edges.
            float elemHalfH = selection.rect.height / 2f;

            // 元素在 Content 局部坐标系中的上/下边界（Y 向上为正）
            float contentLocalTop = childLocalPos.y + elemHalfH;
            float contentLocalBottom = childLocalPos.y - elemHalfH;

            // 元素在 Viewport 坐标系中的上/下边界（加上当前 anchoredPosition）
            float currentScroll = LayoutListGroup.anchoredPosition.y;
            float viewportTop = contentLocalTop + currentScroll;
            float viewportBottom = contentLocalBottom + currentScroll;

            // 计算位置偏移量：只要元素在安全区内就不移动
            float positionDelta = 0f;
            // With viewportH 400 and yPadding 50 the safe zone is -50 to -350; a top edge at -20
            // gives delta 30, and a bottom edge at -500 gives delta -150, so the target becomes
            // currentScroll + 150.
            if (viewportTop > -yPadding)
            {
                positionDelta = viewportTop - (-yPadding);
            }
            else if (viewportBottom < -viewportH + yPadding)
            {
                positionDelta = viewportBottom - (-viewportH + yPadding);
            }

            // 阈值：差距小于 1 单位时不动
            if (!immediate && Mathf.Abs(positionDelta) < 1f)
            {
                // Zeroes velocity only for a purely vertical ScrollRect, so in two-axis mode
                // horizontal inertia is left alone.
                _isLerpingY = false;
                if (TargetScrollRect.vertical && !TargetScrollRect.horizontal)
                {
                    TargetScrollRect.velocity = Vector2.zero;
                }
                return;
            }

            // 目标位置 = 当前位置 - delta，直接减即可
            float rawTarget = currentScroll - positionDelta;
            // Keeps the target inside 0..maxScroll; a delta of 30 at scroll 0 gives -30, clamped
            // to 0.
            float clampedTarget = Mathf.Clamp(rawTarget, 0f, maxScroll);

            // The immediate path is used by the reopen coroutine: jump, cancel easing and kill
            // inertia.
            if (immediate)
            {
                var anchoredPosition = LayoutListGroup.anchoredPosition;
                anchoredPosition.y = clampedTarget;
                LayoutListGroup.anchoredPosition = anchoredPosition;
                _isLerpingY = false;
                TargetScrollRect.velocity = Vector2.zero;
                return;
            }

            // Restarts only when the goal moves by more than one unit, so a stable target keeps
            // its original start and easing curve.
            if (!_isLerpingY || Mathf.Abs(_lerpTargetY - clampedTarget) > 1f)
            {
                _lerpStartY = currentScroll;
                _lerpTargetY = clampedTarget;
                _lerpProgressY = 0f;
                _isLerpingY = true;
            }

            // Unscaled time keeps snapping working while the game is paused.
            _lerpProgressY += Time.unscaledDeltaTime / snapDuration;
            _lerpProgressY = Mathf.Clamp01(_lerpProgressY);
            {
                // SmoothStep eases in and out between the captured start and the target.
                var t = Mathf.SmoothStep(0f, 1f, _lerpProgressY);
                var value = Mathf.Lerp(_lerpStartY, _lerpTargetY, t);
                var anchoredPosition = LayoutListGroup.anchoredPosition;
                anchoredPosition.y = value;
                LayoutListGroup.anchoredPosition = anchoredPosition;
                // Kills ScrollRect inertia so it does not fight the scripted position.
                TargetScrollRect.StopMovement();

                // Animation finished; the next frame re-measures and stops once the delta is below
                // one unit.
                if (_lerpProgressY >= 1f)
                {
                    _isLerpingY = false;
                    if (TargetScrollRect.vertical && !TargetScrollRect.horizontal)
                    {
                        TargetScrollRect.velocity = Vector2.zero;
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors the vertical logic with x = 0 as the viewport's left edge and viewportW as its
        /// right edge.
        /// </summary>
        private void UpdateHorizontalScrollPosition(RectTransform selection, bool immediate)
        {
            float contentW = LayoutListGroup.rect.width;
            float viewportW = ScrollWindow.rect.width;
            float maxScroll = contentW - viewportW;

            if (maxScroll <= 0)
            {
                DebugOnce(selection.gameObject, $"Horizontal scroll disabled: contentW={contentW:F2} viewW={viewportW:F2} childCount={LayoutListGroup.childCount}");
                return;
            }

            var childLocalPos = LayoutListGroup.InverseTransformPoint(selection.TransformPoint(selection.rect.center));
            float elemHalfW = selection.rect.width / 2f;
            float contentLocalLeft = childLocalPos.x - elemHalfW;
            float contentLocalRight = childLocalPos.x + elemHalfW;

            float currentScroll = LayoutListGroup.anchoredPosition.x;
            float viewportLeft = contentLocalLeft + currentScroll;
            float viewportRight = contentLocalRight + currentScroll;

            float positionDelta = 0f;
            // With viewportW 600 and xPadding 50 the safe zone is 50..550; a right edge at 700
            // gives delta 150, moving content 150 units left.
            if (viewportLeft < xPadding)
            {
                positionDelta = viewportLeft - xPadding;
            }
            else if (viewportRight > viewportW - xPadding)
            {
                positionDelta = viewportRight - (viewportW - xPadding);
            }

            // 阈值：差距小于 1 单位时不动
            if (!immediate && Mathf.Abs(positionDelta) < 1f)
            {
                _isLerpingX = false;
                if (TargetScrollRect.horizontal && !TargetScrollRect.vertical)
                {
                    TargetScrollRect.velocity = Vector2.zero;
                }
                return;
            }

            // 目标位置 = 当前位置 - delta，横轴范围 [-maxScroll, 0]
            float rawTarget = currentScroll - positionDelta;
            // Horizontal content scrolls through negative x, so the valid range is -maxScroll..0.
            float clampedTarget = Mathf.Clamp(rawTarget, -maxScroll, 0f);

            if (immediate)
            {
                var anchoredPosition = LayoutListGroup.anchoredPosition;
                anchoredPosition.x = clampedTarget;
                LayoutListGroup.anchoredPosition = anchoredPosition;
                _isLerpingX = false;
                TargetScrollRect.velocity = Vector2.zero;
                return;
            }

            // Same restart rule as the vertical axis.
            if (!_isLerpingX || Mathf.Abs(_lerpTargetX - clampedTarget) > 1f)
            {
                _lerpStartX = currentScroll;
                _lerpTargetX = clampedTarget;
                _lerpProgressX = 0f;
                _isLerpingX = true;
            }

            // Same unscaled easing step as the vertical axis, driven by its own progress value.
            _lerpProgressX += Time.unscaledDeltaTime / snapDuration;
            _lerpProgressX = Mathf.Clamp01(_lerpProgressX);
            {
                var t = Mathf.SmoothStep(0f, 1f, _lerpProgressX);
                var value = Mathf.Lerp(_lerpStartX, _lerpTargetX, t);
                var anchoredPosition = LayoutListGroup.anchoredPosition;
                anchoredPosition.x = value;
                LayoutListGroup.anchoredPosition = anchoredPosition;
                TargetScrollRect.StopMovement();

                if (_lerpProgressX >= 1f)
                {
                    _isLerpingX = false;
                    if (TargetScrollRect.horizontal && !TargetScrollRect.vertical)
                    {
                        TargetScrollRect.velocity = Vector2.zero;
                    }
                }
            }
        }

        /// <summary>
        /// 获取滚轮滚动的有效方向（优先使用用户配置的方向）
        /// </summary>
        private ScrollType GetEffectiveScrollDirection()
        {
            // Maps the ScrollRect's axis flags onto a ScrollType; both flags set means both axes
            // are corrected.
            bool vertical = TargetScrollRect.vertical;
            bool horizontal = TargetScrollRect.horizontal;

            if (vertical && horizontal)
                return ScrollType.BOTH;
            if (vertical)
                return ScrollType.VERTICAL;
            if (horizontal)
                return ScrollType.HORIZONTAL;

            // 都没有启用时默认允许双方向
            return ScrollType.BOTH;
        }

        /// <summary>
        /// Prefers the configured viewport, falling back to the ScrollRect's own RectTransform.
        /// </summary>
        private void ResolveScrollWindow()
        {
            if (!TargetScrollRect)
            {
                ScrollWindow = null;
                return;
            }

            ScrollWindow = TargetScrollRect.viewport
                ? TargetScrollRect.viewport
                : TargetScrollRect.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Pointer scroll events from the EventSystem cancel following like the wheel path in
        /// Update, but start no cooldown.
        /// </summary>
        public void OnScroll(PointerEventData eventData)
        {
            CurrentTargetRectTransform = null;
            _isLerpingY = false;
            _isLerpingX = false;
        }

        /// <summary>
        /// Only remembers the last target and reason, skipping a call that repeats the same pair.
        /// </summary>
        private void DebugOnce(GameObject target, string reason)
        {
            if (!debugSnap)
            {
                return;
            }
            if (target == _lastDebugTarget && reason == _lastDebugReason)
            {
                return;
            }
            _lastDebugTarget = target;
            _lastDebugReason = reason;
        }
    }
}
