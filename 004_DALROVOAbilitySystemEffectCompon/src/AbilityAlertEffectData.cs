/*
 * Holds the serialized settings that AbilityAlertEffect reads when it fires. Mode decides which of
 * the other fields matter: Message is read only in Toast and InteractionPrompt modes, UITableKey
 * only in UITableToast mode, and Conversation, EntryId, PanelType and AutoAdvanceDelay only in
 * DialogueAlert mode.
 */
using System;
using PixelCrushers.DialogueSystem;
using DALROVO.AbilitySystem;
using DALROVO.Utilities;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using TelnoLio.UI.Toast;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [Serializable]
    [AbilityComponentDoc(
        category: AbilityComponentDocCategory.Presentation,
        displayName: "提示/对话",
        summary: "触发 Ability 时显示 toast 提示或左上角 Dialogue Alert。",
        detail: "Toast 模式可直接显示文本、UI 表 key 或交互提示。Dialogue Alert 模式使用 Dialogue System 的 Conversation + EntryId，并通过 Effect Target 解析对话发起者，适合死亡掉落、阶段转换和房间流程提示。")]
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class AbilityAlertEffectData : EffectComponentData<AbilityAlertEffect>
    {
        [field: SerializeField] public AbilityAlertPresentationMode Mode { get; private set; }
        [field: SerializeField] public string Message { get; private set; }
        [field: SerializeField] public string UITableKey { get; private set; }
        /// <summary>
        /// Defaults to 2 seconds. The effect raises any value below 0.5 to 0.5.
        /// </summary>
        [field: SerializeField] public float Duration { get; private set; } = 2f;
        /// <summary>
        /// Read only in Toast mode, because the UI-table and prompt calls take no anchor.
        /// </summary>
        [field: SerializeField] public ToastAnchor Anchor { get; private set; } = ToastAnchor.UIBottom;
        [field: SerializeField] public ToastSeverity Severity { get; private set; }
        /// <summary>
        /// A blank or whitespace-only key counts as unset for both this key and DedupeKey.
        /// </summary>
        [field: SerializeField] public string GroupKey { get; private set; }
        [field: SerializeField] public string DedupeKey { get; private set; }
        [field: SerializeField, ConversationPopup(true, false)] public string Conversation { get; private set; }
        /// <summary>
        /// Passed unchanged with Conversation to pick the starting dialogue entry.
        /// </summary>
        [field: SerializeField] public int EntryId { get; private set; }
        [field: SerializeField] public DialoguePanelType PanelType { get; private set; } = DialoguePanelType.Normal;
        /// <summary>
        /// The effect floors this at 0.1 seconds.
        /// </summary>
        [field: SerializeField] public float AutoAdvanceDelay { get; private set; } = 2f;

        /// <summary>
        /// These mode helpers mirror the effect's branches. UsesMessage is true for Toast and
        /// InteractionPrompt, and UsesToastSeverity is true for Toast and UITableToast, since the
        /// prompt call takes no severity.
        /// </summary>
        private bool IsToast => Mode == AbilityAlertPresentationMode.Toast;
        private bool IsUITableToast => Mode == AbilityAlertPresentationMode.UITableToast;
        private bool IsInteractionPrompt => Mode == AbilityAlertPresentationMode.InteractionPrompt;
        private bool IsDialogueAlert => Mode == AbilityAlertPresentationMode.DialogueAlert;
        private bool UsesMessage => IsToast || IsInteractionPrompt;
        private bool UsesToastSeverity => IsToast || IsUITableToast;
    }
}
