using TelnoLio.Quest;
using TelnoLio.Trigger;
using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO
{
    /// <summary>接取指定任务。</summary>
    /// <remarks>运行时转调 POBQuestRuntime.TryAcceptQuestAsync。</remarks>
    [Serializable, MovedFrom(true, null, "POB.Runtime", null)] public class AcceptQuestAction : TriggerAction { [Tooltip("要接取的任务 ID，必须等于 QuestConfigSO.questId。任务配置需要已通过 QuestConfig Addressables label 加载。"), POBQuestIdDropdown, Header("任务")] public string QuestId; public override async void Execute(GameObject owner, GameObject activator) { if (string.IsNullOrWhiteSpace(QuestId)) return; await POBQuestRuntime.TryAcceptQuestAsync(QuestId); } }

    /// <summary>发送任务事件。</summary>
    /// <remarks>用于 Kill、ObtainItems、Reach、Interact 等不完全依赖节点完成的玩法条件。</remarks>
    [Serializable, MovedFrom(true, null, "POB.Runtime", null)] public class QuestEventAction : TriggerAction { [Header("任务事件"), QuestEventNameDropdown, Tooltip("要发送的任务事件名。常用值：Quest.Interacted、Quest.LocationReached、Quest.EntityKilled、Quest.ItemObtained。")] public string EventName = "Quest.Interacted"; [Tooltip("事件目标 ID，必须与任务条件中的目标字段一致，例如 Kill.TargetId、Reach.LocationId 或 Interact.TargetId。")] public string TargetId; [Min(1), Tooltip("本次事件增加的进度数量。通常为 1。")] public int Amount = 1; public override void Execute(GameObject owner, GameObject activator) => POBQuestRuntime.TryProcessConditionEvent(EventName, TargetId, Mathf.Max(1, Amount)); }

    /// <summary>开始 Dialogue System 对话。</summary>
    /// <remarks>Alert 类型用于左上角提示式对话。</remarks>
    [Serializable, MovedFrom(true, null, "POB.Runtime", null)] public class StartDialogueAction : TriggerAction { [Tooltip("对话面板类型。Alert 用于左上角提示式对话。")] public DialoguePanelType PanelType = DialoguePanelType.Alert; [Tooltip("Dialogue Conversation 名称。用于触发左上角 Alert 对话。")] public string Conversation; [Tooltip("Dialogue Entry ID。通常为 0 或指定节点 ID。")] public int EntryId; [Tooltip("自动推进到下一句的等待秒数。")] public float AutoAdvanceDelay = 2f; public override void Execute(GameObject owner, GameObject activator) { if (owner == null || string.IsNullOrEmpty(Conversation)) return; NPCManager.Instance?.StartAlertDialogue(owner.transform, PanelType, Conversation, EntryId, AutoAdvanceDelay); } }

    /// <summary>提交已可完成的任务。</summary>
    /// <remarks>运行时转调 POBQuestRuntime.TrySubmitQuestAsync。</remarks>
    [Serializable, MovedFrom(true, null, "POB.Runtime", null)] public class SubmitQuestAction : TriggerAction { [Tooltip("要正常提交的任务 ID，必须等于 QuestConfigSO.questId。只有任务处于 Successful 状态时才会提交。"), POBQuestIdDropdown, Header("任务")] public string QuestId; public override async void Execute(GameObject owner, GameObject activator) { if (string.IsNullOrWhiteSpace(QuestId)) return; await POBQuestRuntime.TrySubmitQuestAsync(QuestId); } }

    /// <summary>发送 Steam 成就解锁信号。</summary>
    [Serializable, MovedFrom(true, null, "POB.Runtime", null)] public class TriggerAchievementAction : TriggerAction { [Tooltip("Steam achievement ID")] public string AchievementId; public override void Execute(GameObject owner, GameObject activator) { if (string.IsNullOrEmpty(AchievementId)) return; POBObjectiveSignalHub.EmitAchievementUnlocked(AchievementId, false); } }

    /// <summary>判断任务是否已接取或已完成。</summary>
    [Serializable, MovedFrom(true, null, "POB.Runtime", null)] public class POBHasQuestCondition : TriggerCondition { [Tooltip("要检查的任务 ID，必须等于 QuestConfigSO.questId。Active 或 Successful 视为已接取。"), POBQuestIdDropdown, Header("任务")] public string QuestId; [Tooltip("取反。勾选后表示任务未接取/未进行时条件通过。")] public bool Invert; public override bool Evaluate(GameObject owner, GameObject activator) { if (string.IsNullOrWhiteSpace(QuestId)) return false; QuestState state = POBQuestRuntime.GetState(QuestId); bool active = state == QuestState.Active || state == QuestState.Successful; return Invert && state != QuestState.Active && state != QuestState.Successful || !Invert && active; } }

    /// <summary>判断任务是否处于指定状态。</summary>
    /// <remarks>推荐用 Successful 控制手动提交入口；用 TheEnd 控制提交后的后续解锁。</remarks>
    [Serializable, MovedFrom(true, null, "POB.Runtime", null)] public class POBQuestStateCondition : TriggerCondition { [Tooltip("要检查的任务 ID，必须等于 QuestConfigSO.questId。"), POBQuestIdDropdown, Header("任务状态")] public string QuestId; [Tooltip("要求的任务状态。Successful 适合手动提交入口，TheEnd 适合已彻底完成后的后续解锁。")] public QuestState RequiredState; [Tooltip("取反。勾选后表示任务不是 Required State 时条件通过。")] public bool Invert; public override bool Evaluate(GameObject owner, GameObject activator) { if (string.IsNullOrWhiteSpace(QuestId)) return false; bool matches = POBQuestRuntime.GetState(QuestId) == RequiredState; return Invert && !matches || !Invert && matches; } }
}
