/*
 * Shows one menu line in a text field that is recoloured with the configured description colour on
 * Start.
 */
using TMPro;
using UnityEngine;

namespace DALROVO
{
    ///<summary>
    ///Represents a slot for CatBarMenuPanel
    ///</summary>
    public class CatBarMenuElement : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI menuText;

        private bool textAssigned;

        private void Start()
        {
            if (!menuText) return;

            var cfg = POBAssets.TextConfig;
            if (cfg)
            {
                menuText.color = cfg.DesColor;
            }
            // textAssigned stops Start from wiping text that SetText already wrote. Start runs
            // later than code that sets text right after Instantiate.
            if (!textAssigned) menuText.text = string.Empty;
        }

        public void SetText(string text)
        {
            textAssigned = true;
            menuText.text = text;
        }
    }
}
