/*
 * Opens the quest board panel when the player interacts with the prop, and shows a badge with the
 * number of claimable board entries. The badge is refreshed on enable and on every BoardChanged
 * event from QuestBoardService while the prop is enabled.
 */
using DALROVO.CoreSystem;
using DALROVO.Item;
using PixelCrushers;
using TMPro;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO
{
    /// <summary>
    /// Quest Board world prop. Interacting opens the quest board panel; this component also shows
    /// a claimable badge.
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public sealed class QuestBoardPickup : PanelPickup
    {
        [SerializeField] private GameObject claimBadge;
        [SerializeField] private TMP_Text claimCountText;

        protected override void OnEnable()
        {
            base.OnEnable();
            // Subscribes only if the service exists at enable time; otherwise the badge is set
            // once and not updated until the next enable.
            if (QuestBoardService.Instance)
                QuestBoardService.Instance.BoardChanged += RefreshClaimBadge;
            RefreshClaimBadge();
        }

        protected override void OnDisable()
        {
            if (QuestBoardService.Instance)
                QuestBoardService.Instance.BoardChanged -= RefreshClaimBadge;
            base.OnDisable();
        }

        public override void HandleInteract(Core core)
        {
            MonoSingleton<PanelManager>.Instance.OpenRegisteredPanel(POBPanelKey.QuestBoardPanel);
            POBAlert.ClearGroup("interaction");
        }

        private void RefreshClaimBadge()
        {
            // With no service the count is 0, which hides the badge and clears the number.
            int count = QuestBoardService.Instance ? QuestBoardService.Instance.GetClaimableCount() : 0;
            if (claimBadge) claimBadge.SetActive(count > 0);
            if (claimCountText) claimCountText.text = count > 0 ? count.ToString() : string.Empty;
        }
    }
}
