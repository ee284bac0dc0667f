/*
 * Draws one rhythm timing bar. Configure binds it to a request, sets the scale, the input hint
 * sprite and the good and perfect window widths, and activates it. ApplySnapshot then moves the
 * fill and cursor with session progress and keeps a world-space view over its owner. ShowResult
 * writes the localized grade text with an early or late note and may spawn a particle under the
 * view, and ResetForPool undoes the per-session state before the pool takes the object back. The
 * hint sprite depends on the current input mode: a touch image by action name, or the image of the
 * first matching key or button binding.
 */
using System;
using DALROVO.AbilitySystem.TriggerComponents;
using DALROVO.AssetsSystem;
using DALROVO.POBUtilities;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace DALROVO.Rhythm.Presentation
{
    public sealed class RhythmTimingView : MonoBehaviour
    {
        [SerializeField] private Image progressFill;
        [SerializeField] private RectTransform cursor;
        [SerializeField] private RectTransform goodWindow;
        [SerializeField] private RectTransform perfectWindow;
        [SerializeField] private Image inputHint;
        [SerializeField] private TMP_Text resultText;
        [SerializeField] private CanvasGroup canvasGroup;
        private RhythmPresentationRequest request;
        private bool worldSpace;
        /// <summary>
        /// Set only for world-space views whose request has an owner; ApplySnapshot follows it.
        /// </summary>
        private Transform worldOwner;
        /// <summary>
        /// Kept so ResetForPool can return the particle spawned by ShowResult.
        /// </summary>
        private GameObject resultParticle;

        public void Configure(RhythmPresentationRequest value, bool isWorldSpace)
        {
            request = value;
            worldSpace = isWorldSpace;
            worldOwner = isWorldSpace && value.Owner ? value.Owner.transform : null;
            // Scale is floored at 0.01, so a zero or negative setting cannot collapse or mirror
            // the view.
            transform.localScale = Vector3.one * Mathf.Max(0.01f, value.Visual.Scale);
            if (canvasGroup)
            {
                canvasGroup.alpha = 1f;
                // The bar is display only and does not take pointer input.
                canvasGroup.interactable = false;
                canvasGroup.blocksRaycasts = false;
            }
            if (resultText)
                resultText.text = string.Empty;
            if (inputHint)
            {
                inputHint.enabled = value.Visual.ShowInputHint;
                inputHint.raycastTarget = false;
                if (value.Visual.ShowInputHint)
                    inputHint.sprite = ResolveActionSprite(value.JudgeAction);
            }
            // Both windows are sized against the same target time, so with a target of 0.8 s, a
            // 0.2 s good window and a 0.05 s perfect window span the last 25% and 6.25% of the
            // bar.
            SetWindowWidth(goodWindow, value.GoodWindowSeconds,value.TargetTimeSeconds);
            SetWindowWidth(perfectWindow, value.PerfectWindowSeconds,value.TargetTimeSeconds);
            gameObject.SetActive(true);
        }

        public void ApplySnapshot(RhythmSessionSnapshot snapshot)
        {
            float progress = snapshot.Progress01;
            if (progressFill)
                progressFill.fillAmount = progress;
            if (cursor)
            {
                Vector2 anchor = cursor.anchorMin;
                // The cursor's x anchor equals progress, so it runs from the left edge at 0 to the
                // right edge at 1, where the windows sit.
                anchor.x = progress;
                cursor.anchorMin = anchor;
                cursor.anchorMax = anchor;
            }
            // World-space views follow the owner's position on each snapshot, shifted by the
            // configured offset.
            if (worldSpace && worldOwner)
                transform.position = worldOwner.position + request.Visual.WorldOffset;
        }

        public void ShowResult(RhythmResult result)
        {
            RhythmResultStyle style = request.Visual.GetResultStyle(result.Grade);
            if (resultText)
            {
                string fallback = result.Grade switch
                {
                    RhythmGrade.Perfect => "Rhythm_Perfect",
                    RhythmGrade.Good => "Rhythm_Good",
                    _ => "Rhythm_Miss"
                };
                // A style without a text key falls back to the built-in key for the grade; any
                // grade other than Perfect or Good uses the Miss key.
                string key = string.IsNullOrWhiteSpace(style?.TextKey) ? fallback : style.TextKey;
                resultText.text = POBUtilities.LocalizationUtilities.GetText(POBAssets.TextConfig.UIContent, key);
                // Offsets at or below a microsecond count as exact and get no note; a negative
                // signed offset reads as early and a positive one as late.
                if (result.AbsoluteOffsetSeconds > 1e-6)
                {
                    string direction = result.SignedOffsetSeconds < 0d ? "Rhythm_Early" : "Rhythm_Late";
                    resultText.text += " · " + POBUtilities.LocalizationUtilities.GetText(POBAssets.TextConfig.UIContent, direction);
                }
                resultText.color = style?.Color ?? Color.white;
            }
            if (style?.ParticlePrefab)
                resultParticle = AssetsManager.Spawn<GameObject>(style.ParticlePrefab, transform);
        }

        public void ResetForPool()
        {
            request = default;
            worldSpace = false;
            worldOwner = null;
            // The particle is returned to the pool on its own, apart from the view.
            if (resultParticle)
                AssetsManager.ReturnObjectToPool(resultParticle, false, false);
            resultParticle = null;
            if (progressFill)
                progressFill.fillAmount = 0f;
            if (resultText)
                resultText.text = string.Empty;
            if (canvasGroup)
                canvasGroup.alpha = 1f;
        }

        private static void SetWindowWidth(RectTransform rect, double windowSeconds, double targetSeconds)
        {
            // A missing rect or a non-positive target is skipped, which also avoids dividing by
            // zero.
            if (!rect || targetSeconds <= 0d)
                return;
            // Width is the window's share of the target time, clamped to 0..1 and laid from the
            // right edge: a 0.2 s window with a 0.8 s target gives anchors from 0.75 to 1.
            float width = Mathf.Clamp01((float)(windowSeconds / targetSeconds));
            rect.anchorMin = new Vector2(1f - width, rect.anchorMin.y);
            rect.anchorMax = new Vector2(1f, rect.anchorMax.y);
            // Zeroed offsets make the rect fill exactly its anchor span.
            rect.offsetMin = new Vector2(0f, rect.offsetMin.y);
            rect.offsetMax = new Vector2(0f, rect.offsetMax.y);
        }

        private static Sprite ResolveActionSprite(InputTriggerToken token)
        {
            InputHintData hintData = InputHintData.Current;
            // Without hint data, no sprite is chosen.
            if (hintData == null)
                return null;
            InputPresentationMode mode = InputPresentationResolver.Current;
            if (mode == InputPresentationMode.Touch)
            {
                // Listed tokens get a fixed touch action name; any other token uses its enum name.
                string touchActionName = token switch
                {
                    InputTriggerToken.Attack => "Attack",
                    InputTriggerToken.SecondaryAttack => "SecondaryAttack",
                    InputTriggerToken.Skill => "Skill",
                    InputTriggerToken.Ultimate => "Ultimate",
                    _ => token.ToString()
                };
                return hintData.GetTouchHintImage(touchActionName);
            }

            POBInputManager inputManager = POBInputManager.Instance;
            // Missing input settings, an unknown action or an action without bindings all fall
            // back to the default hint.
            if (inputManager == null || inputManager.InputSetting == null)
                return hintData.DefaultHint;
            // The action is looked up by its map path, and the false argument returns null instead
            // of throwing when it is absent.
            string actionPath = "Gameplay/" + token.GetGameplayActionName();
            InputAction action = inputManager.InputSetting.actions.FindAction(actionPath, false);
            if (action is null || action.bindings.Count == 0)
                return hintData.DefaultHint;

            // Touch was handled above, so any mode other than Keyboard looks for gamepad bindings.
            string preferredGroup = mode == InputPresentationMode.Keyboard ? "Keyboard" : "Gamepad";
            for (int i = 0; i < action.bindings.Count; i++)
            {
                InputBinding binding = action.bindings[i];
                // Composites and their parts are skipped, so only single-control bindings can
                // supply the hint.
                if (binding.isComposite || binding.isPartOfComposite)
                    continue;
                // A binding with no groups matches any mode; otherwise its group list must contain
                // the preferred name, ignoring case.
                bool matchesGroup = string.IsNullOrEmpty(preferredGroup) ||
                                    string.IsNullOrEmpty(binding.groups) ||
                                    binding.groups.IndexOf(preferredGroup, StringComparison.OrdinalIgnoreCase) >= 0;
                if (!matchesGroup || string.IsNullOrEmpty(binding.effectivePath))
                    continue;
                // The first matching binding wins, and its effective path, which reflects any
                // override, is turned into a name for the image lookup.
                return hintData.GetHintImage(StringUtilities.GetBindingName(binding.effectivePath));
            }
            return hintData.DefaultHint;
        }
    }
}
