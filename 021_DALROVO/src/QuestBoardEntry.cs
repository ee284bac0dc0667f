/*
 * Fills one quest card from either a main-quest snapshot or a commission board slot and forwards
 * claim clicks to QuestBoardService. SetMainData and SetSlotData set the mode fields (questId,
 * slot, mainQuest), size the layout, write the texts through SetSnapshot and set the claim button.
 * ClaimAsync later reads those same fields to choose which service call to make.
 */
using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using DALROVO.POBUtilities;
using TMPro;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;
using TelnoLio.Quest;

namespace DALROVO
{
    /// <summary>
    /// Prefab-backed quest card for Quest Board main quests or commissions. It reads quest snapshots
    /// and calls QuestBoardService for claims; it does not own quest truth.
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public sealed class QuestBoardEntry : MonoBehaviour
    {
        [SerializeField] private TMP_Text titleText;
        [SerializeField] private TMP_Text stateText;
        [SerializeField] private TMP_Text objectiveText;
        [SerializeField] private TMP_Text categoryText;
        [SerializeField] private Button claimButton;
        [SerializeField] private TMP_Text claimButtonText;
        [SerializeField] private LayoutElement layoutElement;

        /// <summary>
        /// Set by SetMainData or SetSlotData; ClaimAsync uses mainQuest to choose between claiming
        /// by questId and claiming by slot, so a click acts on whichever data was set most
        /// recently.
        /// </summary>
        private string questId;
        private QuestBoardSlot slot;
        private bool mainQuest;

        private void Awake()
        {
            // Added once per instance and removed in OnDestroy, so reusing a card through repeated
            // Set calls adds no extra listeners.
            if (claimButton) claimButton.onClick.AddListener(OnClaimClicked);
        }

        private void OnDestroy()
        {
            if (claimButton) claimButton.onClick.RemoveListener(OnClaimClicked);
        }

        public void SetMainData(POBQuestSnapshot snapshot)
        {
            slot = null;
            mainQuest = true;
            SetLayoutMode(QuestBoardEntryLayoutMode.Main);
            questId = snapshot.QuestId;
            SetSnapshot(snapshot, GetUiText("QuestBoardMain"));
            // Main quests are claimable only when the quest state is Completed; the button label
            // is the same claim text in either state.
            SetClaimState(snapshot.State == QuestState.Completed, GetUiText("QuestBoardClaim"));
        }

        public void SetSlotData(QuestBoardSlot boardSlot)
        {
            slot = boardSlot;
            mainQuest = false;
            SetLayoutMode(QuestBoardEntryLayoutMode.Commission);
            // A null slot leaves questId null, so FindSnapshot returns default, the category is
            // None (empty label) and the claim button is disabled.
            questId = boardSlot != null ? boardSlot.QuestId : null;
            var snapshot = FindSnapshot(questId);
            SetSnapshot(snapshot, GetCategoryLabel(boardSlot != null ? boardSlot.Category : QuestCategory.None));
            SetClaimState(boardSlot?.IsClaimable ?? false, GetUiText("QuestBoardClaim"));
        }

        public void SetLayoutMode(QuestBoardEntryLayoutMode mode)
        {
            if (!layoutElement)
                layoutElement = GetComponent<LayoutElement>();
            if (!layoutElement)
                return;

            if (mode == QuestBoardEntryLayoutMode.Main)
            {
                layoutElement.preferredHeight = 132f;
                layoutElement.flexibleWidth = 1f;
                layoutElement.flexibleHeight = 0f;
                return;
            }

            // Main leaves preferredWidth as it was, so a card reused from Commission keeps 292
            // there while flexibleWidth 1 lets it stretch.
            layoutElement.preferredWidth = 292f;
            layoutElement.preferredHeight = 186f;
            layoutElement.flexibleWidth = 0f;
            layoutElement.flexibleHeight = 0f;
        }

        private void SetSnapshot(POBQuestSnapshot snapshot, string category)
        {
            // Falls back to the quest id when the snapshot has no usable title.
            if (titleText) titleText.text = string.IsNullOrWhiteSpace(snapshot.Title) ? questId : snapshot.Title;
            if (stateText) stateText.text = mainQuest ? POBQuestLocalization.ResolveStateLabel(snapshot.State) : GetSlotStateLabel(slot?.State);
            if (categoryText) categoryText.text = category;
            if (objectiveText)
            {
                // Each objective becomes one line of its text and progress text separated by a
                // space; two objectives give two lines joined by a newline, and none gives an
                // empty field.
                objectiveText.text = snapshot.Objectives == null || snapshot.Objectives.Length == 0
                    ? string.Empty
                    : string.Join("\n", snapshot.Objectives.Select(o => $"{o.Text} {o.ProgressText}"));
            }
        }

        private void SetClaimState(bool canClaim, string label)
        {
            if (claimButton) claimButton.interactable = canClaim;
            if (claimButtonText) claimButtonText.text = label;
        }

        private void OnClaimClicked()
        {
            // Fire-and-forget: the click handler returns at once, and failures are handled inside
            // ClaimAsync.
            ClaimAsync().Forget();
        }

        private async UniTaskVoid ClaimAsync()
        {
            var service = QuestBoardService.Instance;
            if (!service) return;
            try
            {
                if (mainQuest)
                    await service.ClaimMainQuestAsync(questId);
                else
                    await service.ClaimSlotAsync(slot);
            }
            catch (Exception ex)
            {
                // Claim errors are logged, not rethrown, and the card's texts and button are left
                // unchanged.
                Debug.LogWarning($"[QuestBoard] Claim failed for {questId}: {ex.Message}");
            }
        }

        private static POBQuestSnapshot FindSnapshot(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return default;
            // Only available or active quests are searched; any other quest gets a snapshot built
            // from the id, the runtime's current state, QuestLifecycle.None and an empty objective
            // list.
            var all = POBQuestRuntime.GetQuestSnapshots(POBQuestSnapshotFilter.Available | POBQuestSnapshotFilter.Active);
            for (int i = 0; i < all.Count; i++)
                if (all[i].QuestId == id) return all[i];
            return new POBQuestSnapshot(id, id, POBQuestRuntime.GetState(id), QuestLifecycle.None,
                Array.Empty<POBQuestObjectiveSnapshot>());
        }

        private static string GetCategoryLabel(QuestCategory category)
        {
            switch (category)
            {
                case QuestCategory.Main: return GetUiText("QuestBoardMain");
                case QuestCategory.Daily: return GetUiText("QuestBoardDaily");
                case QuestCategory.Standing: return GetUiText("QuestBoardStanding");
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Takes a nullable so that a missing slot (slot?.State) and unlisted states both yield an
        /// empty label.
        /// </summary>
        private static string GetSlotStateLabel(QuestBoardSlotState? state)
        {
            if (!state.HasValue) return string.Empty;
            switch (state.Value)
            {
                case QuestBoardSlotState.Active: return GetUiText("QuestBoardActive");
                case QuestBoardSlotState.Claimable: return GetUiText("QuestBoardClaimable");
                case QuestBoardSlotState.Claimed: return GetUiText("QuestBoardClaimed");
                case QuestBoardSlotState.PendingRefill: return GetUiText("QuestBoardPendingRefill");
                default: return string.Empty;
            }
        }

        private static string GetUiText(string key)
        {
            return DALROVO.POBUtilities.LocalizationUtilities.GetText(ConfigInitSingleton<TextConfig>.Current?.UIContent, key);
        }
    }
}
