/*
 * Shows or hides scene objects according to whether one quest's current state equals a chosen
 * state. Objects in the first list are active exactly when it matches, and objects in the second
 * exactly when it does not. The component registers with POBQuestRuntime while enabled and applies
 * the state immediately on enable; Refresh re-applies it on each call.
 */
using System;
using UnityEngine;

namespace DALROVO
{
    public class POBQuestStateGate : MonoBehaviour, IPOBQuestView
    {
        [Header("Quest State")]
        [POBQuestIdDropdown]
        [Tooltip("要监听的任务 ID，必须等于 QuestConfigSO.questId。")]
        [SerializeField] private string questId;
        [Tooltip("匹配后触发显示/隐藏的任务状态。autoSubmit 任务完成解锁通常使用 TheEnd。")]
        [SerializeField] private TelnoLio.Quest.QuestState requiredState = TelnoLio.Quest.QuestState.TheEnd;

        [Header("Objects")]
        [Tooltip("任务状态匹配 requiredState 时启用/显示的对象，例如后续入口、已解锁 NPC、打开的门。")]
        [SerializeField] private GameObject[] enableWhenMatched = Array.Empty<GameObject>();
        [Tooltip("任务状态匹配 requiredState 时禁用/隐藏的对象，例如封锁门、未解锁提示、旧触发器。")]
        [SerializeField] private GameObject[] disableWhenMatched = Array.Empty<GameObject>();

        private void OnEnable()
        {
            POBQuestRuntime.RegisterView(this);
            Refresh();
        }

        private void OnDisable()
        {
            POBQuestRuntime.UnregisterView(this);
        }

        public void Refresh()
        {
            // Equality only, so with TheEnd a quest in any other state counts as unmatched.
            var isMatched = POBQuestRuntime.GetState(questId) == requiredState;

            if (enableWhenMatched != null)
            {
                foreach (var target in enableWhenMatched)
                {
                    // Unity's bool check skips null or destroyed entries in the array.
                    if (target) target.SetActive(isMatched);
                }
            }

            if (disableWhenMatched != null)
            {
                foreach (var target in disableWhenMatched)
                {
                    if (target) target.SetActive(!isMatched);
                }
            }
        }
    }
}
