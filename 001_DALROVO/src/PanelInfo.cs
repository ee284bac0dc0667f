/*
 * Pairs a tab button with its content group and caches components looked up once at construction:
 * the button's own POBButtonSelector and text, and the first POBButtonSelector found in the group
 * or its children.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DALROVO
{
    public class PanelInfo
    {
        public Button Button { get; private set; }
        public GameObject Group { get; private set; }
        public POBButtonSelector GroupSelector { get; private set; }
        public POBButtonSelector TitleSelector { get; private set; }
        public TMP_Text TMP { get; private set; }

        public PanelInfo(Button button, GameObject group)
        {
            Button = button;
            Group = group;
            TitleSelector = button.GetComponent<POBButtonSelector>();
            GroupSelector = group.GetComponentInChildren<POBButtonSelector>();
            TMP = button.GetComponentInChildren<TMP_Text>();
        }
    }
}
