/*
 * Shows one selectable card option with rarity styling, its text, and a new marker for IDs not yet
 * collected. A click reports the stored card through a static event.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DALROVO
{
    public class CardSelectorInfo : DALROVO.UI.ItemSelectorInfo
    {
        public static event Action<CardDataSO> OnSelected;

        [SerializeField] private GameObject newIcon;

        private CardDataSO cardData;

        protected override void HandleClick()
        {
            OnSelected?.Invoke(cardData);
        }

        public void InitCardData(CardDataSO data)
        {
            // A missing card keeps the previously stored card and visuals.
            if (!data)
                return;

            cardData = data;
            ApplyRarityVisuals(data.Rarity);
            newIcon.SetActive(!SaveUtilities.CollectedCardIDs.Contains(data.ID));
            SetDescription(data.GetCardText());
        }

    }

}
