/*
 * Decides whether on-screen input prompts should show touch, keyboard or gamepad. Current and the
 * public Resolve gather live state and pass it to the full internal Resolve: the control scheme,
 * platform, mobile controller presence, the last touch and hardware input times, and whether
 * keyboard use is deliberate. That method decides by input recency first, then falls back to
 * scheme and platform. The shorter internal overload fills the times with fixed values so the
 * fallback rules can be evaluated alone. GetBindingGroup maps a result back to a scheme name, and
 * EnsureLaterThan produces a timestamp that wins a strict comparison against another source.
 */
using System;
using UnityEngine;

namespace DALROVO
{
    public static class InputPresentationResolver
    {
        public static InputPresentationMode Current
        {
            get
            {
                string controlScheme = null;
                POBInputManager manager = POBInputManager.Instance;
                // Unity object checks; the scheme stays null when the manager or its input setting
                // is missing.
                if (manager && manager.InputSetting)
                {
                    controlScheme = manager.InputSetting.currentControlScheme;
                }

                return Resolve(
                    controlScheme,
                    Application.platform,
                    MobileInputControllerResolver.Current != null,
                    MobileInputControllerResolver.LastTouchInputTime,
                    POBInputManager.LastHardwareInputTime,
                    IsKeyboardSchemeDeliberate());
            }
        }

        public static InputPresentationMode Resolve(string controlScheme, RuntimePlatform platform)
        {
            return Resolve(
                controlScheme,
                platform,
                MobileInputControllerResolver.Current != null,
                MobileInputControllerResolver.LastTouchInputTime,
                POBInputManager.LastHardwareInputTime,
                IsKeyboardSchemeDeliberate());
        }

        private static bool IsKeyboardSchemeDeliberate()
        {
            // Bidirectional decay: keyboard regains Current only once it has been
            // the more recent of the two explicit hardware tracks.
            return POBInputManager.LastKeyboardMouseIntentTime >= POBInputManager.LastGamepadInputTime;
        }

        internal static InputPresentationMode Resolve(
            string controlScheme,
            RuntimePlatform platform,
            bool mobileControllerAvailable)
        {
            // Both times are negative infinity, so they are equal and the recency checks are
            // skipped. Keyboard use is treated as deliberate.
            return Resolve(
                controlScheme,
                platform,
                mobileControllerAvailable,
                float.NegativeInfinity,
                float.NegativeInfinity,
                true);
        }

        /// <summary>
        /// Maps a presentation mode back to the InputSystem control-scheme name used for binding paths.
        /// Touch returns null so callers render a neutral fallback instead of forcing a device family.
        /// </summary>
        internal static string GetBindingGroup(InputPresentationMode mode)
        {
            switch (mode)
            {
                case InputPresentationMode.Keyboard:
                    return "Keyboard";
                case InputPresentationMode.Gamepad:
                    return "Gamepad";
                default:
                    return null;
            }
        }

        internal static InputPresentationMode Resolve(
            string controlScheme,
            RuntimePlatform platform,
            bool mobileControllerAvailable,
            float lastTouchInputTime,
            float lastHardwareInputTime,
            bool keyboardSchemeIsDeliberate = true)
        {
            // The comparisons are strict. For example, touch at 10.5 and hardware at 10.2 gives
            // Touch, while equal times fall through to the scheme and platform rules.
            if (lastTouchInputTime > lastHardwareInputTime)
            {
                return InputPresentationMode.Touch;
            }

            if (lastHardwareInputTime > lastTouchInputTime)
            {
                return ResolveHardwareFamily(controlScheme, keyboardSchemeIsDeliberate);
            }

            // The order matters: a gamepad scheme wins even on Android or iPhone, and only then do
            // a mobile platform or an available mobile controller select Touch.
            if (IsGamepadScheme(controlScheme))
            {
                return InputPresentationMode.Gamepad;
            }

            if (platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer)
            {
                return InputPresentationMode.Touch;
            }

            if (mobileControllerAvailable)
            {
                return InputPresentationMode.Touch;
            }

            return ResolveHardwareFamily(controlScheme, keyboardSchemeIsDeliberate);
        }

        /// <summary>
        /// Resolves the hardware family while honouring whether the current
        /// keyboard scheme is a deliberate choice. Once the player has used a
        /// pad more recently than the keyboard, <paramref name="keyboardSchemeIsDeliberate"/>
        /// is false and keyboard schemes are no longer treated as the resolved family.
        /// </summary>
        private static InputPresentationMode ResolveHardwareFamily(
            string controlScheme,
            bool keyboardSchemeIsDeliberate)
        {
            if (IsGamepadScheme(controlScheme))
            {
                return InputPresentationMode.Gamepad;
            }

            // A non-gamepad scheme still resolves to Gamepad when the pad was used more recently
            // than the keyboard.
            if (!keyboardSchemeIsDeliberate)
            {
                return InputPresentationMode.Gamepad;
            }

            return InputPresentationMode.Keyboard;
        }

        internal static float EnsureLaterThan(float currentTime, float otherSourceTime)
        {
            // If the other source has never been set (negative infinity), or the current time is
            // already later, the current time is returned unchanged.
            if (currentTime > otherSourceTime || float.IsNegativeInfinity(otherSourceTime))
            {
                return currentTime;
            }

            // The step grows with magnitude so the sum stays distinguishable in float precision.
            // For example, another source at 2000 gives max(0.001, 0.002) = 0.002, so the result
            // is 2000.002; small times step by 0.001.
            float epsilon = Mathf.Max(0.001f, Mathf.Abs(otherSourceTime) * 1e-06f);
            return otherSourceTime + epsilon;
        }

        private static bool IsGamepadScheme(string controlScheme)
        {
            // Matching ignores case, and a null scheme is never a gamepad scheme.
            return string.Equals(controlScheme, "Gamepad", StringComparison.OrdinalIgnoreCase)
                || string.Equals(controlScheme, "DualShock4GamepadHID", StringComparison.OrdinalIgnoreCase);
        }
    }
}
