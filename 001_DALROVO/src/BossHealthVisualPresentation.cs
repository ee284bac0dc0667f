/*
 * Drives the boss health bar's extra effects: the layer-count plate, a floating layer delta, a
 * horizontal bar shake and debris on the progress bar. ApplyState is the entry point. It shows the
 * plate only for a segmented state with a positive count, then branches on the transition's change
 * kind. Awake records resting positions and authored colors, so ClearTransientEffects and
 * ApplyAuthoredColors can snap everything back after killing tweens. Every tween runs on unscaled
 * time through SetUpdate(true), and each new animation kills the previous one stored in its field.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace DALROVO
{
    public sealed class BossHealthVisualPresentation : MonoBehaviour
    {
        [Header("Roots")]
        [SerializeField] POBProgressBar polishedHealthBar;
        [SerializeField] RectTransform animatedBarRoot;
        [Header("Bar")]
        [SerializeField] Image flowFill;
        [SerializeField] Image delayFill;
        [SerializeField] Image countPlateBorder;
        [Header("Layer Plate")]
        [SerializeField] GameObject countPlateRoot;
        [SerializeField] TMP_Text layerPrefixText;
        [SerializeField] TMP_Text layerCountText;
        [SerializeField] TMP_Text layerDeltaText;
        [SerializeField] CanvasGroup layerDeltaCanvas;
        [Header("Style")]
        [SerializeField, Min(0f)] float layerColorDuration = 0.16f;
        [SerializeField, Min(0f)] float deltaDuration = 0.35f;
        [SerializeField, Min(0f)] float barShakeStrength = 2f;
        /// <summary>
        /// Handles to the running count bounce, delta float and bar shake. A new animation or
        /// ClearTransientEffects uses them to kill the old one.
        /// </summary>
        Tween countTween;
        Tween deltaTween;

        Tween barTween;
        /// <summary>
        /// Resting anchored positions, read in Awake before any tween can move the elements; every
        /// reset returns to these.
        /// </summary>
        Vector2 animatedBarBasePosition;
        Vector2 layerCountBasePosition;
        Vector2 layerDeltaBasePosition;
        /// <summary>
        /// Image colors captured once and used to undo any color tweens. An unassigned image stores
        /// white, or black for the delay fill.
        /// </summary>
        Color authoredFlowColor;
        Color authoredDelayColor;
        Color authoredPlateBorderColor;
        /// <summary>
        /// Stops later captures from overwriting the authored colors with colors an effect has
        /// tinted.
        /// </summary>
        bool authoredColorsCaptured;
        void Awake()
        {
            if (animatedBarRoot) animatedBarBasePosition = animatedBarRoot.anchoredPosition;
            if (layerCountText) layerCountBasePosition = layerCountText.rectTransform.anchoredPosition;
            if (layerDeltaText) layerDeltaBasePosition = layerDeltaText.rectTransform.anchoredPosition;
            CaptureAuthoredColors();
            EnsureShaderFallback();
        }
        internal void ApplyState(BossHealthSegmentState state, BossHealthVisualTransition transition)
        {
            // The plate is hidden when the state is not segmented or no segments remain.
            bool showPlate = state.IsSegmented && state.CurrentSegments > 0;
            if (countPlateRoot) countPlateRoot.SetActive(showPlate);
            if (layerPrefixText) layerPrefixText.text = "×";
            if (showPlate && layerCountText) layerCountText.SetText("{0}", state.CurrentSegments);
            switch (transition.Change)
            {
                case BossHealthVisualChange.InitialSync:
                    ClearTransientEffects();
                    ApplyAuthoredColors();
                    break;
                // Layer loss passes damage=true, which adds debris and a bar shake. A gain only
                // bounces the count and shows the delta.
                case BossHealthVisualChange.LayerLost:
                    AnimateLayerChange(transition, true);
                    break;
                case BossHealthVisualChange.LayerGained:
                    AnimateLayerChange(transition, false);
                    break;
                case BossHealthVisualChange.SameLayerDamage:
                    // A hit within the same layer leaves the delay fill's color alone and only
                    // emits debris sized by the transition's range and damage fraction.
                    ApplyAuthoredColors(false);
                    polishedHealthBar?.EmitDebris(transition.DebrisRange, transition.DamageFraction);
                    break;
                case BossHealthVisualChange.Death:
                    // Death hides the plate even when showPlate was set above. Its debris uses the
                    // absolute layer delta and the immediate flag.
                    ClearTransientEffects();
                    if (countPlateRoot) countPlateRoot.SetActive(false);
                    ApplyAuthoredColors();
                    polishedHealthBar?.EmitDebris(
                        transition.DebrisRange,
                        transition.DamageFraction,
                        Mathf.Abs(transition.LayerDelta),
                        immediate: true);
                    break;
                default:
                    ApplyAuthoredColors();
                    break;
            }
        }
        /// <summary>
        /// Kills all three held tweens and any tweens on the animated elements, restores base
        /// positions and scale, hides the delta text and clears debris. BossUI calls this when a
        /// boss appears and on exits other than death.
        /// </summary>
        internal void ClearTransientEffects()
        {
            countTween?.Kill();
            deltaTween?.Kill();
            barTween?.Kill();
            countTween = deltaTween = barTween = null;
            if (animatedBarRoot)
            {
                animatedBarRoot.DOKill();
                animatedBarRoot.anchoredPosition = animatedBarBasePosition;
            }
            if (layerCountText)
            {
                layerCountText.rectTransform.DOKill();
                layerCountText.rectTransform.localScale = Vector3.one;
                layerCountText.rectTransform.anchoredPosition = layerCountBasePosition;
            }
            if (layerDeltaText)
            {
                layerDeltaText.DOKill();
                layerDeltaText.rectTransform.anchoredPosition = layerDeltaBasePosition;
                layerDeltaText.gameObject.SetActive(false);
            }
            if (layerDeltaCanvas) layerDeltaCanvas.alpha = 0f;
            polishedHealthBar?.ClearDebrisFeedback();
        }
        /// <summary>
        /// If the flow fill's material uses a shader this platform does not support, the fill falls
        /// back to a plain Image material and a warning is logged.
        /// </summary>
        void EnsureShaderFallback()
        {
            Material material = flowFill ? flowFill.material : null;
            if (material && material.shader && !material.shader.isSupported)
            {
                flowFill.material = null;
                Debug.LogWarning("[BossUI] The authored Boss health material is unsupported; using a plain fill.", this);
            }
        }
        void AnimateLayerChange(BossHealthVisualTransition transition, bool damage)
        {
            // The delay fill color is restored only for gains, so a loss keeps whatever color the
            // delay fill currently has.
            ApplyAuthoredColors(restoreDelayColor: !damage);
            AnimateCount();
            ShowLayerDelta(transition.LayerDelta);
            if (!damage) return;
            polishedHealthBar?.EmitDebris(transition.DebrisRange, transition.DamageFraction, Mathf.Abs(transition.LayerDelta));
            if (animatedBarRoot)
            {
                barTween?.Kill();
                // Keeps the shake between 0.12 and 0.2 seconds: 0.16 stays 0.16, 0.5 becomes 0.2
                // and 0 becomes 0.12.
                float duration = Mathf.Clamp(layerColorDuration, 0.12f, 0.2f);
                // Shakes only along x, with vibrato 14, no randomness, no snapping and fade-out
                // on.
                barTween = animatedBarRoot.DOShakeAnchorPos(duration, new Vector2(barShakeStrength, 0f), 14, 0f, false, true).SetUpdate(true);
            }
        }
        void AnimateCount()
        {
            if (!layerCountText) return;
            RectTransform count = layerCountText.rectTransform;
            countTween?.Kill();
            // Resets scale and position first, so a bounce that was cut short does not leave an
            // offset for the next one.
            count.localScale = Vector3.one;
            count.anchoredPosition = layerCountBasePosition;
            Sequence sequence = DOTween.Sequence().SetUpdate(true);
            // Rises 7 units while growing to 1.18 over 0.1s, drops back over 0.14s while squashing
            // to 0.94, then settles to 1 with an OutBack overshoot, for about 0.34s in total.
            sequence.Append(count.DOAnchorPosY(layerCountBasePosition.y + 7f, 0.1f).SetEase(Ease.OutCubic))
                .Join(count.DOScale(1.18f, 0.1f).SetEase(Ease.OutCubic))
                .Append(count.DOAnchorPosY(layerCountBasePosition.y, 0.14f).SetEase(Ease.InQuad))
                .Join(count.DOScale(0.94f, 0.1f))
                .Append(count.DOScale(1f, 0.1f).SetEase(Ease.OutBack));
            countTween = sequence;
        }
        void ShowLayerDelta(int delta)
        {
            // A zero delta shows nothing; both the text and its canvas group are required.
            if (!layerDeltaText || !layerDeltaCanvas || delta == 0) return;
            deltaTween?.Kill();
            layerDeltaText.gameObject.SetActive(true);
            // For example, +3 shows "+3" and -2 shows "−2" with a typographic minus sign. Gains
            // and losses get different tints below.
            layerDeltaText.text = delta > 0 ? $"+{delta}" : $"−{Mathf.Abs(delta)}";
            layerDeltaText.color = delta > 0
                ? new Color32(151, 177, 154, 255)
                : new Color32(210, 185, 174, 255);
            layerDeltaCanvas.alpha = 1f;
            layerDeltaText.rectTransform.anchoredPosition = layerDeltaBasePosition;
            Sequence sequence = DOTween.Sequence().SetUpdate(true);
            // With deltaDuration 0.35 the text rises 8 units over 0.35s. The joined fade starts
            // 0.1575s in and lasts 0.35s, so the text deactivates at about 0.51s.
            sequence.Append(layerDeltaText.rectTransform.DOAnchorPosY(layerDeltaBasePosition.y + 8f, deltaDuration))
                .Join(layerDeltaCanvas.DOFade(0f, deltaDuration).SetDelay(deltaDuration * 0.45f))
                .OnComplete(() => layerDeltaText.gameObject.SetActive(false));
            deltaTween = sequence;
        }
        void CaptureAuthoredColors()
        {
            if (authoredColorsCaptured) return;
            authoredFlowColor = flowFill ? flowFill.color : Color.white;
            authoredDelayColor = delayFill ? delayFill.color : Color.black;
            authoredPlateBorderColor = countPlateBorder ? countPlateBorder.color : Color.white;
            authoredColorsCaptured = true;
        }
        /// <summary>
        /// Each image's color tweens are killed before the authored color is written. Passing false
        /// leaves the delay fill untouched.
        /// </summary>
        void ApplyAuthoredColors(bool restoreDelayColor = true)
        {
            CaptureAuthoredColors();
            if (flowFill)
            {
                flowFill.DOKill();
                flowFill.color = authoredFlowColor;
            }

            if (restoreDelayColor && delayFill)
            {
                delayFill.DOKill();
                delayFill.color = authoredDelayColor;
            }

            if (countPlateBorder)
            {
                countPlateBorder.DOKill();
                countPlateBorder.color = authoredPlateBorderColor;
            }
        }
        /// <summary>
        /// Both lifecycle exits reset the transient effects, so no held sequence keeps animating
        /// these elements.
        /// </summary>
        void OnDisable()
        {
            ClearTransientEffects();
        }
        void OnDestroy()
        {
            ClearTransientEffects();
        }
    }
}
