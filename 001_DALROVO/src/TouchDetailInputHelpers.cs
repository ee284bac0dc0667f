/*
 * Holds the rules for keeping a touch-pinned detail view when selection is lost or cancel is
 * pressed, and for clearing the pin when the presentation mode leaves Touch. Also detects touch
 * pointers in UI events and reports them to the input-mode tracking.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;

namespace DALROVO
{
    internal static class TouchDetailSelectionPolicy
    {
        internal static bool ShouldKeepOnSelectionLost(
            bool touchPinned,
            bool targetIsValid,
            InputPresentationMode currentMode)
        {
            // Selection loss keeps the detail only for a pinned, still-valid target while the mode
            // is Touch.
            return touchPinned &&
                targetIsValid &&
                currentMode == InputPresentationMode.Touch;
        }

        internal static bool ShouldConsumeCancel(
            bool touchPinned,
            bool detailVisible,
            bool targetIsValid,
            InputPresentationMode currentMode)
        {
            // Cancel is swallowed only when, in addition, the detail is actually visible.
            return touchPinned &&
                detailVisible &&
                targetIsValid &&
                currentMode == InputPresentationMode.Touch;
        }

        internal static bool ShouldClearTouchPin(
            bool touchPinned,
            InputPresentationMode currentMode)
        {
            // A pin survives only in Touch mode; any other mode asks for it to be cleared.
            return touchPinned && currentMode != InputPresentationMode.Touch;
        }
    }

    internal static class TouchDetailInputSource
    {
        internal static bool TryNotifyTouch(BaseEventData eventData)
        {
            // Non-touch events return false without notifying anything.
            if (!IsTouchPointer(eventData))
            {
                return false;
            }

            // Passes the current unscaled time to EnsureLaterThan, along with the later of the
            // last touch and the last hardware input times, and reports the result as the new
            // touch time.
            MobileInputControllerResolver.NotifyTouchInput(
                InputPresentationResolver.EnsureLaterThan(
                    Time.unscaledTime,
                    Mathf.Max(
                        MobileInputControllerResolver.LastTouchInputTime,
                        POBInputManager.LastHardwareInputTime)));
            return true;
        }

        internal static bool IsTouchPointer(BaseEventData eventData)
        {
            // Input System UI events carry an explicit pointer type, which decides directly.
            if (eventData is ExtendedPointerEventData extendedData)
            {
                return extendedData.pointerType == UIPointerType.Touch;
            }

            // For plain pointer events, a non-negative pointerId counts as touch, since the legacy
            // input module gives mouse buttons negative ids.
            return eventData is PointerEventData pointerData && pointerData.pointerId >= 0;
        }
    }
}
