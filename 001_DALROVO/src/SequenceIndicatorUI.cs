/*
 * Builds and animates one row of step icons for an input sequence. SetSequence creates one slot
 * per token, with either a per-step override sprite or a sprite looked up from the current input
 * bindings, and marks the UI active. UpdateProgress recolors the slots and punches the active one.
 * On completion it turns every slot to the completed color and fades out, then runs the callback
 * set through SetFadeCompleteCallback. UpdateTimeout is meant to be called every frame by the
 * owner and drains the timeout bar. isActive gates progress and timeout updates; ResetForPool and
 * Hide tear down the slots, the tweens and the callback.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using DALROVO.AbilitySystem.TriggerComponents;
using DALROVO.POBUtilities;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace DALROVO
{
    public class SequenceIndicatorUI : MonoBehaviour
    {
        [SerializeField] private Transform stepContainer;
        [SerializeField] private Image stepSlotTemplate;
        [SerializeField] private Image timeoutBar;
        [SerializeField] private CanvasGroup canvasGroup;

        /// <summary>
        /// Added to unit scale for the punch, so 0.3 swings the active slot out toward 1.3 and
        /// back.
        /// </summary>
        [SerializeField] private float stepPunchScale = 0.3f;
        [SerializeField] private float stepPunchDuration = 0.25f;
        [SerializeField] private float completeFadeDuration = 0.4f;

        private readonly List<Image> stepSlots = new();
        private SequenceVisualConfig config;
        private float timeoutEndTime;
        private float timeoutDuration;
        /// <summary>
        /// Set by SetSequence. Cleared when the fade finishes, and by ResetForPool and Hide.
        /// </summary>
        private bool isActive;
        private Sequence fadeSequence;
        /// <summary>
        /// Fires at most once, then is cleared.
        /// </summary>
        private Action onFadeComplete;

        private void Awake()
        {
            // The template is hidden so it never shows up as an extra slot; CreateSlot turns on
            // each clone.
            if (stepSlotTemplate)
                stepSlotTemplate.gameObject.SetActive(false);
        }
        public void SetSequence(InputTriggerToken[] fullSequence, SequenceVisualConfig visualConfig)
        {
            config = visualConfig;
            // A pooled instance may still hold slots from its last sequence, so they are destroyed
            // first.
            ClearSlots();

            if (canvasGroup)
            {
                canvasGroup.alpha = 1f;
                canvasGroup.blocksRaycasts = false;
            }

            var hintData = ConfigInitSingleton<InputHintData>.Current;

            for (var i = 0; i < fullSequence.Length; i++)
            {
                var slot = CreateSlot();

                // The override is used only where the array has a non-null entry at this index.
                // With 2 overrides and 4 tokens, steps 2 and 3 fall back to the bound sprite.
                if (visualConfig.StepIconOverrides != null && i < visualConfig.StepIconOverrides.Length &&
                    visualConfig.StepIconOverrides[i] != null)
                    slot.sprite = visualConfig.StepIconOverrides[i];
                else
                    slot.sprite = GetActionSprite(fullSequence[i], hintData);

                // Before any progress arrives, the first step is shown as active.
                slot.color = i == 0 ? visualConfig.ActiveColor : visualConfig.PendingColor;
                stepSlots.Add(slot);
            }

            if (timeoutBar)
                timeoutBar.fillAmount = 1f;

            isActive = true;
            gameObject.SetActive(true);
        }

        public void UpdateProgress(int currentIndex, SequenceProgressType type, float endTime, float duration)
        {
            if (!isActive)
                return;

            timeoutEndTime = endTime;
            timeoutDuration = duration;

            switch (type)
            {
                case SequenceProgressType.StepCompleted:
                    // currentIndex is the step now awaited. With 4 slots and index 2, slots 0 and
                    // 1 are completed, slot 2 is active and punched, and slot 3 is pending.
                    for (var i = 0; i < stepSlots.Count; i++)
                    {
                        if (i < currentIndex)
                        {
                            stepSlots[i].color = config.CompletedColor;
                        }
                        else if (i == currentIndex)
                        {
                            stepSlots[i].color = config.ActiveColor;
                            // Killing the tween and resetting scale first stops repeated punches
                            // from leaving the slot scaled up.
                            stepSlots[i].transform.DOKill();
                            stepSlots[i].transform.localScale = Vector3.one;
                            stepSlots[i].transform.DOPunchScale(Vector3.one * stepPunchScale, stepPunchDuration)
                                .SetLink(stepSlots[i].gameObject);
                        }
                        else
                        {
                            stepSlots[i].color = config.PendingColor;
                        }
                    }

                    break;

                case SequenceProgressType.Completed:
                    for (var i = 0; i < stepSlots.Count; i++)
                        stepSlots[i].color = config.CompletedColor;

                    PlayFadeOut();
                    break;

                case SequenceProgressType.Reset:
                    ResetVisual();
                    break;
            }
        }

        public void UpdateTimeout()
        {
            // Returns early with no bar, when disabled by config, or with no duration, which also
            // avoids dividing by zero below.
            if (!isActive || !config.ShowTimeout || timeoutBar == null || timeoutDuration <= 0f)
                return;

            var remaining = timeoutEndTime - Time.unscaledTime;
            if (remaining < 0f)
                remaining = 0f;

            // Example: duration 2, end time 10 and now 9.5 give 0.5 / 2 = 0.75. After the end time
            // the bar stays at 0.
            timeoutBar.fillAmount = remaining / timeoutDuration;
        }

        public void SetFadeCompleteCallback(Action callback)
        {
            // Replaces any earlier callback, since only the last one is kept.
            onFadeComplete = callback;
        }

        /// <summary>
        /// Same teardown as Hide, except that the GameObject's active state is left to the pool.
        /// </summary>
        public void ResetForPool()
        {
            isActive = false;
            onFadeComplete = null;
            KillTweens();
            ClearSlots();
            if (timeoutBar)
                timeoutBar.fillAmount = 1f;
            if (canvasGroup)
                canvasGroup.alpha = 1f;
        }

        public void Hide()
        {
            isActive = false;
            onFadeComplete = null;
            KillTweens();
            ClearSlots();
            if (timeoutBar)
                timeoutBar.fillAmount = 1f;
            if (canvasGroup)
                canvasGroup.alpha = 1f;
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Keeps the slots and config but restores the starting look. Zeroing the duration stops
        /// UpdateTimeout until the next progress call sets it again.
        /// </summary>
        private void ResetVisual()
        {
            for (var i = 0; i < stepSlots.Count; i++)
            {
                stepSlots[i].color = i == 0 ? config.ActiveColor : config.PendingColor;
                stepSlots[i].transform.DOKill();
                stepSlots[i].transform.localScale = Vector3.one;
            }

            if (timeoutBar)
                timeoutBar.fillAmount = 1f;
            timeoutEndTime = 0f;
            timeoutDuration = 0f;
        }

        private void PlayFadeOut()
        {
            fadeSequence?.Kill();
            // SetLink kills the sequence when this GameObject is destroyed.
            fadeSequence = DOTween.Sequence().SetLink(gameObject);
            // Holds the completed colors for 0.3 s before fading. Without a canvas group the
            // sequence is only this wait.
            fadeSequence.AppendInterval(0.3f);
            if (canvasGroup)
                fadeSequence.Append(canvasGroup.DOFade(0f, completeFadeDuration));
            fadeSequence.OnComplete(() =>
            {
                // isActive is cleared before the callback, so the owner's teardown finds the UI
                // already inactive.
                isActive = false;
                onFadeComplete?.Invoke();
                onFadeComplete = null;
            });
        }

        private Image CreateSlot()
        {
            Image slot;
            if (stepSlotTemplate)
            {
                slot = Instantiate(stepSlotTemplate, stepContainer);
            }
            else
            {
                // Without a template, a bare Image slot is created under the container.
                var go = new GameObject("StepSlot", typeof(RectTransform), typeof(Image));
                go.transform.SetParent(stepContainer, false);
                slot = go.GetComponent<Image>();
            }

            slot.gameObject.SetActive(true);
            slot.preserveAspect = true;

            return slot;
        }

        private void ClearSlots()
        {
            foreach (var slot in stepSlots)
            {
                if (slot)
                {
                    slot.transform.DOKill();
                    // Destroy takes effect at the end of the frame; the list is cleared at once
                    // below.
                    Destroy(slot.gameObject);
                }
            }

            stepSlots.Clear();
        }

        private void KillTweens()
        {
            fadeSequence?.Kill();
            fadeSequence = null;

            foreach (var slot in stepSlots)
            {
                if (slot)
                    slot.transform.DOKill();
            }
        }

        private static Sprite GetActionSprite(InputTriggerToken actionToken, InputHintData hintData)
        {
            // Null hint data yields a null sprite rather than the default hint.
            if (hintData == null)
                return null;

            var effectiveMode = InputPresentationResolver.Current;

            if (effectiveMode == InputPresentationMode.Touch)
                return GetTouchActionSprite(actionToken, hintData);

            var manager = POBInputManager.Instance;
            if (manager == null || manager.InputSetting == null)
                return hintData.DefaultHint;

            // Actions are looked up by name in the Gameplay map.
            var actionName = "Gameplay/" + InputTriggerTokenUtility.GetGameplayActionName(actionToken);
            var action = manager.InputSetting.actions.FindAction(actionName);

            if (action == null)
                return hintData.DefaultHint;

            var bindings = action.bindings;
            if (bindings.Count == 0)
                return hintData.DefaultHint;

            var allowedGroup = InputPresentationResolver.GetBindingGroup(effectiveMode);

            for (var i = 0; i < bindings.Count; i++)
            {
                var binding = bindings[i];

                // Move tokens match only composite parts whose name fits the direction; any other
                // token skips composite parts. Move itself accepts every part, so the first part
                // in binding order wins.
                if (InputTriggerTokenUtility.IsMoveToken(actionToken))
                {
                    if (!binding.isPartOfComposite)
                        continue;
                    if (!BindingMatchesMoveDirection(binding.name, actionToken))
                        continue;
                }
                else if (binding.isPartOfComposite)
                {
                    continue;
                }

                // A binding with no groups, or a null allowed group, passes this filter.
                if (allowedGroup != null &&
                    !string.IsNullOrEmpty(binding.groups) &&
                    !BindingMatchesScheme(binding.groups, allowedGroup))
                {
                    continue;
                }

                var effectivePath = binding.effectivePath;
                if (string.IsNullOrEmpty(effectivePath))
                    continue;

                var key = StringUtilities.GetBindingName(effectivePath);
                // The first binding that passes every filter decides the sprite; later bindings
                // are never checked.
                return hintData.GetHintImage(key);
            }

            return hintData.DefaultHint;
        }

        internal static string ResolveTouchHintKey(InputTriggerToken actionToken)
        {
            // Every move token, Move included, maps to the single key "Move".
            if (InputTriggerTokenUtility.IsMoveToken(actionToken))
                return "Move";

            return actionToken switch
            {
                InputTriggerToken.Attack => "Attack",
                InputTriggerToken.SecondaryAttack => "SecondaryAttack",
                InputTriggerToken.Jump => "Jump",
                InputTriggerToken.Dash => "Dash",
                InputTriggerToken.Skill => "Skill",
                InputTriggerToken.Ultimate => "Ultimate",
                InputTriggerToken.Interact => "Interact",
                InputTriggerToken.Pause => "Pause",
                InputTriggerToken.Inventory => "Inventory",
                _ => null
            };
        }

        private static Sprite GetTouchActionSprite(InputTriggerToken actionToken, InputHintData hintData)
        {
            var key = ResolveTouchHintKey(actionToken);
            // Move tokens use the joystick image; all other tokens look up a touch hint by key.
            return key == "Move"
                ? hintData.GetJoystickHintImage()
                : hintData.GetTouchHintImage(key);
        }

        private static bool BindingMatchesMoveDirection(string bindingName, InputTriggerToken actionToken)
        {
            return actionToken switch
            {
                InputTriggerToken.Move => true,
                InputTriggerToken.MoveUp => string.Equals(bindingName, "up", StringComparison.OrdinalIgnoreCase),
                InputTriggerToken.MoveDown => string.Equals(bindingName, "down", StringComparison.OrdinalIgnoreCase),
                InputTriggerToken.MoveLeft => string.Equals(bindingName, "left", StringComparison.OrdinalIgnoreCase),
                InputTriggerToken.MoveRight => string.Equals(bindingName, "right", StringComparison.OrdinalIgnoreCase),
                _ => false
            };
        }

        private static bool BindingMatchesScheme(string groups, string scheme)
        {
            if (string.IsNullOrEmpty(groups) || string.IsNullOrEmpty(scheme))
                return false;

            // Groups is a ';'-separated list, so "Keyboard;Gamepad" matches "gamepad" after
            // trimming and ignoring case.
            var parts = groups.Split(';');
            foreach (var part in parts)
                if (string.Equals(part.Trim(), scheme, StringComparison.OrdinalIgnoreCase))
                    return true;

            return false;
        }

        private void OnDestroy()
        {
            // Kills the fade sequence and slot tweens before the object goes away.
            KillTweens();
        }
    }
}
