/*
 * Turns an ability trigger into a UI alert. The configured mode picks a toast, a UI-table toast,
 * an interaction prompt or a left-side dialogue alert. Each branch quietly shows nothing when the
 * string it needs is blank, and raises too-short durations to a floor first. Only the dialogue
 * branch uses the effect target, which it resolves through TryResolveTarget.
 */
using Cysharp.Threading.Tasks;
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    /// <summary>
    /// Ability effect that displays alert UI as a presentation side effect.
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class AbilityAlertEffect : EffectComponent<AbilityAlertEffectData>
    {
        /// <summary>
        /// Mode values outside the four handled cases log a warning instead of throwing, so a bad
        /// asset never breaks the effect chain.
        /// </summary>
        public override void ExecuteEffect(Core target)
        {
            switch (data.Mode)
            {
                case AbilityAlertPresentationMode.Toast:
                    ShowToast();
                    break;
                case AbilityAlertPresentationMode.UITableToast:
                    ShowUITableToast();
                    break;
                case AbilityAlertPresentationMode.InteractionPrompt:
                    ShowInteractionPrompt();
                    break;
                case AbilityAlertPresentationMode.DialogueAlert:
                    ShowDialogueAlert(target);
                    break;
                default:
                    Debug.LogWarning($"[AbilityAlertEffect] Unknown alert mode: {data.Mode}");
                    break;
            }
        }

        private void ShowToast()
        {
            if (string.IsNullOrWhiteSpace(data.Message))
                return;

            // Durations below half a second are raised to 0.5, so a Duration of 0.2 still shows
            // for 0.5 seconds.
            float duration = Mathf.Max(0.5f, data.Duration);
            bool hasGroup = !string.IsNullOrWhiteSpace(data.GroupKey);
            bool hasDedupe = !string.IsNullOrWhiteSpace(data.DedupeKey);

            // A group key wins over a dedupe key. With both set, the dedupe key travels along with
            // the group call. A dedupe key alone uses ShowUnique, and with neither set the plain
            // Show is used.
            if (hasGroup)
            {
                POBAlert.ShowGroup(data.Message, data.GroupKey, duration, data.Severity, data.Anchor,
                    hasDedupe ? data.DedupeKey : null);
            }
            else if (hasDedupe)
            {
                POBAlert.ShowUnique(data.Message, data.DedupeKey, duration, data.Severity, data.Anchor);
            }
            else
            {
                POBAlert.Show(data.Message, duration, data.Severity, data.Anchor);
            }
        }

        private void ShowUITableToast()
        {
            if (string.IsNullOrWhiteSpace(data.UITableKey))
                return;

            // The Anchor field is not passed here, so UI-table toasts use whatever position
            // ShowUITable chooses.
            POBAlert.ShowUITable(data.UITableKey, Mathf.Max(0.5f, data.Duration), data.Severity);
        }

        private void ShowInteractionPrompt()
        {
            if (string.IsNullOrWhiteSpace(data.Message))
                return;

            POBAlert.ShowInteractionPrompt(data.Message, Mathf.Max(0.5f, data.Duration));
        }

        private void ShowDialogueAlert(Core target)
        {
            // Both a conversation name and a resolvable target are required. Without either, the
            // alert is skipped without a warning.
            if (string.IsNullOrWhiteSpace(data.Conversation)
                || !TryResolveTarget(target, out Core dialogueTarget))
            {
                return;
            }

            // If no NPCManager instance exists, the null-conditional call does nothing. The
            // auto-advance delay is floored at 0.1 seconds.
            NPCManager.Instance?.StartAlertDialogue(
                dialogueTarget.transform,
                data.PanelType,
                data.Conversation,
                data.EntryId,
                Mathf.Max(0.1f, data.AutoAdvanceDelay));
        }
    }
}
