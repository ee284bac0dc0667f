/*
 * Drives the visual and haptic response of a virtual joystick. The input layer calls NotifyEngage
 * on press, NotifyOrigin as the touch moves, NotifyDirection each frame with the dead-zoned
 * direction, and NotifyRelease on lift. Awake fills unassigned references from this object, the
 * joystick's handle, or children named FloatingRing and DirTick0..7. All alpha for handle, ring
 * and floating ring passes through ApplyAlphaInstant, which records currentAlpha so later fades
 * start from it. Each animation is a tween held in a field and killed before it is replaced; the
 * static ReduceJuiceGlobal flag swaps tweens for instant changes and mutes haptics.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace DALROVO.Mobile
{
    /// <summary>
    /// 虚拟摇杆「爽度」组件（纯视觉，挂载于摇杆控件根，Awake 自动取 VirtualJoystick；
    /// 环/手柄/方向 tick 均引用本控件下对应 Graphic）。
    ///
    /// 浮动模式：FloatingRing 子节点随手指出现/跟随，内含 8 向 DirTick
    /// （CCW：DirTick0=E,1=NE,…,7=SE），按当前方向淡入点亮；松手回落中心。
    /// 原地模式：保留原 ring 行为。
    ///
    /// 按下淡入 / 松手淡出；推向下方给 Medium 触觉，换向给 Light 触觉（去抖）。
    /// 静态门控 ReduceJuiceGlobal 为 true 时关闭动效与触觉，直接切换状态。
    /// </summary>
    [DisallowMultipleComponent]
    public class VirtualJoystickJuice : MonoBehaviour
    {
        /// <summary>
        /// 全局减少动效开关：为 true 时不进入 tween，不触发触觉。
        /// </summary>
        public static bool ReduceJuiceGlobal;

        /// <summary>
        /// If left empty, Awake takes this from the same GameObject, and handle then falls back to
        /// joystick.Handle.
        /// </summary>
        [SerializeField] private VirtualJoystick joystick;
        [SerializeField] private Graphic ringGraphic;      // background 环/卡底（ThinStroke）
        [SerializeField] private RectTransform handle;     // Knob
        [SerializeField] private Graphic handleGraphic;    // Handle

        /// <summary>浮动环（摇杆子节点）RectTransform；随手指出现/跟随</summary>
        [Header("浮动环（独立子物体，随手指出现/跟随；绝不动 background）")]
        [SerializeField] private RectTransform floatingRing;
        [SerializeField] private Graphic floatingRingGraphic;

        /// <summary>环绕浮动环的 8 个方向 tick（元素顺序 = DirTick0..7 = CCW 0=E..7=SE，与 DirToTickIndex 对齐）</summary>
        [Header("8 向方向 tick（环绕 FloatingRing 的 DirTick0..7，CCW 0=E..7=SE；离散 8 向点亮）")]
        [SerializeField] private Graphic[] directionTicks;

        /// <summary>
        /// Written to ringGraphic only while the floating ring is in use, so the home ring stays
        /// faintly visible; under ReduceJuiceGlobal 0 is written instead.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float homeGhostAlpha = 0.35f;
        /// <summary>
        /// Starting scale of the floating ring on press; it grows to 1 over engageFadeIn, e.g. 0.92
        /// to 1 in 0.06 s.
        /// </summary>
        [SerializeField, Range(0.5f, 1f)] private float appearScaleFrom = 0.92f;
        [SerializeField] private float floatingReturnTime = 0.15f;

        /// <summary>
        /// Idle alpha applies only to the in-place joystick with ReduceJuiceGlobal off; floating
        /// idle is 0 and reduced in-place idle is 1, as ResolveIdleAlpha decides.
        /// </summary>
        [SerializeField, Range(0f, 1f), Header("不透明度（× 玩家不透明度）")]
        private float idleAlpha = 0.35f;
        [SerializeField, Range(0f, 1f)] private float engagedAlpha = 0.8f;
        [SerializeField] private float engageFadeIn = 0.06f;
        [SerializeField] private float disengageFadeOut = 0.15f;

        [SerializeField, Range(0f, 1f)] private float tickActiveAlpha = 0.9f;
        [SerializeField] private float tickCrossfade = 0.07f;

        [SerializeField, Header("回中弹簧（仅视觉，输入已即时归零）")] private float handleReturnTime = 0.1f;
        [SerializeField] private Ease handleReturnEase = Ease.OutBack;

        /// <summary>
        /// Minimum unscaled seconds between Light haptics for direction changes; with 0.06, a
        /// second sector change 0.03 s after the last buzz stays silent.
        /// </summary>
        [SerializeField, Header("触觉去抖")] private float dirChangeHapticMinInterval = 0.06f;

        private Tween returnTween;          // Knob 回中（原有）
        private Tween floatingReturnTween;  // FloatingRing 回中
        private Tween floatingScaleTween;   // FloatingRing 外扩淡入
        private Tween alphaTween;
        /// <summary>
        /// Last alpha written by ApplyAlphaInstant; TweenAlpha starts from it, so a fade
        /// interrupted halfway continues from the visible value instead of jumping.
        /// </summary>
        private float currentAlpha;
        /// <summary>
        /// Previous direction, compared by sector (not raw vector) to detect a direction change.
        /// </summary>
        private Vector2 lastDir;
        private float lastDirHapticTime = float.NegativeInfinity;
        /// <summary>
        /// True while dir.y is below -0.5, so the Medium haptic fires once on entering the down
        /// zone, not every frame.
        /// </summary>
        private bool downCommitted;
        private bool floatingMode;          // NotifyEngage 时刷新（浮动 vs 原地）

        // 8 向离散 tick 状态
        private int currentTickIndex = -1; // 当前点亮扇区 0..7 / -1=无
        /// <summary>
        /// Parallel to directionTicks and sized from it in Awake; a slot returns to null when its
        /// tween is killed or completes.
        /// </summary>
        private Tween[] tickTweens;
        // CCW 顺序对应像素右上=+y：0=E,1=NE,2=N,3=NW,4=W,5=SW,6=S,7=SE

        private bool UseFloatingRing => floatingMode && floatingRingGraphic != null;

        /// <summary>
        /// floatingMode is still false here, so the alpha applied at the end is the in-place idle
        /// value until SetFloatingMode or NotifyEngage changes the mode.
        /// </summary>
        private void Awake()
        {
            if (joystick == null) joystick = GetComponent<VirtualJoystick>();
            if (ringGraphic == null) ringGraphic = GetComponent<Graphic>();
            if (handle == null && joystick != null) handle = joystick.Handle;
            if (handleGraphic == null && handle != null) handleGraphic = handle.GetComponent<Graphic>();

            // 浮动环：Inspector 引用优先，缺失时按名查找子节点。
            if (floatingRing == null)
            {
                var found = transform.Find("FloatingRing");
                if (found != null) floatingRing = found as RectTransform;
            }
            if (floatingRingGraphic == null && floatingRing != null)
                floatingRingGraphic = floatingRing.GetComponent<Graphic>();
            // 8 个方向 tick：CCW 0=E,1=NE,2=N,3=NW,4=W,5=SW,6=S,7=SE
            // 与 DirToTickIndex 对齐。
            if (directionTicks == null || directionTicks.Length == 0)
            {
                // Tick lookup by name runs only when a floating ring exists; a missing DirTick
                // child leaves a null slot that FadeTick and SetGraphicAlpha skip.
                if (floatingRing != null)
                {
                    directionTicks = new Graphic[8];
                    for (int i = 0; i < 8; i++)
                    {
                        var t = floatingRing.Find($"DirTick{i}");
                        if (t != null) directionTicks[i] = t.GetComponent<Graphic>();
                    }
                }
            }
            // Allocated to the same length so FadeTick and ResetTicksInstant index both arrays
            // with one index.
            if (directionTicks != null) tickTweens = new Tween[directionTicks.Length];

            ResetTicksInstant();
            ApplyAlphaInstant(ResolveIdleAlpha());
        }

        /// <summary>
        /// 设置浮动/原地模式，并立即复位浮动环、tick 与透明度。
        /// <para/>浮动模式下 <see cref="floatingRing"/> 随触点出现，<see cref="ringGraphic"/> 退化为家位影子。
        /// </summary>
        public void SetFloatingMode(bool floating)
        {
            floatingMode = floating;
            // The alpha tween is killed first so a running fade cannot overwrite the idle alpha
            // applied below; the knob's return tween is left running.
            KillAlpha();
            ResetFloatingRingTransform();
            ResetTicksInstant();
            ApplyAlphaInstant(ResolveIdleAlpha());
        }

        /// <summary>
        /// 设置浮动模式下 ring 家位影子的透明度（限制在 0..1）。
        /// </summary>
        public void SetHomeGhostAlpha(float alpha)
        {
            homeGhostAlpha = Mathf.Clamp01(alpha);
            // Reapplying the current alpha pushes the new ghost value to ringGraphic at once when
            // the floating ring is in use.
            ApplyAlphaInstant(currentAlpha);
        }

        private float ResolveIdleAlpha()
        {
            // 浮动模式：idle 时完全隐藏，按下时再淡入
            if (UseFloatingRing) return 0f;
            // 原地摇杆：ReduceJuice 下无次要状态，直接全亮
            if (ReduceJuiceGlobal) return 1f;
            return idleAlpha;
        }

        /// <summary>由输入层在按下时调用：可见 + 位置该到哪。</summary>
        public void NotifyEngage(Vector2 originLocalOffset, bool floating)
        {
            // The mode is refreshed on each press, and all running release tweens are killed so
            // they cannot pull the ring or knob back during the new touch.
            floatingMode = floating;
            KillReturn();
            KillFloatingReturn();
            KillAlpha();
            lastDir = Vector2.zero;
            downCommitted = false;
            ResetTicksInstant();
            // A Light pulse on each press; TriggerHaptic drops it under ReduceJuiceGlobal.
            TriggerHaptic(HapticType.Light);

            if (UseFloatingRing)
            {
                // The ring jumps to the touch origin before any scale or fade starts, so it never
                // animates in from its previous spot.
                floatingRing.anchoredPosition = originLocalOffset;
                KillFloatingScale();
                if (ReduceJuiceGlobal)
                {
                    floatingRing.localScale = Vector3.one;
                    ApplyAlphaInstant(1f);
                }
                else
                {
                    floatingRing.localScale = Vector3.one * appearScaleFrom;
                    // Unscaled update keeps the tween running while Time.timeScale is 0, and
                    // SetLink kills it with the GameObject; the alpha fade below uses the same
                    // duration.
                    floatingScaleTween = floatingRing.DOScale(1f, engageFadeIn).SetEase(Ease.OutQuad)
                        .SetUpdate(true)
                        .SetLink(gameObject)
                        .OnKill(() => floatingScaleTween = null);
                    TweenAlpha(engagedAlpha, engageFadeIn);
                }
            }
            else
            {
                if (ReduceJuiceGlobal)
                {
                    ApplyAlphaInstant(1f);
                }
                else
                {
                    TweenAlpha(engagedAlpha, engageFadeIn);
                }
            }
        }

        /// <summary>
        /// 触点移动时由输入层调用（浮动跟随）。非浮动模式或 ReduceJuice 下忽略。
        /// </summary>
        public void NotifyOrigin(Vector2 originLocalOffset)
        {
            // Under ReduceJuiceGlobal the ring stays where NotifyEngage placed it instead of
            // following the touch.
            if (!UseFloatingRing || ReduceJuiceGlobal) return;
            floatingRing.anchoredPosition = originLocalOffset;
        }

        /// <summary>每帧输入层调用：当前有效（经死区）方向。</summary>
        public void NotifyDirection(Vector2 dir)
        {
            // Returning here also leaves lastDir and the lit tick untouched, so no tick ever
            // lights while the flag is set.
            if (ReduceJuiceGlobal)
            {
                // 减少动效：保持静默
                return;
            }
            // 向下推过阈值：Medium 触觉（仅进入时一次）
            bool downNow = dir.y < -0.5f;
            if (downNow && !downCommitted) TriggerHaptic(HapticType.Medium);
            downCommitted = downNow;

            // A return to zero never counts as a change, and when the debounce skips a change,
            // lastDir still updates, so that change is not buzzed later.
            if (DirToTickIndex(dir) != DirToTickIndex(lastDir) && dir != Vector2.zero &&
                Time.unscaledTime - lastDirHapticTime >= dirChangeHapticMinInterval)
            {
                TriggerHaptic(HapticType.Light);
                lastDirHapticTime = Time.unscaledTime;
            }
            lastDir = dir;

            // 8 向 tick：换向时旧 tick 淡出、新 tick 淡入；回到中心时全部淡出
            int idx = DirToTickIndex(dir);
            // Cross-fades old and new tick; moving back to centre (index -1) only fades the old
            // one out.
            if (idx != currentTickIndex)
            {
                if (currentTickIndex >= 0) FadeTick(currentTickIndex, 0f);
                if (idx >= 0) FadeTick(idx, tickActiveAlpha);
                currentTickIndex = idx;
            }
        }

        /// <summary>由输入层在松手时调用</summary>
        public void NotifyRelease()
        {
            lastDir = Vector2.zero;
            downCommitted = false;

            // Killing the engage fade first makes the fade-out start from whatever alpha is
            // currently showing.
            KillAlpha();

            if (ReduceJuiceGlobal)
            {
                // 与触点消失并存：瞬间归位 + 静音影子/ring
                if (handle != null) handle.anchoredPosition = Vector2.zero;
                ResetFloatingRingTransform();
                ResetTicksInstant();
                ApplyAlphaInstant(ResolveIdleAlpha());
                return;
            }

            // 点亮中的 tick 淡出
            if (currentTickIndex >= 0)
            {
                FadeTick(currentTickIndex, 0f);
                currentTickIndex = -1;
            }

            // Knob 回中（仅视觉；输入状态已即时归零）
            if (handle != null)
            {
                KillReturn();
                // Default OutBack overshoots slightly past centre before settling; this moves only
                // the knob graphic.
                returnTween = handle.DOAnchorPos(Vector2.zero, handleReturnTime)
                    .SetEase(handleReturnEase)
                    .SetUpdate(true)
                    .SetLink(gameObject)
                    .OnKill(() => returnTween = null);
            }

            // FloatingRing 回中（浮动模式）；同步透明度回落
            if (UseFloatingRing)
            {
                KillFloatingReturn();
                // The ring slides back to the centre over floatingReturnTime while the shared
                // alpha fade below hides it, since floating idle alpha is 0.
                floatingReturnTween = floatingRing.DOAnchorPos(Vector2.zero, floatingReturnTime)
                    .SetEase(Ease.OutQuad)
                    .SetUpdate(true)
                    .SetLink(gameObject)
                    .OnKill(() => floatingReturnTween = null);
            }

            TweenAlpha(ResolveIdleAlpha(), disengageFadeOut);
        }

        private void ResetFloatingRingTransform()
        {
            // Both ring tweens are killed before writing position and scale, or a running tween
            // would overwrite them on its next update.
            if (floatingRing == null) return;
            KillFloatingReturn();
            KillFloatingScale();
            floatingRing.anchoredPosition = Vector2.zero;
            floatingRing.localScale = Vector3.one;
        }

        // 单 tick 淡入/淡出
        private void FadeTick(int i, float target)
        {
            // Bounds and null checks let partly filled or mismatched tick arrays pass without
            // error.
            if (directionTicks == null || tickTweens == null) return;
            if (i < 0 || i >= directionTicks.Length || i >= tickTweens.Length) return;
            var g = directionTicks[i];
            if (g == null) return;

            var prev = tickTweens[i];
            prev?.Kill();
            int captured = i;
            // Fades from the tick's current alpha, so reversing mid-fade does not flash; the
            // captured index lets OnKill clear the right slot.
            tickTweens[i] = DOVirtual.Float(g.color.a, target, tickCrossfade, a => SetGraphicAlpha(g, a))
                .SetEase(Ease.OutQuad)
                .SetUpdate(true)
                .SetLink(gameObject)
                .OnKill(() => tickTweens[captured] = null);
        }

        private void ResetTicksInstant()
        {
            // The index resets even when no ticks exist, so NotifyDirection treats the next sector
            // as new.
            currentTickIndex = -1;
            if (directionTicks == null) return;
            for (int i = 0; i < directionTicks.Length; i++)
            {
                if (tickTweens != null && i < tickTweens.Length) { tickTweens[i]?.Kill(); tickTweens[i] = null; }
                SetGraphicAlpha(directionTicks[i], 0f);
            }
        }

        /// <summary>
        /// 8 向映射：返回 0..7（CCW，0=E..7=SE，与 directionTicks[] 索引一致）或 -1=无。
        /// dir 各分量四舍五入为 {-1,0,1} 后判定：
        /// (+1,0)=E, (+1,+1)=NE, (0,+1)=N, (-1,+1)=NW, (-1,0)=W,
        /// (-1,-1)=SW, (0,-1)=S, (+1,-1)=SE。
        /// </summary>
        private static int DirToTickIndex(Vector2 dir)
        {
            // Mathf.RoundToInt rounds halves to even: (0.7, 0.6) gives (1, 1), NE = 1; (0.4, 0.3)
            // gives (0, 0), centre = -1; (0.5, 0) also gives -1.
            int dx = Mathf.RoundToInt(dir.x);
            int dy = Mathf.RoundToInt(dir.y);
            if (dx > 0 && dy == 0) return 0; // E
            if (dx > 0 && dy > 0) return 1; // NE
            if (dx == 0 && dy > 0) return 2; // N
            if (dx < 0 && dy > 0) return 3; // NW
            if (dx < 0 && dy == 0) return 4; // W
            if (dx < 0 && dy < 0) return 5; // SW
            if (dx == 0 && dy < 0) return 6; // S
            if (dx > 0 && dy < 0) return 7; // SE
            return -1; // center
        }

        private void KillReturn()
        {
            // The field is nulled here as well as by the tween's OnKill, so a later null check
            // holds even if no tween was running.
            returnTween?.Kill();
            returnTween = null;
        }

        private void KillFloatingReturn()
        {
            floatingReturnTween?.Kill();
            floatingReturnTween = null;
        }

        private void KillFloatingScale()
        {
            floatingScaleTween?.Kill();
            floatingScaleTween = null;
        }

        private void KillAlpha()
        {
            alphaTween?.Kill();
            alphaTween = null;
        }

        private void TweenAlpha(float target, float duration)
        {
            alphaTween?.Kill();
            // Each step writes through ApplyAlphaInstant, so currentAlpha follows the tween and a
            // later fade can start from the midpoint.
            float from = currentAlpha;
            alphaTween = DOVirtual.Float(from, target, duration, ApplyAlphaInstant)
                .SetUpdate(true)
                .SetLink(gameObject)
                .OnKill(() => alphaTween = null);
        }

        private void ApplyAlphaInstant(float a)
        {
            currentAlpha = a;
            // The knob always takes the full alpha; only the ring graphics depend on mode.
            SetGraphicAlpha(handleGraphic, a);
            if (UseFloatingRing)
            {
                // 浮动模式：浮动环随 a；ringGraphic 退化为家位影子（homeGhostAlpha），
                // ReduceJuice 下隐藏。
                SetGraphicAlpha(floatingRingGraphic, a);
                SetGraphicAlpha(ringGraphic, ReduceJuiceGlobal ? 0f : homeGhostAlpha);
            }
            else
            {
                SetGraphicAlpha(ringGraphic, a);
                // 非浮动（原地摇杆）模式：浮动环选择静默（alpha 0）
                if (floatingRingGraphic != null) SetGraphicAlpha(floatingRingGraphic, 0f);
            }
        }

        private static void SetGraphicAlpha(Graphic g, float a)
        {
            if (g == null) return;
            // Only alpha changes; the Graphic's RGB colour stays as authored.
            Color c = g.color;
            c.a = a;
            g.color = c;
        }

        // ReduceJuice 下静默
        private static void TriggerHaptic(HapticType type)
        {
            // Every haptic in this class passes this check.
            if (ReduceJuiceGlobal) return;
            HapticService.Trigger(type);
        }
    }
}
