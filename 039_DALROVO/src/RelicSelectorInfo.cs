/*
 * Shows one relic as a selectable option. InitRelicData stores the relic and shows its rarity,
 * icon and text. A click raises the static OnSelected event with the stored relic.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DALROVO
{
    public class RelicSelectorInfo : DALROVO.UI.ItemSelectorInfo
    {
        [SerializeField] private Image icon;

        private RelicDataSO relicData;

        public static event System.Action<RelicDataSO> OnSelected;

        protected override void HandleClick()
        {
            OnSelected?.Invoke(relicData);
        }

        public void InitRelicData(RelicDataSO data)
        {
            // A missing asset returns early and keeps the previous relic and visuals, so a later
            // click still reports the earlier relic.
            if (!data) return;

            relicData = data;
            ApplyRarityVisuals(data.Rarity);
            if (icon) icon.sprite = data.Icon;
            SetDescription(data.GetRelicText(1));
        }
    }
}
