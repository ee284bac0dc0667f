/*
 * Provides the shared base for the cat bar panels. It waits for cat bar assets during
 * initialisation and keeps one pooled stock element for each item with nonzero saved stock. The
 * elements map ties each spawned element to its item, and itemCounts holds the per-item amounts a
 * subclass works with. OnEnter localises the labels and connects the confirm and clear buttons to
 * virtual hooks, and OnExit disconnects them and pools every element.
 */
using Cysharp.Threading.Tasks;
using DALROVO.POBUtilities;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DALROVO
{
    public class CatBarPanelBase : BasePanel
    {
        [SerializeField] protected CatBarStockElement elementPrefab;
        [SerializeField] protected RectTransform layout;
        [SerializeField] protected TextMeshProUGUI totalText;
        [SerializeField] protected TextMeshProUGUI titleText;
        [SerializeField] protected Button confirmButton;
        [SerializeField] protected Button clearButton;
        [SerializeField] private string titleKey;
        [SerializeField] private string confirmKey;

        protected readonly Dictionary<CatBarStockElement, CatBarItem> elements = new();
        protected readonly Dictionary<CatBarItem, int> itemCounts = new();

        protected TextMeshProUGUI clearText;
        protected TextMeshProUGUI confirmText;
        protected TextMeshProUGUI exitText;
        protected static POBAssetsData config => ConfigInitSingleton<POBAssetsData>.Current;
        protected override async UniTask OnInitAsync()
        {
            // Cat bar assets must be ready before the base initialises, since item lookups depend
            // on them.
            await POBAssets.EnsureCatBarAssetsReadyAsync();
            await base.OnInitAsync();
        }
        public override void OnEnter()
        {
            lastSelected = null;
            base.OnEnter();

            if (confirmButton)
                confirmText ??= confirmButton.GetComponentInChildren<TextMeshProUGUI>();

            if (clearButton)
                clearText ??= clearButton.GetComponentInChildren<TextMeshProUGUI>();

            if (exitButton)
                exitText ??= exitButton.GetComponentInChildren<TextMeshProUGUI>();

            if (totalText)
                totalText.color = textConfig.CurrentColor;

            if (titleText)
                titleText.text = LocalizationUtilities.GetText(textConfig.CatBarNameTable,
                    titleKey, textConfig.IDColor);

            if (confirmText)
                confirmText.text = LocalizationUtilities.GetText(textConfig.CatBarNameTable,
                    confirmKey, textConfig.DesColor);

            if (clearText)
                clearText.text = LocalizationUtilities.GetText(textConfig.CatBarNameTable,
                    "Clear", textConfig.DesColor);

            if (exitText)
                exitText.text = LocalizationUtilities.GetText(textConfig.CatBarNameTable,
                    "Exit", textConfig.DesColor);

            // Listeners added on every entry are removed in OnExit, so repeated visits do not
            // stack handlers.
            if (confirmButton)
                confirmButton.onClick.AddListener(HandleCheckOut);
            if (clearButton)
                clearButton.onClick.AddListener(HandleClear);
        }
        public override void OnExit()
        {
            base.OnExit();
            foreach (var item in elements.Keys)
            {
                // All stock elements go back to the pool, so UpdateStock spawns a fresh set on the
                // next visit.
                AssetsSystem.AssetsManager.ReturnObjectToPool(item.gameObject);
            }
            elements.Clear();
            if (confirmButton)
                confirmButton.onClick.RemoveListener(HandleCheckOut);
            if (clearButton)
                clearButton.onClick.RemoveListener(HandleClear);
        }
        /// <summary>
        /// Repopulates the stock elements from the saved stock.
        /// </summary>
        protected void UpdateStock()
        {
            //First handle the amount 0
            foreach (var item in SaveUtilities.CatBarStock)
            {
                if (item.Value == 0)
                {
                    // The saved stock is keyed by ID string, matched here against the item's
                    // object name. Elements are found by a linear search because the map is keyed
                    // by element, not by item.
                    if (elements.Values.Any(e => e.name == item.Key))
                    {
                        var findObj = elements
                            .FirstOrDefault(kv => kv.Value.name == item.Key).Key;
                        AssetsSystem.AssetsManager.ReturnObjectToPool(findObj.gameObject);
                        elements.Remove(findObj);
                    }
                    continue;
                }
                else
                {
                    if (!POBAssets.TryGetCatBarItem(item.Key, out var prefab)) continue;

                    // An element is spawned only for items not already shown, which keeps one
                    // element per item.
                    if (!elements.Values.Contains(prefab))
                    {
                        var element = AssetsSystem.AssetsManager.Spawn(elementPrefab, layout);

                        elements[element] = prefab;
                        element.Init(this, prefab);
                    }
                }
            }
            // Shown amounts are reset on every element, both new and existing.
            foreach (var kv in elements.Keys)
                kv.InitAmount();
        }

        /// <summary>
        /// Empty hooks let each subclass override only what it uses. The kitchen overrides
        /// UpdateStockText, and the menu overrides UpdateStockActive.
        /// </summary>
        protected virtual void HandleClear() { }
        protected virtual void HandleCheckOut() { }
        public virtual void UpdateStockText(CatBarStockElement element, int amount) { }
        public virtual void UpdateStockActive(CatBarStockElement element) { }

    }
}
