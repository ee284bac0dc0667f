/*
 * Shows toast alerts when EventManager raises quest accepted, completed or submitted events, each
 * gated by its own inspector flag. Events are received only between OnEnable and OnDisable. Each
 * questId is mapped to its config through POBQuestRuntime, and the message is formatted by
 * POBQuestLocalization. A static counter, raised by SuppressAcceptedAlertsScope and lowered when
 * the returned object is disposed, marks acceptances as system-automatic. Those acceptances are
 * then governed by showSystemAutoAcceptedAlert instead of the manual flag.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;
using TelnoLio.Core;
using TelnoLio.Quest;
using TelnoLio.UI.Toast;
using DALROVO.UI;

namespace DALROVO
{
    public class POBQuestNotifier : MonoBehaviour
    {
        [Header("任务提示策略")]
        [Tooltip("手动、触发点、Dialogue 或 Console 接取任务时显示接取提示。")]
        [FormerlySerializedAs("showAcceptedAlert")]
        [SerializeField] private bool showManualAcceptedAlert = true;
        [Tooltip("系统启动时自动接取任务时是否显示接取提示。默认关闭，避免加载完成后打扰玩家。")]
        [SerializeField] private bool showSystemAutoAcceptedAlert;
        [Tooltip("任务条件完成时显示完成提示。")]
        [SerializeField] private bool showCompletedAlert = true;
        [Tooltip("任务正常提交时显示提交提示。默认关闭，避免 autoSubmit 任务重复提示。")]
        [SerializeField] private bool showSubmittedAlert;
        [Tooltip("提示显示时长，最小 0.5 秒。")]
        [SerializeField] private float alertDuration = 2f;

        /// <summary>
        /// Static, so it is shared by every notifier instance; nested scopes stack, and two open
        /// scopes keep suppression on until both are disposed.
        /// </summary>
        private static int acceptedAlertSuppressionDepth;

        private static bool IsAcceptedAlertSuppressed => acceptedAlertSuppressionDepth > 0;

        /// <summary>
        /// The returned object must be disposed, typically with a using block, or suppression stays
        /// on for every later acceptance.
        /// </summary>
        public static IDisposable SuppressAcceptedAlertsScope()
        {
            acceptedAlertSuppressionDepth++;
            return new AcceptedAlertSuppressionScope();
        }

        private void OnEnable()
        {
            EventManager.Subscribe<string>("Quest.Accepted", OnAccepted);
            EventManager.Subscribe<string>("Quest.Completed", OnCompleted);
            EventManager.Subscribe<string>("Quest.Submitted", OnSubmitted);
        }

        private void OnDisable()
        {
            // Unsubscribing mirrors OnEnable so a disabled or destroyed notifier is not called
            // back.
            EventManager.Unsubscribe<string>("Quest.Accepted", OnAccepted);
            EventManager.Unsubscribe<string>("Quest.Completed", OnCompleted);
            EventManager.Unsubscribe<string>("Quest.Submitted", OnSubmitted);
        }

        private void OnAccepted(string questId)
        {
            // Suppression does not simply drop the alert; it switches which flag decides whether
            // to show it.
            if (IsAcceptedAlertSuppressed)
            {
                if (showSystemAutoAcceptedAlert)
                {
                    ShowAlert(questId, POBQuestAlertKind.Accepted);
                }
                return;
            }

            if (showManualAcceptedAlert)
            {
                ShowAlert(questId, POBQuestAlertKind.Accepted);
            }
        }

        private void OnCompleted(string questId)
        {
            if (showCompletedAlert)
            {
                ShowAlert(questId, POBQuestAlertKind.Completed);
            }
        }

        private void OnSubmitted(string questId)
        {
            if (showSubmittedAlert)
            {
                ShowAlert(questId, POBQuestAlertKind.Submitted);
            }
        }

        private void ShowAlert(string questId, POBQuestAlertKind kind)
        {
            // An unknown questId shows nothing rather than a missing-text marker.
            if (!POBQuestRuntime.TryGetConfig(questId, out var config))
            {
                return;
            }

            POBAlert.Show(
                POBQuestLocalization.FormatQuestAlert(kind, config),
                Mathf.Max(0.5f, alertDuration));
        }

        private sealed class AcceptedAlertSuppressionScope : IDisposable
        {
            private bool disposed;

            public void Dispose()
            {
                // The disposed flag makes repeat Dispose calls no-ops, so one scope never
                // decrements twice, and Max keeps the depth from going negative.
                if (disposed)
                {
                    return;
                }

                disposed = true;
                acceptedAlertSuppressionDepth = Mathf.Max(0, acceptedAlertSuppressionDepth - 1);
            }
        }
    }
}
