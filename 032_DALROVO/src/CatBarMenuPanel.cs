/*
 * Manages the cat bar sales menu, a fixed number of slots set by config.MenuAmount that show items
 * moved out of stock. The saved menu map, CatBarMenu, is the source of truth. activeItems ties
 * each menu item ID to the slot showing it, and availableSlots holds the unused slots, kept sorted
 * by sibling index. Choosing a stock element moves that item's whole stock amount onto the menu,
 * and Clear returns every menu amount to stock. Entering the panel also shows the sale totals from
 * reductionRecord and raises a resource increase for them.
 */
using Cysharp.Threading.Tasks;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.POBUtilities;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DALROVO
{
    /// <summary>
    /// Represents the menu for the cat bar
    /// </summary>
    public class CatBarMenuPanel : CatBarPanelBase
    {
        [SerializeField] private CatBarMenuElement menuPrefab;
        [SerializeField] private RectTransform menuLayout;
        [SerializeField] private GameObject reductionObj;

        private readonly Dictionary<string, CatBarMenuElement> activeItems = new();
        private readonly List<CatBarMenuElement> availableSlots = new();
        /// <summary>
        /// Maps item ID to units sold. It is read by DisplayReductionRecord and emptied on exit.
        /// </summary>
        private readonly Dictionary<string, int> reductionRecord = new();
        private readonly Dictionary<ResourceType, int> totalSalePrices = new();
        private Button reductionButton;
        private TextMeshProUGUI reductionText;

        public static Dictionary<string, int> CatBarMenu => SaveUtilities.CatBarMenu;

        protected override UniTask OnInitAsync()
        {
            // The saved menu is loaded before the base initialisation waits for cat bar assets.
            SaveUtilities.LoadMenu();
            return base.OnInitAsync();
        }
        public override void OnEnter()
        {
            Init();
            base.OnEnter();
            reductionButton.onClick.AddListener(HandleReduceButton);
        }
        public override void OnExit()
        {
            base.OnExit();
            reductionButton.onClick.RemoveListener(HandleReduceButton);

            // Stock and menu are both saved on exit, because moving items between them changes
            // both maps.
            SaveUtilities.SaveCatBarStock();
            SaveUtilities.SaveMenu();

            reductionRecord.Clear();
            reductionText.text = string.Empty;

        }
        private void Init()
        {
            // Slots are sized first, so that UpdateMenu has free slots to hand out.
            EnsureMenuSlots();

            reductionText ??= reductionObj.GetComponentInChildren<TextMeshProUGUI>();
            reductionButton ??= reductionObj.GetComponentInChildren<Button>();
            UpdateStock();
            UpdateMenu();

            DisplayReductionRecord();
            UpdateTotalText();
        }
        private void HandleReduceButton()
        {
            reductionObj.SetActive(false);
        }
        /// <summary>
        /// Display the sale results
        /// </summary>
        private void DisplayReductionRecord()
        {
            totalSalePrices.Clear();

            if (reductionRecord.Count > 0)
            {
                reductionObj.SetActive(true);
                reductionText.text = "";
                foreach (var kvp in reductionRecord)
                {
                    var item = kvp.Key;
                    var num = kvp.Value;

                    if (POBAssets.TryGetCatBarItem(item, out var catBarItem))
                    {
                        // Each resource is summed over all sold items as units times unit price.
                        // For example, 3 units priced {Gold:5} plus 2 units priced {Gold:4} give
                        // Gold 23.
                        foreach (var price in catBarItem.SalePrice)
                        {
                            ResourceType type = price.Key;
                            int value = price.Value;

                            int finalValue = num * value;

                            if (!totalSalePrices.TryAdd(type, finalValue))
                            {
                                totalSalePrices[type] += finalValue;
                            }
                        }
                        reductionText.text += $"{LocalizationUtilities.GetText(BasePanel.textConfig.CardName, item)}: - {num}\n";
                    }
                }
                reductionText.text += $"\n+ {StringUtilities.ResourceString(totalSalePrices)}\n";

                // Every time this record is shown, the summed totals are granted to the player's
                // Core through IncreaseResourceEvent.
                SubjectEvent<IncreaseResourceEvent, Core, Dictionary<ResourceType, int>>.Trigger(Player.Instance.Core, totalSalePrices);
                // Once a sale is shown, focus goes to the reduction button.
                lastSelected = reductionButton.gameObject;
            }
            else
            {
                reductionObj.SetActive(false);
            }
            InitSelected();
        }
        protected override void HandleClear()
        {
            foreach (var kvp in activeItems)
            {
                var id = kvp.Key;
                var amnt = CatBarMenu[id];
                // The full menu amount of each item goes back to stock before the menu is emptied.
                SaveUtilities.ChangeCatBarStock(id, amnt);

                kvp.Value.SetText(string.Empty);
                availableSlots.Add(kvp.Value);
            }

            activeItems.Clear();
            CatBarMenu.Clear();
            // Freed slots are sorted back into on-screen order, so the next item takes the topmost
            // empty slot.
            availableSlots.Sort((a, b) => a.transform.GetSiblingIndex().CompareTo(b.transform.GetSiblingIndex()));
            EnsureMenuSlots();
            // Stock elements are re-spawned for items that now have stock again.
            UpdateStock();

            UpdateTotalText();
        }
        /// <summary>
        /// Refreshes the menu UI
        /// </summary>
        private void UpdateMenu()
        {
            // Slots of items no longer on the menu, or at zero, are freed first so they can be
            // reused below. When the menu has more items than there are free slots, the extra
            // items get no slot.
            ReleaseStaleActiveItems();

            foreach (var pair in CatBarMenu)
            {
                var name = LocalizationUtilities.GetText(BasePanel.textConfig.CardName, pair.Key);
                if (!activeItems.ContainsKey(pair.Key) && availableSlots.Count > 0)
                {
                    // assign new slot
                    CatBarMenuElement slot = availableSlots[0];
                    availableSlots.RemoveAt(0);
                    slot.SetText($"{name} x {pair.Value}");
                    activeItems[pair.Key] = slot;
                }
                else
                {
                    if (activeItems.TryGetValue(pair.Key, out CatBarMenuElement slot))
                    {
                        slot.SetText($"{name} x {pair.Value}");
                    }
                }
            }
            availableSlots.Sort((a, b) => a.transform.GetSiblingIndex().CompareTo(b.transform.GetSiblingIndex()));
            UpdateTotalText();
        }
        public override void UpdateStockActive(CatBarStockElement element)
        {
            if (!elements.TryGetValue(element, out var item)) return;

            var id = item.ID;
            var amount = SaveUtilities.CatBarStock.GetValueOrDefault(id, 0);

            // An item not yet on the menu is skipped when no slot is free or its stock is zero. An
            // item already on the menu always passes.
            if ((availableSlots.Count <= 0 || amount <= 0) && !activeItems.ContainsKey(id))
            {
                return;
            }

            var name = LocalizationUtilities.GetText(BasePanel.textConfig.CardName, id);
            if (activeItems.TryGetValue(id, out CatBarMenuElement slot))
            {
                // The whole stock amount is added to what is already on the menu. For example, a
                // menu at 2 plus a stock of 4 gives 6, and stock then becomes 0.
                CatBarMenu[id] += amount;
                slot.SetText($"{name} x {CatBarMenu[item.ID]}");
            }
            else
            {
                CatBarMenuElement tempSlot = availableSlots[0];
                availableSlots.RemoveAt(0);
                CatBarMenu[id] = amount;
                tempSlot.SetText($"{name} x {amount}");
                activeItems[id] = tempSlot;
            }
            SaveUtilities.SetCatBarStock(id, 0);

            // The element is pooled and dropped from elements here, because its stock has just
            // been set to 0.
            AssetsManager.ReturnObjectToPool(element.gameObject);
            elements.Remove(element);
            UpdateTotalText();
            SetSelected(exitButton.gameObject);
        }
        private void UpdateTotalText()
        {
            totalText.text = $"{activeItems.Count}/{config.MenuAmount}";
        }
        private void EnsureMenuSlots()
        {
            // The count includes occupied slots, which are never destroyed. If there are more
            // active items than MenuAmount, the total stays above it.
            int total = availableSlots.Count + activeItems.Count;

            //Create new slots
            if (total < CatBarPanelBase.config.MenuAmount)
            {
                int need = CatBarPanelBase.config.MenuAmount - total;
                for (int i = 0; i < need; i++)
                {
                    var slot = Instantiate(menuPrefab, menuLayout);
                    availableSlots.Add(slot);
                }
            }
            //Remove excess slots
            else if (total > CatBarPanelBase.config.MenuAmount)
            {
                int extra = total - CatBarPanelBase.config.MenuAmount;
                // Only free slots are destroyed, taken from the end of the list.
                for (int i = 0; i < extra && availableSlots.Count > 0; i++)
                {
                    int last = availableSlots.Count - 1;
                    CatBarMenuElement slot = availableSlots[last];
                    availableSlots.RemoveAt(last);

                    if (slot)
                    {
                        Destroy(slot.gameObject);
                    }
                }
            }
        }
        private void ReleaseStaleActiveItems()
        {
            if (activeItems.Count == 0) return;

            // Keys are collected first because removing from activeItems while enumerating it
            // would throw.
            var removeKeys = new List<string>();
            foreach (var kv in activeItems)
            {
                var key = kv.Key;
                if (!CatBarMenu.TryGetValue(key, out var amount) || amount <= 0)
                {
                    removeKeys.Add(key);
                }
            }

            foreach (var key in removeKeys)
            {
                if (activeItems.TryGetValue(key, out var slot))
                {
                    // The Unity null check skips slots whose GameObject has already been
                    // destroyed.
                    if (slot) slot.SetText(string.Empty);
                    activeItems.Remove(key);
                    if (slot) availableSlots.Add(slot);
                }
            }
        }
    }
}
