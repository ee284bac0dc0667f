/*
 * Keeps the scene's dialogue panels, keyed by DialoguePanelType, hidden until one is chosen, then
 * hands that panel to the Dialogue System as its UI. Awake hides every panel and Start registers
 * the dialogue canvas with the camera manager. TryPrepareDialoguePanel needs DialogueManager to be
 * initialised, and EnsureDialogueSystemReadyAsync can wait for that first.
 */
using Cysharp.Threading.Tasks;
using PixelCrushers;
using PixelCrushers.DialogueSystem;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
namespace DALROVO
{
	public class DialogueController : MonoSingleton<DialogueController>
	{
		[SerializeField]
		Canvas dialogueCanvas;

		[SerializeField]
		Dictionary<DialoguePanelType, StandardDialogueUI> dialoguePanel = new();

		protected override void Awake()
		{
			base.Awake();
			HideAllDialoguePanels();
		}

		void Start()
		{
			CameraManager.Instance.SetUICanvas(dialogueCanvas);
		}

		public StandardDialogueUI GetDialoguePanel(DialoguePanelType type)
		{
			if (dialoguePanel.TryGetValue(type, out var panel) && panel)
			{
				return panel;
			}
			else
			{
				Debug.LogWarning($"no {type} in dialogue panel");
				return null;
			}
		}

		/// <summary>
		/// Polls readiness until it holds or five seconds of real time pass, so a paused time scale
		/// does not stall the wait. It logs an error and returns false on timeout.
		/// </summary>
		public async UniTask<bool> EnsureDialogueSystemReadyAsync()
		{
			if (IsDialogueSystemReady())
			{
				return true;
			}

			var timedOut = await UniTask
				.WaitUntil(IsDialogueSystemReady)
				.TimeoutWithoutException(TimeSpan.FromSeconds(5), DelayType.Realtime);

			if (timedOut)
			{
				Debug.LogError("[DialogueController] DialogueManager did not finish initialization.");
				return false;
			}

			return true;
		}

		public bool TryPrepareDialoguePanel(DialoguePanelType type, out StandardDialogueUI panel)
		{
			panel = GetDialoguePanel(type);
			if (!panel)
				return false;

			if (!IsDialogueSystemReady())
			{
				Debug.LogError("[DialogueController] DialogueManager is not initialized.");
				return false;
			}

			// Every panel is hidden before the switch, and the chosen panel is hidden again after
			// UseDialogueUI, so it starts out closed.
			HideAllDialoguePanels();
			DialogueManager.UseDialogueUI(panel.gameObject);
			HideDialoguePanel(panel);
			return true;
		}

		private static bool IsDialogueSystemReady()
		{
			var manager = DialogueManager.instance;
			return manager && manager.isInitialized;
		}

		private void HideAllDialoguePanels()
		{
			foreach (var panel in dialoguePanel.Values)
			{
				HideDialoguePanel(panel);
			}
		}

		/// <summary>
		/// Null or destroyed panels are skipped. Besides hiding the alert, conversation and QTE
		/// element groups, the alert panel's GameObject is deactivated and its state is forced to
		/// Closed.
		/// </summary>
		private static void HideDialoguePanel(StandardDialogueUI dialogueUi)
		{
			if (!dialogueUi)
				return;

			dialogueUi.alertUIElements.HideImmediate();
			dialogueUi.conversationUIElements.HideImmediate();
			dialogueUi.QTEIndicatorElements.HideImmediate();

			var alertPanel = dialogueUi.alertUIElements.panel;
			if (!alertPanel)
				return;

			alertPanel.gameObject.SetActive(false);
			alertPanel.panelState = UIPanel.PanelState.Closed;
		}
	}
}
