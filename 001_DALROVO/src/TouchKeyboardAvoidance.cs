/*
 * Computes how far UI must move so an input field clears an on-screen keyboard of an assumed
 * height, and converts that shift from pixels to canvas units. The controller resolves its target
 * RectTransform and root canvas, records the target's anchored position each time it is enabled,
 * and writes it back when disabled. Any shift applied to the target while enabled is therefore
 * undone.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System;

namespace DALROVO
{
    /// <summary>Pure math helpers for mobile on-screen keyboard offsetting (easy EditMode tests).</summary>
    public static class TouchKeyboardAvoidance
    {
        /// <summary>
        /// Screen y counts up from the bottom. Example: screen 1000 and ratio 0.4 put the keyboard
        /// top at 400. A field bottom at 250 overlaps by 150, which is then capped at
        /// maxShiftPixels. A field bottom at 450 gives 0.
        /// </summary>
        public static float ComputeShiftPixels(
            bool keyboardVisible,
            float fieldBottomScreenY,
            float screenHeight,
            float assumedKeyboardHeightRatio,
            float maxShiftPixels)
        {
            // A hidden keyboard, a degenerate screen or a zero cap all mean no shift.
            if (!keyboardVisible || screenHeight <= 0f || maxShiftPixels <= 0f)
            {
                return 0f;
            }

            float keyboardTopScreenY = screenHeight * Mathf.Clamp01(assumedKeyboardHeightRatio);
            float overlap = keyboardTopScreenY - fieldBottomScreenY;
            if (overlap <= 0f)
            {
                return 0f;
            }

            return Mathf.Clamp(overlap, 0f, maxShiftPixels);
        }

        /// <summary>Converts screen-space pixels to the target RectTransform's local (canvas) units.</summary>
        public static float PixelsToCanvasUnits(float pixels, float canvasScaleFactor)
        {
            // Scale factors at or below 0.01 count as 1, which avoids dividing by zero. Example:
            // 300 pixels at scale 2 is 150 units.
            float safeScale = canvasScaleFactor > 0.01f ? canvasScaleFactor : 1f;
            return pixels / safeScale;
        }
    }

    /// <summary>
    /// Mobile keyboard avoidance component. Resolves the target RectTransform and its root canvas,
    /// captures the target's anchored position when enabled and restores it when disabled.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class TouchKeyboardAvoidanceController : MonoBehaviour
    {
        [SerializeField] private RectTransform targetRect;
        [SerializeField] private Canvas targetCanvas;
        [SerializeField] private TMP_InputField[] inputFields = Array.Empty<TMP_InputField>();
        [SerializeField, Range(0f, 1f)] private float assumedKeyboardHeightRatio = 0.4f;
        [SerializeField, Range(0f, 1f)] private float maxShiftScreenRatio = 0.5f;

        private Vector2 baselineAnchoredPosition;
        /// <summary>
        /// Guards RestoreBaseline, so a disable with no recorded position leaves the target
        /// untouched.
        /// </summary>
        private bool baselineCaptured;

        private void Awake()
        {
            ResolveReferences();
        }

        private void OnEnable()
        {
            // Resolving again here lets later enables pick up references that were still null at
            // Awake.
            ResolveReferences();
            if (targetRect == null)
            {
                return;
            }

            // Capture the current position as the baseline so OnDisable can restore it exactly.
            baselineAnchoredPosition = targetRect.anchoredPosition;
            baselineCaptured = true;
        }

        private void OnDisable()
        {
            RestoreBaseline();
            // Cleared so that a later restore cannot reuse a position from an earlier enable.
            baselineCaptured = false;
        }

        private void ResolveReferences()
        {
            if (targetRect == null)
            {
                // Falls back to this object's own RectTransform, or stays null on a non-UI object.
                // The checks that follow then skip the canvas.
                targetRect = transform as RectTransform;
            }

            if (targetCanvas == null && targetRect != null)
            {
                // Uses the root canvas above the nearest parent Canvas, not the nearest canvas
                // itself.
                targetCanvas = targetRect.GetComponentInParent<Canvas>()?.rootCanvas;
            }

            if (inputFields == null)
            {
                // A serialized null becomes an empty array, so code that walks the fields needs no
                // null check.
                inputFields = Array.Empty<TMP_InputField>();
            }
        }

        private void RestoreBaseline()
        {
            if (!baselineCaptured || targetRect == null)
            {
                return;
            }

            targetRect.anchoredPosition = baselineAnchoredPosition;
        }
    }
}
