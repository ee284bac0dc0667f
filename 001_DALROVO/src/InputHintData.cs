/*
 * A config asset that maps control names, in Input System short human-readable form, to hint
 * sprites for keyboard and mouse, generic gamepads, DualShock 4 pads and touch. FindAllKey fills
 * the device dictionaries with every control name of the connected mouse and gamepad, each with a
 * null sprite. SetUsableKey then lists the names that have a sprite as ChangeableKeys. At runtime
 * GetHintImage chooses a dictionary from the current presentation mode and binding group, and
 * falls back to unknownHint or DefaultHint when no sprite is set.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace DALROVO
{
    [CreateAssetMenu(menuName = "POB/ConfigData/InputHintData")]
    public class InputHintData : ConfigInitSingleton<InputHintData>
    {
        public Dictionary<string, Sprite> KeyHintDic = new Dictionary<string, Sprite>();
        public Dictionary<string, Sprite> GamepadHintDic = new Dictionary<string, Sprite>();
        public Dictionary<string, Sprite> PS4HintDic = new Dictionary<string, Sprite>();
        public Dictionary<string, Sprite> TouchHintDic = new Dictionary<string, Sprite>();
        [SerializeField] private Sprite unknownHint;
        public Sprite DefaultHint;
        public Sprite DefaultTouchHint;
        public Sprite JoystickHint;
        [field: SerializeField, ColorUsage(true, true)]
        public Color HintDefaultColor { get; private set; }
        public List<string> ChangeableKeys = new List<string>();

        /// <summary>
        /// Needs a mouse and a gamepad connected, since InputSystem.GetDevice returns null when
        /// none exists. Dictionary.Add throws if a name is already present, and KeyHintDic is not
        /// cleared beforehand.
        /// </summary>
        public void FindAllKey()
        {
            var mouse = InputSystem.GetDevice<Mouse>();
            foreach (var key in mouse.allControls)
            {
                KeyHintDic.Add(InputControlPath.ToHumanReadableString(
                    key.path, InputControlPath.HumanReadableStringOptions.UseShortNames), null);
            }

            var gamepad = InputSystem.GetDevice<Gamepad>();
            // The pad's layout decides which dictionary is rebuilt: a DualShock 4 HID layout fills
            // PS4HintDic, and any other layout fills GamepadHintDic.
            if (gamepad.layout != "DualShock4GamepadHID")
            {
                GamepadHintDic.Clear();
                foreach (var key in gamepad.allControls)
                {
                    GamepadHintDic.Add(InputControlPath.ToHumanReadableString(
                        key.path, InputControlPath.HumanReadableStringOptions.UseShortNames), null);
                }
            }
            else
            {
                PS4HintDic.Clear();
                foreach (var key in gamepad.allControls)
                {
                    PS4HintDic.Add(InputControlPath.ToHumanReadableString(
                        key.path, InputControlPath.HumanReadableStringOptions.UseShortNames), null);
                }
            }
        }

        public Sprite GetHintImage(string key)
        {
            InputPresentationMode presentationMode = InputPresentationResolver.Current;
            if (presentationMode == InputPresentationMode.Touch)
            {
                return GetTouchHintImage(key);
            }

            string group = InputPresentationResolver.GetBindingGroup(presentationMode);
            POBInputManager inputManager = PersistentSingleton<POBInputManager>.Instance;
            // The gamepad comes from the input manager's InputSetting when available and otherwise
            // from Gamepad.current, so a DualShock 4 shows PS4 sprites under the Gamepad group.
            Gamepad currentGamepad = inputManager != null && inputManager.InputSetting != null
                ? inputManager.InputSetting.GetDevice<Gamepad>()
                : null;
            if (currentGamepad == null)
            {
                currentGamepad = Gamepad.current;
            }

            switch (group)
            {
                case "Keyboard":
                    // Entries may exist with a null sprite, so both presence and a live sprite are
                    // checked before returning; otherwise the unknown-key sprite is used.
                    if (KeyHintDic.ContainsKey(key) && KeyHintDic[key])
                    {
                        return KeyHintDic[key];
                    }
                    return unknownHint;
                case "Gamepad":
                    if (currentGamepad != null && currentGamepad.layout == "DualShock4GamepadHID")
                    {
                        return PS4HintDic.ContainsKey(key) && PS4HintDic[key] ? PS4HintDic[key] : unknownHint;
                    }

                    return GamepadHintDic.ContainsKey(key) && GamepadHintDic[key]
                        ? GamepadHintDic[key]
                        : unknownHint;
                case "DualShock4GamepadHID":
                    return PS4HintDic.ContainsKey(key) && PS4HintDic[key] ? PS4HintDic[key] : unknownHint;
                // Unrecognised groups only try the gamepad dictionary, then fall through to
                // DefaultHint rather than unknownHint.
                default:
                    if (GamepadHintDic.ContainsKey(key) && GamepadHintDic[key])
                    {
                        return GamepadHintDic[key];
                    }
                    break;
            }

            return DefaultHint;
        }

        public Sprite GetTouchHintImage(string key)
        {
            if (!string.IsNullOrEmpty(key) && TouchHintDic.TryGetValue(key, out var sprite) && sprite)
            {
                return sprite;
            }

            // A null or empty key, or one without a sprite, gives DefaultTouchHint, or DefaultHint
            // when that is unset.
            return DefaultTouchHint ? DefaultTouchHint : DefaultHint;
        }

        public Sprite GetJoystickHintImage()
        {
            return JoystickHint ? JoystickHint : GetTouchHintImage("Move");
        }

        [ContextMenu("GenerateChangeableKey")]
        public void SetUsableKey()
        {
            ChangeableKeys.Clear();
            // Gamepad names come first and PS4 names are added only if not already listed.
            // Keyboard names are added without that check, so a name present in both the gamepad
            // and keyboard dictionaries appears twice.
            foreach (var item in GamepadHintDic)
            {
                if (item.Value != null)
                {
                    ChangeableKeys.Add(item.Key);
                }
            }
            foreach (var item in PS4HintDic)
            {
                if (item.Value != null && !ChangeableKeys.Contains(item.Key))
                {
                    ChangeableKeys.Add(item.Key);
                }
            }
            foreach (var item in KeyHintDic)
            {
                if (item.Value != null)
                {
                    ChangeableKeys.Add(item.Key);
                }
            }
        }

    }
}
