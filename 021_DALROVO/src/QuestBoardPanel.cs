/*
 * Shows the lobby quest board with a Main tab and a Commissions tab, rebuilding the content view
 * from the quest runtime and QuestBoardService. OnEnter wires the tab buttons and language changes
 * and sets the texts. It then asks the service to refresh before subscribing Refresh to
 * BoardChanged, and OnExit undoes all of that. An open counter is bumped on every enter and exit,
 * so an await that finishes after close or reopen does nothing.
 */
using System;
using Cysharp.Threading.Tasks;
using PixelCrushers;
using DALROVO;
using DALROVO.POBUtilities;
using TMPro;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;
using TelnoLio.Quest;

namespace DALROVO
{
    /// <summary>
    /// Lobby quest-board panel. It starts board refresh from the service, then keeps reading quest truth
    /// through QuestBoardService and the quest runtime. A token guards async callbacks after close or reopen.
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public sealed class QuestBoardPanel : BasePanel
    {
        private enum QuestBoardTab { Main, Commissions }

        [SerializeField] private QuestBoardContentView contentView;
        [SerializeField] private Button mainTabButton;
        [SerializeField] private Button commissionTabButton;
        [SerializeField] private TMP_Text titleText;
        [SerializeField] private TMP_Text mainTabText;
        [SerializeField] private TMP_Text commissionTabText;
        [SerializeField] private TMP_Text closeButtonText;

        private QuestBoardTab currentTab = QuestBoardTab.Main;
        private bool panelOpen;
        private int openVersion;

        public override void OnEnter()
        {
            base.OnEnter();
            panelOpen = true;
            // Captures this opening's token. For example, enter makes it 1 and exit bumps
            // openVersion to 2, so if RefreshForLobbyAsync finishes afterwards the check after the
            // await fails and Refresh is never subscribed for the closed panel.
            int version = ++openVersion;
            SettingPanel.OnLanguageChange += HandleLanguageChanged;
            if (mainTabButton) mainTabButton.onClick.AddListener(ShowMain);
            if (commissionTabButton) commissionTabButton.onClick.AddListener(ShowCommissions);
            RefreshLocalizedTexts();
            InitializeAndRefreshAsync(version).Forget();
        }

        public override void OnExit()
        {
            panelOpen = false;
            openVersion++;
            SettingPanel.OnLanguageChange -= HandleLanguageChanged;
            if (mainTabButton) mainTabButton.onClick.RemoveListener(ShowMain);
            if (commissionTabButton) commissionTabButton.onClick.RemoveListener(ShowCommissions);
            // Pairs with the subscription made in InitializeAndRefreshAsync; removing a C# event
            // handler that was never added has no effect.
            if (QuestBoardService.Instance)
                QuestBoardService.Instance.BoardChanged -= Refresh;
            base.OnExit();
        }

        private async UniTaskVoid InitializeAndRefreshAsync(int version)
        {
            var service = QuestBoardService.Instance;
            if (!service)
            {
                if (panelOpen && version == openVersion)
                    contentView?.ShowEmpty(currentTab == QuestBoardTab.Main);
                return;
            }

            await service.RefreshForLobbyAsync();
            if (!panelOpen || version != openVersion) return;
            // Removing before adding keeps at most one Refresh subscription from this panel, even
            // if it was already attached.
            service.BoardChanged -= Refresh;
            service.BoardChanged += Refresh;
            Refresh();
        }

        private void ShowMain()
        {
            currentTab = QuestBoardTab.Main;
            Refresh();
        }

        private void ShowCommissions()
        {
            currentTab = QuestBoardTab.Commissions;
            Refresh();
        }

        private void Refresh()
        {
            if (!contentView) return;
            if (currentTab == QuestBoardTab.Main)
            {
                // The Main tab reads main-category snapshots straight from the quest runtime and
                // needs no service.
                contentView.ShowMain(POBQuestRuntime.GetQuestSnapshotsByCategory(QuestCategory.Main));
                return;
            }

            var service = QuestBoardService.Instance;
            if (!service)
            {
                // In this branch currentTab is Commissions, so ShowEmpty receives false.
                contentView.ShowEmpty(currentTab == QuestBoardTab.Main);
                return;
            }

            // Slot states are synced before the daily and standing slot lists are shown.
            service.SyncSlotStates(true);
            contentView.ShowCommissions(service.DailySlots, service.StandingSlots);
        }

        private void HandleLanguageChanged()
        {
            // A language change rewrites the static labels and rebuilds the current tab, so the
            // card texts are fetched again.
            RefreshLocalizedTexts();
            Refresh();
        }

        private void RefreshLocalizedTexts()
        {
            if (titleText) titleText.text = GetUiText("QuestBoard");
            if (mainTabText) mainTabText.text = GetUiText("QuestBoardMain");
            if (commissionTabText) commissionTabText.text = GetUiText("QuestBoardCommissions");
            if (closeButtonText) closeButtonText.text = GetUiText("Back");
        }

        private static string GetUiText(string key)
        {
            return DALROVO.POBUtilities.LocalizationUtilities.GetText(textConfig.UIContent, key);
        }
    }
}
