/*
 * Keeps one animated arrow beside the currently shown UI element. Show and Hide are static entry
 * points onto the singleton instance. Show caches the target's root canvas and ScrollRect,
 * positions the arrow and plays an entrance tween that chains into an endless rotation. Update
 * then repositions the arrow each frame and hides only the arrow child while the target's centre
 * is outside the scroll viewport. Hide clears the target and caches, kills tweens and deactivates
 * the object.
 */
using System.Linq;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace DALROVO
{
    public class SelectionArrow : MonoSingleton<SelectionArrow>
    {
        [Header("Arrow Settings")]
        [SerializeField] private RectTransform arrowTransform;
        [SerializeField] private float elementGap = 10f;
        [Header("Animation Settings")]
        [SerializeField] private float rotationSpeed = 1.5f;
        
        private RectTransform rectTransform;
        private Canvas myCanvas;
        private RectTransform currentTarget;
        private Tween rotationTween;
        private Tween punchTween;
        private float rotationAngle;
        private Canvas cachedSourceCanvas;
        private ScrollRect cachedScrollRect;

        protected override void Awake()
        {
            base.Awake();
            rectTransform = transform as RectTransform;
            // Positions are mapped into this root canvas, so its render mode decides the
            // conversion in UpdatePosition.
            myCanvas = GetComponentInParent<Canvas>()?.rootCanvas;
            
            if (arrowTransform == null)
            {
                // Without an assigned arrow, the first child is used; the GameObject itself starts
                // inactive until Show.
                arrowTransform = transform.GetChild(0) as RectTransform;
            }
            
            gameObject.SetActive(false);
        }

        private void Update()
        {
            if (currentTarget == null || !gameObject.activeInHierarchy) return;
            
            // Only the arrow child is toggled, so this object stays active and Update keeps
            // checking until the target scrolls back into view.
            if (!IsTargetVisibleInScrollRect(currentTarget))
            {
                if (arrowTransform != null && arrowTransform.gameObject.activeSelf)
                {
                    arrowTransform.gameObject.SetActive(false);
                }
                return;
            }
            
            if (arrowTransform != null && !arrowTransform.gameObject.activeSelf)
            {
                arrowTransform.gameObject.SetActive(true);
            }
            
            UpdatePosition(currentTarget);
        }

        private void OnDestroy()
        {
            rotationTween?.Kill();
            punchTween?.Kill();
        }

        public static void Show(RectTransform target)
        {
            // Both calls do nothing when no instance exists, and Show also ignores a null target.
            if (Instance == null || target == null) return;
            Instance.ShowInternal(target);
        }

        public static void Hide()
        {
            if (Instance == null) return;
            Instance.HideInternal();
        }

        private void ShowInternal(RectTransform target)
        {
            // Tweens, arrow pose and the canvas and ScrollRect caches are reset only for a new
            // target; showing the same target again still replays the entrance animation.
            if (currentTarget != target)
            {
                KillTweens();
                arrowTransform.localScale = Vector3.zero;
                arrowTransform.localRotation = Quaternion.identity;
                cachedSourceCanvas = target.GetComponentInParent<Canvas>()?.rootCanvas;
                cachedScrollRect = target.GetComponentInParent<ScrollRect>();
            }
            
            currentTarget = target;
            gameObject.SetActive(true);
            UpdatePosition(target);
            PlayEnterAnimation();
        }

        private void HideInternal()
        {
            // With currentTarget cleared, the next Show always counts as a new target and rebuilds
            // the caches.
            currentTarget = null;
            cachedSourceCanvas = null;
            cachedScrollRect = null;
            KillTweens();
            gameObject.SetActive(false);
        }

        private void KillTweens()
        {
            rotationTween?.Kill();
            punchTween?.Kill();
        }

        private void UpdatePosition(RectTransform target)
        {
            if (target == null || myCanvas == null)
            {
                return;
            }

            // Get target element's world center including pivot offset
            Vector3 targetWorldCenter = target.TransformPoint(target.rect.center);
            
            // Convert to arrow's local space
            Vector2 localPoint;
            if (myCanvas.renderMode == RenderMode.ScreenSpaceOverlay)
            {
                // An overlay source canvas already has world positions in screen pixels. Otherwise
                // the source canvas camera projects the point, and without a camera the world
                // point is used as is. The null camera below is what overlay canvases expect.
                Vector2 screenPoint = cachedSourceCanvas != null && cachedSourceCanvas.renderMode == RenderMode.ScreenSpaceOverlay
                    ? targetWorldCenter
                    : cachedSourceCanvas != null && cachedSourceCanvas.worldCamera != null
                        ? cachedSourceCanvas.worldCamera.WorldToScreenPoint(targetWorldCenter)
                        : targetWorldCenter;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform.parent as RectTransform, screenPoint, null, out localPoint);
            }
            else
            {
                // In other render modes the world point is taken straight into the parent's local
                // space.
                RectTransform parent = rectTransform.parent as RectTransform;
                localPoint = parent != null
                    ? parent.InverseTransformPoint(targetWorldCenter)
                    : Vector2.zero;
            }

            // Position to the left of element's edge (not center) plus gap
            float offsetX = -(target.rect.width / 2f + elementGap);
            rectTransform.localPosition = localPoint + new Vector2(offsetX, 0);
        }

        private void PlayEnterAnimation()
        {
            if (arrowTransform == null) return;
            
            // Killing the previous entrance first keeps two sequences from fighting over position
            // and scale when Show is called repeatedly.
            punchTween?.Kill();

            // 1. Initial State
            // Start from left with small scale
            arrowTransform.anchoredPosition = new Vector2(-30, 0);
            arrowTransform.localScale = new Vector3(0.3f, 0.3f, 1);
            
            // Reset rotation for idle animation later
            arrowTransform.localRotation = Quaternion.Euler(0, 0, 0);

            // 2. Entrance Animation (Overshoot)
            // Position
            // We use Out Back for a nice "arrive" effect with overshoot
            Sequence entrance = DOTween.Sequence();
            
            entrance.Append(arrowTransform.DOAnchorPos(Vector2.zero, 0.3f).SetEase(Ease.OutBack));
            
            // Scale (uses Out Back - overshoots then settles at 1)
            entrance.Join(arrowTransform.DOScale(Vector3.one, 0.3f).SetEase(Ease.OutBack));

            entrance.SetUpdate(true); // Independent of time scale
            entrance.SetTarget(this);
            // The idle rotation starts only once the entrance finishes; a kill before that skips
            // it.
            entrance.OnComplete(StartIdleAnimation);

            punchTween = entrance;
        }

        private void StartIdleAnimation()
        {
            if (arrowTransform == null) return;
            
            rotationTween?.Kill();

            // Rotate 360 degrees continuously
            float duration = 2f / rotationSpeed;
            
            // The turn is about the local X axis, and a loop count of -1 repeats it until
            // KillTweens or OnDestroy.
            rotationTween = arrowTransform.DOLocalRotate(new Vector3(360, 0, 0), duration, RotateMode.FastBeyond360)
                .SetEase(Ease.InOutSine)
                .SetLoops(-1, LoopType.Restart) // Continuous rotation
                .SetUpdate(true)
                .SetTarget(this);
        }

        private bool IsTargetVisibleInScrollRect(RectTransform target)
        {
            if (target == null) return false;
            
            if (cachedScrollRect == null)
            {
                // No ScrollRect parent, element is visible
                return true;
            }
            
            // Get viewport bounds in world space
            RectTransform viewport = cachedScrollRect.viewport ?? cachedScrollRect.transform as RectTransform;
            if (viewport == null) return true;
            
            // Get viewport and target world corners
            Vector3[] viewportCorners = new Vector3[4];
            Vector3[] targetCorners = new Vector3[4];
            viewport.GetWorldCorners(viewportCorners);
            target.GetWorldCorners(targetCorners);
            
            // Viewport bounds (corners: bottom-left, top-left, top-right, bottom-right)
            float viewportLeft = viewportCorners[0].x;
            float viewportRight = viewportCorners[2].x;
            float viewportBottom = viewportCorners[0].y;
            float viewportTop = viewportCorners[2].y;
            
            // Target center and bounds
            float targetCenterX = (targetCorners[0].x + targetCorners[2].x) * 0.5f;
            float targetCenterY = (targetCorners[0].y + targetCorners[2].y) * 0.5f;
            
            // Check if target center is within viewport bounds (with small tolerance)
            float tolerance = 10f; // pixels
            return targetCenterX >= viewportLeft - tolerance &&
                   targetCenterX <= viewportRight + tolerance &&
                   targetCenterY >= viewportBottom - tolerance &&
                   targetCenterY <= viewportTop + tolerance;
        }
    }
}
