/*
 * Pairs one input action with its keyboard and gamepad bindings and with the title, binding image,
 * combo container and button of the rebind button that shows it, all copied from a RebindButton at
 * construction. GetBinding picks whichever binding matches the control scheme currently set on the
 * input manager.
 */
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace DALROVO
{
    [System.Serializable]
    public struct RebindInfo
    {
        public InputAction Action { get; private set; }
        public InputBinding KeyboardBinding { get; private set; }
        public InputBinding GamepadBinding { get; private set; }
        public TMP_Text TitleText { get; private set; }
        public Image BindingText { get; private set; }
        public RectTransform ComboContainer { get; private set; }
        public Button Button { get; private set; }

        public RebindInfo(
            RebindButton rebindButton,
            InputAction action,
            InputBinding keyboardBinding,
            InputBinding gamepadBinding)
        {
            Button = rebindButton.Button;
            Action = action;
            KeyboardBinding = keyboardBinding;
            GamepadBinding = gamepadBinding;

            TitleText = rebindButton.TitleText;
            BindingText = rebindButton.BindingImage;
            ComboContainer = rebindButton.ComboContainer;
        }

        public InputBinding GetBinding()
        {
            string currentScheme = PersistentSingleton<POBInputManager>.Instance.InputSetting.currentControlScheme;
            // Only the exact, case-sensitive scheme name "Keyboard" selects the keyboard binding.
            // Any other value, including null, falls back to the gamepad binding.
            if (currentScheme == "Keyboard")
            {
                return KeyboardBinding;
            }
            else
            {
                return GamepadBinding;
            }
        }
    }
}
