using System.Collections.Generic;
using DALROVO.POBUtilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DALROVO
{
    /// <summary>
    /// One stocked cat bar item in a cat bar panel: shows its name, sprite and picked amount out of
    /// the saved stock. Clicking picks one more (up to the stock) and tells the panel, which may
    /// also take the element away (the menu panel moves the whole stock to the menu); the minus
    /// button puts one back.
    /// </summary>
    public class CatBarStockElement : MonoBehaviour
    {
        [SerializeField] private Button button;
        [SerializeField] private Button minusButton;
        [SerializeField] private Image icon;
        [SerializeField] private TextMeshProUGUI nameText;
        [SerializeField] private TextMeshProUGUI amountText;

        private CatBarPanelBase panel;
        private CatBarItem item;
        private int amount;

        private int Stock => item ? SaveUtilities.CatBarStock.GetValueOrDefault(item.ID, 0) : 0;

        private void Awake()
        {
            if (button) button.onClick.AddListener(HandleClick);
            if (minusButton) minusButton.onClick.AddListener(HandleMinus);
        }

        private void OnDestroy()
        {
            if (button) button.onClick.RemoveListener(HandleClick);
            if (minusButton) minusButton.onClick.RemoveListener(HandleMinus);
        }

        public void Init(CatBarPanelBase owner, CatBarItem catBarItem)
        {
            panel = owner;
            item = catBarItem;
            if (icon) icon.sprite = item ? item.CardSprite : null;
            if (nameText)
                nameText.text = item ? LocalizationUtilities.GetText(POBAssets.TextConfig.CardName, item.ID) : string.Empty;
            InitAmount();
        }

        /// <summary>
        /// Nothing picked; the label shows the stock as it is saved now.
        /// </summary>
        public void InitAmount()
        {
            amount = 0;
            UpdateAmountText();
        }

        private void HandleClick()
        {
            if (!panel) return;
            if (amount < Stock)
            {
                amount++;
                UpdateAmountText();
                panel.UpdateStockText(this, amount);
            }
            panel.UpdateStockActive(this);
        }

        private void HandleMinus()
        {
            if (!panel || amount <= 0) return;
            amount--;
            UpdateAmountText();
            panel.UpdateStockText(this, amount);
        }

        private void UpdateAmountText()
        {
            if (amountText) amountText.text = $"{amount}/{Stock}";
        }
    }
}
