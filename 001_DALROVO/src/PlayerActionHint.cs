/*
 * Shows the hint sprite and localized label for one input action and refreshes them whenever the
 * input manager reports a control change. For keyboard and gamepad it resolves the action in the
 * runtime action asset and picks the binding in the current binding group, or the named composite
 * part. It then turns that binding's effective path into a short control name and asks
 * InputHintData for the sprite. In touch mode it maps the action name to a touch key instead and
 * hides the Confirm, Cancel and Off hints. If the hint config is not loaded at enable time, it
 * awaits the deferred startup configs and refreshes once they arrive.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;

namespace DALROVO
{
    public class PlayerActionHint : MonoBehaviour
    {
        [SerializeField] private InputActionReference actionReference;
        [SerializeField] private Image image;
        [SerializeField] private TextMeshProUGUI text;
        [SerializeField] private string localName;
        [SerializeField] private string compositeName;

        /// <summary>
        /// Read through properties on every use, so configs that finish loading after enable are
        /// picked up.
        /// </summary>
        private static InputHintData hintData => InputHintData.Current;
        private static TextConfig textConfig => POBAssets.TextConfig;

        void Awake()
        {
            // A serialized image wins; otherwise the first Image found on this object or its
            // children is used.
            if (image)
            {
                return;
            }
            image = GetComponentInChildren<Image>();
            if(!image)
                Debug.LogWarning("No image comp on " + name);
        }

        private void OnEnable()
        {
            // Subscribed while enabled and removed in OnDisable, so inactive hints ignore control
            // changes. The immediate call covers the state at enable time.
            DALROVO.POBInputManager.OnControlChange += SetImageByControl;
            SetImageByControl();
            ApplyLocalizedText();
            if (image && hintData)
                image.color = hintData.HintDefaultColor;
            // Without hint data the sprite and color cannot be set yet, so a refresh is scheduled
            // for after the configs load.
            if (!hintData)
                RefreshWhenHintDataReadyAsync().Forget();
        }

        private void OnDisable()
        {
            DALROVO.POBInputManager.OnControlChange -= SetImageByControl;
        }

        public void SetReference(InputActionReference reference)
        {
            actionReference = reference;
            // While inactive, the refresh is left to OnEnable.
            if (isActiveAndEnabled)
                SetImageByControl();
        }

        /// <summary>
        /// Looks the action up by ID in the runtime asset so its binding overrides are shown, and
        /// falls back to the referenced action if it is not found. A missing reference or action
        /// yields null.
        /// </summary>
        internal static InputAction ResolveDisplayAction(InputActionReference reference, InputActionAsset runtimeActions)
        {
            InputAction referencedAction = reference ? reference.action : null;
            if (referencedAction == null)
            {
                return null;
            }

            if (runtimeActions == null)
            {
                return referencedAction;
            }

            return runtimeActions.FindAction(referencedAction.id) ?? referencedAction;
        }

        private async UniTaskVoid RefreshWhenHintDataReadyAsync()
        {
            try
            {
                await POBAssets.LoadDeferredStartupConfigsAsync();
            }
            catch (Exception exception)
            {
                // On failure it logs and leaves the hint as it is.
                Debug.LogWarning($"[PlayerActionHint] Failed to load input hint config: {exception.Message}");
                return;
            }

            // After the await the component may have been destroyed or disabled; the Unity null
            // check on this catches destruction.
            if (!this || !isActiveAndEnabled)
            {
                return;
            }

            ApplyLocalizedText();
            SetImageByControl();
            if (image && hintData)
            {
                image.color = hintData.HintDefaultColor;
            }
        }

        private void ApplyLocalizedText()
        {
            TextConfig loadedTextConfig = textConfig;
            if (text && loadedTextConfig)
            {
                text.text = DALROVO.POBUtilities.LocalizationUtilities.GetText(loadedTextConfig.UIContent, localName);
            }
        }

        /// <summary>
        /// Returns the first binding whose groups include control. With no compositeName only
        /// non-composite bindings qualify; otherwise only composite parts with that name do. No
        /// match, a null action or an empty control gives 0, the first binding.
        /// </summary>
        int GetBindIndex(InputAction action, string control)
        {
            if (action == null || string.IsNullOrEmpty(control))
                return 0;
            for (int i = 0; i < action.bindings.Count; i++)
            {
                InputBinding inputBinding = action.bindings[i];
                if (BindingMatchesControl(inputBinding.groups, control))
                {
                    if (string.IsNullOrEmpty(compositeName)
                        && !inputBinding.isPartOfComposite)
                    {
                        return i;
                    }
                    if (inputBinding.isPartOfComposite
                        && inputBinding.name == compositeName)
                    {
                        return i;
                    }
                }
            }
            return 0;
        }

        const string CloseHintLocalizationKey = "Off";

        void SetImageByControl()
        {
            InputPresentationMode presentationMode = InputPresentationResolver.Current;
            bool shouldShow = ShouldShowForPresentation(localName, presentationMode);
            // Visibility is set before the early returns, so touch-hidden hints stay disabled even
            // when nothing else is updated.
            SetPresentationVisible(shouldShow);

            if (!shouldShow || !image || actionReference == null || hintData == null)
            {
                return;
            }

            if (presentationMode == InputPresentationMode.Touch)
            {
                image.sprite = ResolveTouchHintSprite(actionReference, hintData);
                return;
            }

            POBInputManager inputManager = PersistentSingleton<POBInputManager>.Instance;
            if (inputManager == null || inputManager.InputSetting == null)
            {
                image.sprite = hintData.DefaultHint;
                return;
            }

            InputAction displayAction = ResolveDisplayAction(actionReference, inputManager.InputSetting.actions);
            // bindings is a struct, so default stands for an empty array when there is no action,
            // and its Count of 0 sends it to DefaultHint.
            var bindings = displayAction?.bindings ?? default;
            if (displayAction == null || bindings.Count == 0)
            {
                image.sprite = hintData.DefaultHint;
                return;
            }

            string bindingGroup = InputPresentationResolver.GetBindingGroup(presentationMode);
            int bindIndex = GetBindIndex(displayAction, bindingGroup);
            int safeBindIndex = Mathf.Clamp(bindIndex, 0, bindings.Count - 1);

            // effectivePath includes any override path, so a rebound key shows its new control.
            string effectivePath = bindings[safeBindIndex].effectivePath;
            if (string.IsNullOrEmpty(effectivePath))
            {
                image.sprite = hintData.DefaultHint;
                return;
            }

            // Uses the same short-name conversion as FindAllKey, so the string matches the
            // dictionary keys.
            string keyString = InputControlPath.ToHumanReadableString(
                effectivePath, InputControlPath.HumanReadableStringOptions.UseShortNames);
            image.sprite = hintData.GetHintImage(keyString);
        }

        internal static bool ShouldShowForPresentation(string hintName, InputPresentationMode presentationMode)
        {
            if (presentationMode != InputPresentationMode.Touch)
            {
                return true;
            }

            // Touch mode hides Confirm, Cancel and the Off hint, compared case-insensitively;
            // every other mode shows all hints.
            return !string.Equals(hintName, "Confirm", StringComparison.OrdinalIgnoreCase)
                   && !string.Equals(hintName, "Cancel", StringComparison.OrdinalIgnoreCase)
                   && !string.Equals(hintName, CloseHintLocalizationKey, StringComparison.OrdinalIgnoreCase);
        }

        void SetPresentationVisible(bool visible)
        {
            if (image)
            {
                image.enabled = visible;
            }

            if (text)
            {
                text.enabled = visible;
            }
        }

        static bool BindingMatchesControl(string groups, string control)
        {
            if (string.IsNullOrWhiteSpace(groups) || string.IsNullOrWhiteSpace(control))
            {
                return false;
            }

            // groups holds binding groups joined by InputBinding.Separator. Each one is trimmed
            // and compared ignoring case, so "Keyboard; Gamepad" matches "gamepad".
            string[] splitGroups = groups.Split(InputBinding.Separator);
            for (int i = 0; i < splitGroups.Length; i++)
            {
                if (string.Equals(splitGroups[i].Trim(), control, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Maps action names case-insensitively to touch hint keys and accepts Interactive and
        /// PlayerInventory as aliases. Primary and Secondary become Attack and SecondaryAttack, and
        /// unknown names give null.
        /// </summary>
        internal static string ResolveTouchHintKey(string actionName)
        {
            if (string.Equals(actionName, "Move", StringComparison.OrdinalIgnoreCase))
            {
                return "Move";
            }
            if (string.Equals(actionName, "Primary", StringComparison.OrdinalIgnoreCase))
            {
                return "Attack";
            }
            if (string.Equals(actionName, "Secondary", StringComparison.OrdinalIgnoreCase))
            {
                return "SecondaryAttack";
            }
            if (string.Equals(actionName, "Jump", StringComparison.OrdinalIgnoreCase))
            {
                return "Jump";
            }
            if (string.Equals(actionName, "Dash", StringComparison.OrdinalIgnoreCase))
            {
                return "Dash";
            }
            if (string.Equals(actionName, "Skill", StringComparison.OrdinalIgnoreCase))
            {
                return "Skill";
            }
            if (string.Equals(actionName, "Ultimate", StringComparison.OrdinalIgnoreCase))
            {
                return "Ultimate";
            }
            if (string.Equals(actionName, "Interact", StringComparison.OrdinalIgnoreCase)
                || string.Equals(actionName, "Interactive", StringComparison.OrdinalIgnoreCase))
            {
                return "Interact";
            }
            if (string.Equals(actionName, "Pause", StringComparison.OrdinalIgnoreCase))
            {
                return "Pause";
            }
            if (string.Equals(actionName, "Inventory", StringComparison.OrdinalIgnoreCase)
                || string.Equals(actionName, "PlayerInventory", StringComparison.OrdinalIgnoreCase))
            {
                return "Inventory";
            }

            return null;
        }

        private static Sprite ResolveTouchHintSprite(InputActionReference reference, InputHintData data)
        {
            // A missing reference or action gives a null key, which GetTouchHintImage turns into
            // the default touch sprite. Move uses the joystick sprite instead.
            string touchHintKey = ResolveTouchHintKey(reference && reference.action != null ? reference.action.name : null);
            if (touchHintKey == "Move")
            {
                return data.GetJoystickHintImage();
            }

            return data.GetTouchHintImage(touchHintKey);
        }
    }
}
