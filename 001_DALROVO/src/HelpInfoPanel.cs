/*
 * Shows help text for the topmost panel other than this one, using that panel's key to look up the
 * help table.
 */
using TMPro;
using UnityEngine;
using DALROVO.POBUtilities;

namespace DALROVO
{
    public class HelpInfoPanel : BasePanel
    {
        [SerializeField] TextMeshProUGUI helpText;

        public override void OnEnter()
        {
            base.OnEnter();
            var topPanel = PanelManager.Instance.GetTopPanelExclude(this);
            // If no other panel is open, the help text is left unchanged.
            if (topPanel)
            {
                helpText.SetText(LocalizationUtilities.GetText(textConfig.UIHelpInfoTable, topPanel.PanelKey.ToString()));
            }
        }
    }
}
