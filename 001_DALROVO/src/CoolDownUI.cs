/*
 * Drives one HUD skill icon from a SkillHandler. InitSkillUI swaps in a handler, moves the
 * FlashIcon subscription from the old stack stat to the new one, and forces a full redraw. Update
 * then polls the handler every frame for the cancel mask, the stack count and border, the icon
 * sweep and the countdown text, and writes to the UI only when a cached value has moved. A
 * separate overlay follows whether the player's action-disable registry blocks this widget's
 * action; it is refreshed both by the registry's Changed event and by per-frame polling. The two
 * flash tweens are built once in Awake, replayed on each flash, and killed in OnDestroy.
 */
using System;
using DALROVO.BuffSystem;
using DALROVO.CoreSystem;
using DALROVO.Skill;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DALROVO
{
    public class CoolDownUI : MonoBehaviour
    {
        [SerializeField] Image bg;
        [SerializeField] Image icon;
        [SerializeField] Image iconMask;
        [SerializeField] Image border;
        [SerializeField] TMP_Text timer;
        [SerializeField] Image buttonMask;

        // Stacked Data
        [SerializeField] TMP_Text currentStacks;
        [SerializeField] Image stacksBorder;
        [SerializeField] GameObject disabledOverlay;

        // Bounce Data
        [SerializeField] Color bgColor;
        /// <summary>
        /// flashDuration is shared by both flash tweens.
        /// </summary>
        [SerializeField] float flashDuration;
        /// <summary>
        /// The start scale the icon snaps to before the scale tween eases it back to Vector3.one.
        /// </summary>
        [SerializeField] Vector3 flashScale;
        [SerializeField] Ease ease;

        /// <summary>
        /// Null means no skill is bound, and UpdateSkillUI does nothing.
        /// </summary>
        SkillHandler sHandler;
        /// <summary>
        /// None means the overlay is never shown.
        /// </summary>
        PlayerActionDisableMask disabledAction;
        /// <summary>
        /// The overlay state last written, so unforced refreshes call SetActive only on a change.
        /// </summary>
        bool lastDisabled;
        /// <summary>
        /// The player whose registry Changed event this widget is subscribed to; it must be unbound
        /// before it is replaced.
        /// </summary>
        Player registeredActionDisablePlayer;
        Tween scaleTween;
        Tween colorTween;

        // Dirty-flag cache: skip SetText/Image writes when the underlying value hasn't moved.
        // Avoids rebuilding TMP meshes + UI Image patches every Update for two HUD skill icons.
        float lastShownDuration = -1f;
        int lastStacks = -1;
        float lastMaskFill = -1f;
        float lastBorderFill = -1f;
        float lastButtonFill = -1f;

        void Awake()
        {
            if (buttonMask)
            {
                // The mask must be Filled for fillAmount to have any effect; it starts empty.
                buttonMask.type = Image.Type.Filled;
                buttonMask.fillAmount = 0;
            }

            if (stacksBorder)
            {
                stacksBorder.type = Image.Type.Filled;
            }

            if (disabledOverlay)
            {
                disabledOverlay.SetActive(false);
            }

            // Player.Instance may still be null here; RefreshDisabledOverlay binds again once a
            // player exists.
            BindToActionDisableRegistry(Player.Instance);
            // SetUpdate(true) runs the flash on unscaled time, so it still plays while timeScale
            // is zero. The tween is paused and kept alive so FlashIcon can restart the same tween
            // instead of building a new one.
            scaleTween = transform
                .DOScale(Vector3.one, flashDuration)
                .SetEase(ease)
                .SetUpdate(true)
                .Pause()
                .SetAutoKill(false);
            colorTween = bg
                .DOColor(bgColor, flashDuration)
                .SetEase(ease)
                .SetUpdate(true)
                .Pause()
                .SetAutoKill(false);
        }

        void OnDestroy()
        {
            if (sHandler != null)
            {
                // Unhook before dropping the reference, or the stack stat would keep calling
                // FlashIcon on a destroyed widget.
                sHandler.CurrentStackStat.OnCurrentValueMax -= FlashIcon;
                sHandler = null;
            }

            scaleTween?.Kill();
            colorTween?.Kill();
            UnbindActionDisableRegistry();
        }

        public void InitSkillUI(SkillHandler handler, PlayerActionDisableMask actionDisableMask)
        {
            // Detaching first keeps exactly one FlashIcon subscription, even when the same handler
            // is passed again.
            if (sHandler != null)
            {
                sHandler.CurrentStackStat.OnCurrentValueMax -= FlashIcon;
            }

            sHandler = handler;
            disabledAction = actionDisableMask;
            BindToActionDisableRegistry(Player.Instance);
            // With no handler the icon keeps its last sprite and fills; only the overlay is
            // refreshed.
            if (sHandler == null)
            {
                RefreshDisabledOverlay(true);
                return;
            }

            handler.CurrentStackStat.OnCurrentValueMax += FlashIcon;

            icon.sprite = sHandler.SkillData.Icon;
            iconMask.fillAmount = 0;
            // forceRefresh rewrites alpha, stack text, border and timer, because the caches may
            // still hold values from the previous handler.
            SetLayerAmount(handler.CoolDownTimer, true);
            RefreshDisabledOverlay(true);
        }

        void Update()
        {
            UpdateSkillUI();
            // Unforced, so the overlay is touched only when the disabled state flips. It also
            // retries binding if the player did not exist yet.
            RefreshDisabledOverlay();
        }

        void UpdateSkillUI()
        {
            if (sHandler == null)
                return;
            // --- Button mask: only write when the fill actually changes.
            if (sHandler.CancelTimer >= 0f)
            {
                float cancelFill = sHandler.CancelTimer / sHandler.SkillData.UltCancelTime;
                if (!Mathf.Approximately(cancelFill, lastButtonFill))
                {
                    buttonMask.fillAmount = cancelFill;
                    lastButtonFill = cancelFill;
                }
            }

            SetLayerAmount(sHandler.CoolDownTimer, false);

            // --- Stacks border ---
            stacksBorder.fillAmount = sHandler.SkillCoolDown <= 0 || sHandler.SkillData.MaxStacks <= 1
                ? 0
                : 1f - (sHandler.CoolDownTimer / sHandler.SkillCoolDown);

            // --- Icon cooldown sweep ---
            if (sHandler.SkillCoolDown > 0)
            {
                // Fraction of the current recharge still to go. Below 1% it snaps to zero, so the
                // sweep clears before the timer reaches exactly zero: 0.05 of 10 gives 0.005,
                // which becomes 0.
                float progress = sHandler.CoolDownTimer / sHandler.SkillCoolDown;
                if (progress < 0.01f)
                {
                    progress = 0;
                }

                // The sweep only shows while no charge is stored; any stack clears it.
                float iconMaskFill = sHandler.CurrentStacks < 1 ? progress : 0f;
                if (!Mathf.Approximately(iconMaskFill, lastMaskFill))
                {
                    iconMask.fillAmount = iconMaskFill;
                    lastMaskFill = iconMaskFill;
                }
            }
        }

        /// <summary>
        /// force rewrites the overlay even when the state is unchanged; init and registry events
        /// use it.
        /// </summary>
        void RefreshDisabledOverlay(bool force = false)
        {
            if (!disabledOverlay)
            {
                return;
            }

            // With no action to watch, the overlay is hidden only on forced calls, and
            // lastDisabled resets so a later mask starts from "enabled".
            if (disabledAction == PlayerActionDisableMask.None)
            {
                if (force)
                {
                    disabledOverlay.SetActive(false);
                }

                lastDisabled = false;
                return;
            }

            // The Unity null check also treats a destroyed registered player as missing, so the
            // widget rebinds to the current instance.
            if (!registeredActionDisablePlayer && Player.Instance)
            {
                BindToActionDisableRegistry(Player.Instance);
            }

            // If neither player exists, isDisabled is false and the overlay hides.
            Player player = registeredActionDisablePlayer ? registeredActionDisablePlayer : Player.Instance;
            bool isDisabled = player && player.IsActionDisabled(disabledAction);
            if (!force && isDisabled == lastDisabled)
            {
                return;
            }

            disabledOverlay.SetActive(isDisabled);
            lastDisabled = isDisabled;
        }

        void BindToActionDisableRegistry(Player player)
        {
            // A repeat call with the same player, including null twice, returns early so the
            // handler is never subscribed twice.
            if (registeredActionDisablePlayer == player)
            {
                return;
            }

            UnbindActionDisableRegistry();
            registeredActionDisablePlayer = player;
            if (registeredActionDisablePlayer)
            {
                registeredActionDisablePlayer.ActionDisableRegistry.Changed += HandleActionDisableChanged;
            }
        }

        void UnbindActionDisableRegistry()
        {
            if (!registeredActionDisablePlayer)
            {
                return;
            }

            registeredActionDisablePlayer.ActionDisableRegistry.Changed -= HandleActionDisableChanged;
            registeredActionDisablePlayer = null;
        }

        void HandleActionDisableChanged()
        {
            RefreshDisabledOverlay(true);
        }

        /// <summary>
        /// Raised when the stack stat reaches its maximum. It snaps scale to flashScale and the
        /// background to white, then restarts the tweens back to Vector3.one and bgColor.
        /// </summary>
        void FlashIcon()
        {
            transform.localScale = flashScale;
            bg.color = Color.white;
            scaleTween.Restart();
            colorTween.Restart();
        }

        /// <summary>
        /// Called with forceRefresh on init and without it every frame; duration is the cooldown
        /// timer shown as text.
        /// </summary>
        void SetLayerAmount(float duration, bool forceRefresh)
        {
            int stacks = sHandler.CurrentStacks;
            int maxStacks = sHandler.MaxStacks;
            bool ready = sHandler.CanTrigger();
            // Alpha is 1 when the skill can trigger and 0.1 otherwise. The border takes the icon's
            // whole colour, not just its alpha.
            if (forceRefresh || !Mathf.Approximately(icon.color.a, ready ? 1f : 0.1f))
            {
                Color iconColor = icon.color;
                iconColor.a = ready ? 1f : 0.1f;
                icon.color = iconColor;
                border.color = iconColor;
            }

            if (forceRefresh || stacks != lastStacks)
            {
                // Single-stack skills show no count.
                currentStacks.text = maxStacks <= 1 ? string.Empty : stacks.ToString();
                lastStacks = stacks;
            }

            if (stacksBorder)
            {
                // The border shows how much of the current recharge is done. A timer of 3 on a
                // 12-second cooldown gives 1 - 0.25 = 0.75. Single-stack skills and skills with no
                // cooldown get 0.
                float fillAmount = maxStacks <= 1 || sHandler.SkillCoolDown <= 0
                    ? 0
                    : 1f - (sHandler.CoolDownTimer / sHandler.SkillCoolDown);
                if (forceRefresh || !Mathf.Approximately(fillAmount, lastBorderFill))
                {
                    stacksBorder.fillAmount = fillAmount;
                    lastBorderFill = fillAmount;
                }
            }

            if (!timer)
            {
                return;
            }

            // The timer text is written on every such frame, because the duration cache does not
            // cover this branch.
            if (stacks != 0 || sHandler.SkillCoolDown <= 0)
            {
                // No countdown to show while a charge is available or the skill has no cooldown.
                timer.text = string.Empty;
                return;
            }

            if (forceRefresh || !Mathf.Approximately(duration, lastShownDuration))
            {
                // Shows one decimal place below one second and none from one second up.
                timer.SetText(duration < 1.0f ? "{0:0.0}" : "{0:0}", duration);
                lastShownDuration = duration;
            }
        }
    }
}
