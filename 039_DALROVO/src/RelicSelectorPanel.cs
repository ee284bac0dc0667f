/*
 * Lists the player's owned relics so one can be picked, for two kinds of request that the gameplay
 * selection router passes in. A replacement request, made when the relic inventory is full, swaps
 * a chosen owned relic for a new one and drops the old one as a pickup. An upgrade request turns a
 * chosen relic into its UpgradeTo relic and shows a price for each option. Each request handler
 * sets the mode and the request fields first, because building the option views, overlays, prices
 * and layout all read that state. It then rebuilds the views and opens the panel. Clicks go
 * through per-button delegates to HandleSelected, which acts according to the current mode.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.Item;
using DALROVO.POBUtilities;

namespace DALROVO
{
    public class RelicSelectorPanel : BasePanel
    {
        /// <summary>
        /// None means no request is active, and HandleSelected ignores clicks in that state.
        /// </summary>
        private enum RelicSelectionMode
        {
            None,
            Replacement,
            Upgrade
        }

        /// <summary>
        /// Each instance must implement IRelicSelectorRelicView. If it doesn't, TryGetRelicView
        /// fails, so the slot is never activated or bound.
        /// </summary>
        [SerializeField]
        private MonoBehaviour relicTemplate;

        [SerializeField]
        private Transform relicLayout;

        /// <summary>
        /// Spawned from the item pool at the drop position to carry the replaced relic. If it is
        /// unassigned, a replacement stops before anything is purchased.
        /// </summary>
        [SerializeField]
        private RelicPickup relicDropTemplate;

        /// <summary>
        /// A pool of option views that only grows. Slots beyond the current relic count are hidden
        /// and unbound, not destroyed.
        /// </summary>
        private readonly List<MonoBehaviour> relicUI = new();
        /// <summary>
        /// Keeps the exact delegate added to each button. Each lambda captures its relic, so
        /// rebinding must remove that same delegate, or one click would fire once for every relic
        /// the button has ever shown.
        /// </summary>
        private readonly Dictionary<Button, UnityEngine.Events.UnityAction> relicButtonHandlers = new();
        /// <summary>
        /// Replacement mode uses the Default size and spacing. The min and max of its size clamp
        /// are both 90, so its options are always 90 wide.
        /// </summary>
        private const float DefaultRelicOptionSize = 90f;
        private const float DefaultRelicOptionSpacing = 60f;
        /// <summary>
        /// The Preferred and Minimum values apply only in upgrade mode, where options and spacing
        /// scale with the layout width.
        /// </summary>
        private const float PreferredRelicOptionSize = 200f;
        private const float MinimumRelicOptionSize = 80f;
        private const float MinimumRelicOptionSpacing = 24f;
        private const float PreferredRelicOptionSpacing = 40f;
        private TMP_Text titleText;
        /// <summary>
        /// At most one of the two request fields is meaningful at a time, as chosen by currentMode.
        /// The other is reset to default.
        /// </summary>
        private RelicReplacementRequest currentRequest;
        private RelicUpgradeRequest currentUpgradeRequest;
        private RelicSelectionMode currentMode;

        protected override UniTask OnInitAsync()
        {
            // Four views are created up front and left inactive. Lists with more relics are
            // handled by EnsureRelicUICount.
            for (int i = 0; i < 4; i++)
            {
                MonoBehaviour info = Instantiate(relicTemplate, relicLayout);
                info.gameObject.SetActive(false);
                relicUI.Add(info);
            }

            // The router calls these handlers, and a false return means the panel did not open for
            // that request.
            GameplaySelectionPanelRouter.RegisterRelicReplacementHandler(HandleRelicReplacementRequest);
            GameplaySelectionPanelRouter.RegisterRelicUpgradeHandler(HandleRelicUpgradeRequest);
            return base.OnInitAsync();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Listeners are removed before the router handlers are unregistered, so no click can
            // reach this panel after it is destroyed.
            ClearRelicButtonHandlers();
            GameplaySelectionPanelRouter.UnregisterRelicReplacementHandler(HandleRelicReplacementRequest);
            GameplaySelectionPanelRouter.UnregisterRelicUpgradeHandler(HandleRelicUpgradeRequest);
        }

        private bool HandleRelicReplacementRequest(RelicReplacementRequest request)
        {
            currentRequest = request;
            currentUpgradeRequest = default;
            currentMode = RelicSelectionMode.Replacement;
            UpdateTitle("RelicPickup_InventoryFull");
            // Fails when the core has no relic inventory or owns no non-null relics, so the panel
            // is not opened.
            if (!UpdateRelicUI(GetOwnedRelics(request.Core)))
            {
                return false;
            }

            return PanelManager.Instance.OpenRegisteredPanel(POBPanelKey.RelicSelectorPanel);
        }

        private bool HandleRelicUpgradeRequest(RelicUpgradeRequest request)
        {
            currentRequest = default;
            currentUpgradeRequest = request;
            currentMode = RelicSelectionMode.Upgrade;
            UpdateTitle("RelicUpgradePickup");
            if (!UpdateRelicUI(GetOwnedRelics(request.Core)))
            {
                // Resets the state on failure, so stray clicks are ignored while no upgrade is in
                // progress.
                currentUpgradeRequest = default;
                currentMode = RelicSelectionMode.None;
                return false;
            }

            return PanelManager.Instance.OpenRegisteredPanel(POBPanelKey.RelicSelectorPanel);
        }

        /// <summary>
        /// Null entries and repeats are dropped while keeping the order, so [A, null, A, B] becomes
        /// [A, B]. Two views are then shown and every other slot is hidden. The preferred relic
        /// gets focus if it is in the list, otherwise the first option does.
        /// </summary>
        private bool UpdateRelicUI(IReadOnlyList<RelicDataSO> relics, RelicDataSO preferredRelic = null)
        {
            List<RelicDataSO> displayRelics = new List<RelicDataSO>();
            if (relics != null)
            {
                foreach (RelicDataSO relic in relics)
                {
                    if (!relic || displayRelics.Contains(relic))
                    {
                        continue;
                    }

                    displayRelics.Add(relic);
                }
            }

            if (displayRelics.Count == 0)
            {
                return false;
            }

            // A preferred relic that is absent from the list gives IndexOf -1, so selection falls
            // back to index 0.
            int preferredRelicIndex = preferredRelic ? displayRelics.IndexOf(preferredRelic) : -1;
            int selectedRelicIndex = preferredRelicIndex >= 0 ? preferredRelicIndex : 0;

            EnsureRelicUICount(displayRelics.Count);

            for (int i = 0; i < relicUI.Count; i++)
            {
                if (i < displayRelics.Count)
                {
                    RelicDataSO relic = displayRelics[i];
                    if (TryGetRelicView(relicUI[i], out IRelicSelectorRelicView relicView))
                    {
                        relicView.gameObject.SetActive(true);
                        relicView.InitRelicOption(relic, 1);
                        relicView.SetReplacementOverlayEnabled(currentMode == RelicSelectionMode.Replacement);
                        // The price is queried only in upgrade mode. The null it gets otherwise
                        // makes the text read as free and CanAffordUpgrade return true.
                        IReadOnlyDictionary<global::ResourceType, int> upgradePrice = currentMode == RelicSelectionMode.Upgrade
                            ? currentUpgradeRequest.GetPrice(relic)
                            : null;
                        relicView.SetUpgradeOverlayEnabled(
                            currentMode == RelicSelectionMode.Upgrade,
                            relic ? relic.UpgradeTo : null,
                            GetUpgradePriceText(upgradePrice),
                            currentMode == RelicSelectionMode.Upgrade && CanUpgradeRelic(relic),
                            CanAffordUpgrade(upgradePrice));
                        // Rebinding replaces the slot's previous delegate, so each button reports
                        // only the relic it now shows.
                        BindRelicButton(relicUI[i], relic);
                    }
                }
                else
                {
                    // Hidden slots lose their delegate as well, so a disabled button keeps no
                    // stale relic.
                    ClearRelicButton(relicUI[i]);
                    relicUI[i].gameObject.SetActive(false);
                }
            }

            ApplyRelicOptionLayout(displayRelics.Count);

            if (displayRelics.Count > 0 && EventSystem.current)
            {
                // Clearing the selection first makes the chosen option receive selection again,
                // even if it was already the selected object.
                EventSystem.current.SetSelectedGameObject(null);
                EventSystem.current.SetSelectedGameObject(relicUI[selectedRelicIndex].gameObject);
            }

            return true;
        }

        /// <summary>
        /// The title is created on first use. If it can't be created, the text update is skipped.
        /// </summary>
        private void UpdateTitle(string localizationKey)
        {
            EnsureTitle();
            if (titleText)
            {
                titleText.text = DALROVO.POBUtilities.LocalizationUtilities.GetUIText(localizationKey);
            }
        }

        /// <summary>
        /// Builds the title once under the layout's parent as its first sibling. Both anchors share
        /// y 0.88, so the height comes from sizeDelta (100), and x spans the middle half of the
        /// parent. Nothing is created when the layout or its parent is missing.
        /// </summary>
        private void EnsureTitle()
        {
            if (titleText || !relicLayout || !relicLayout.parent)
            {
                return;
            }

            GameObject titleObject = new GameObject("Title", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            RectTransform titleRect = (RectTransform)titleObject.transform;
            titleRect.SetParent(relicLayout.parent, false);
            titleRect.SetSiblingIndex(0);
            titleRect.anchorMin = new Vector2(0.25f, 0.88f);
            titleRect.anchorMax = new Vector2(0.75f, 0.88f);
            titleRect.sizeDelta = new Vector2(0f, 100f);

            titleText = titleObject.GetComponent<TextMeshProUGUI>();
            // The language font is applied before the size settings that follow, so those settings
            // are not overwritten by it.
            LocalizedUIFontManager.ApplyCurrentLanguageFontToText(titleText);
            titleText.fontSize = 42f;
            titleText.enableAutoSizing = true;
            titleText.fontSizeMin = 22f;
            titleText.fontSizeMax = 42f;
            titleText.alignment = TextAlignmentOptions.Top;
            titleText.overflowMode = TextOverflowModes.Ellipsis;
            titleText.raycastTarget = false;
            titleText.margin = new Vector4(4f, 2f, 4f, 2f);
        }

        /// <summary>
        /// In upgrade mode with a known width, spacing is width×0.025 clamped to 24–40 and padding
        /// is width×0.05 clamped to 24–72. Size is (width − 2·padding − spacing·(n−1))/n clamped to
        /// 80–200. For width 600 and 4 options: spacing 15→24, padding 30, (600−60−72)/4 = 117.
        /// When the width is still 0, upgrade mode uses 40, 48 and 200.
        /// </summary>
        private void ApplyRelicOptionLayout(int optionCount)
        {
            if (optionCount <= 0 || relicLayout is not RectTransform layoutRect)
            {
                return;
            }

            bool isUpgradeMode = currentMode == RelicSelectionMode.Upgrade;
            float preferredOptionSize = isUpgradeMode ? PreferredRelicOptionSize : DefaultRelicOptionSize;
            float minimumOptionSize = isUpgradeMode ? MinimumRelicOptionSize : DefaultRelicOptionSize;
            HorizontalLayoutGroup layoutGroup = relicLayout.GetComponent<HorizontalLayoutGroup>();
            float availableWidth = layoutRect.rect.width;
            float spacing = isUpgradeMode && availableWidth > 0f
                ? Mathf.Clamp(availableWidth * 0.025f, MinimumRelicOptionSpacing, PreferredRelicOptionSpacing)
                : (isUpgradeMode ? PreferredRelicOptionSpacing : DefaultRelicOptionSpacing);
            int horizontalPadding = isUpgradeMode && availableWidth > 0f
                ? Mathf.RoundToInt(Mathf.Clamp(availableWidth * 0.05f, MinimumRelicOptionSpacing, 72f))
                : (isUpgradeMode ? 48 : 0);
            float availableLayoutWidth = availableWidth > 0f
                ? Mathf.Max(0f, availableWidth - horizontalPadding * 2f - spacing * (optionCount - 1))
                : preferredOptionSize * optionCount;
            // Replacement mode always ends at 90 here, because its minimum and preferred sizes are
            // equal.
            float optionSize = Mathf.Clamp(availableLayoutWidth / optionCount, minimumOptionSize, preferredOptionSize);

            if (layoutGroup)
            {
                layoutGroup.spacing = spacing;
                layoutGroup.padding.left = horizontalPadding;
                layoutGroup.padding.right = horizontalPadding;
            }

            for (int i = 0; i < optionCount; i++)
            {
                if (relicUI[i].transform is RectTransform relicRect)
                {
                    // Setting both axes to the same value keeps every option square.
                    relicRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, optionSize);
                    relicRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, optionSize);
                    if (TryGetRelicView(relicUI[i], out IRelicSelectorRelicView relicView))
                    {
                        relicView.SetSelectorOptionSize(optionSize);
                    }
                }
            }

            // Forces the rebuild so the new sizes and spacing apply now, before an option is
            // selected, not on the next layout pass.
            LayoutRebuilder.ForceRebuildLayoutImmediate(layoutRect);
        }

        private static bool TryGetRelicView(MonoBehaviour info, out IRelicSelectorRelicView view)
        {
            view = info as IRelicSelectorRelicView;
            if (view != null)
            {
                return true;
            }

            // Warns only for a live object that lacks the interface. A null or destroyed slot just
            // returns false.
            if (info)
            {
                Debug.LogWarning("[RelicSelectorPanel] Relic option template does not implement IRelicSelectorRelicView.");
            }
            return false;
        }

        private void EnsureRelicUICount(int count)
        {
            while (relicUI.Count < count)
            {
                MonoBehaviour info = Instantiate(relicTemplate, relicLayout);
                info.gameObject.SetActive(false);
                relicUI.Add(info);
            }
        }

        /// <summary>
        /// An option without a Button component is still shown but cannot be clicked.
        /// </summary>
        private void BindRelicButton(MonoBehaviour info, RelicDataSO relic)
        {
            if (!info) return;

            Button button = info.GetComponent<Button>();
            if (!button) return;

            if (relicButtonHandlers.TryGetValue(button, out UnityEngine.Events.UnityAction existingHandler))
            {
                button.onClick.RemoveListener(existingHandler);
            }

            UnityEngine.Events.UnityAction handler = () => HandleSelected(relic);
            relicButtonHandlers[button] = handler;
            button.onClick.AddListener(handler);
        }

        private void ClearRelicButton(MonoBehaviour info)
        {
            if (!info) return;

            Button button = info.GetComponent<Button>();
            if (!button) return;

            if (!relicButtonHandlers.TryGetValue(button, out UnityEngine.Events.UnityAction existingHandler))
            {
                return;
            }

            button.onClick.RemoveListener(existingHandler);
            relicButtonHandlers.Remove(button);
        }

        private void ClearRelicButtonHandlers()
        {
            // Destroyed buttons are skipped by Unity's null check, but their entries are still
            // cleared afterwards.
            foreach (KeyValuePair<Button, UnityEngine.Events.UnityAction> entry in relicButtonHandlers)
            {
                if (entry.Key)
                {
                    entry.Key.onClick.RemoveListener(entry.Value);
                }
            }

            relicButtonHandlers.Clear();
        }

        private void HandleSelected(RelicDataSO relic)
        {
            switch (currentMode)
            {
                case RelicSelectionMode.Replacement:
                    HandleReplacementSelected(relic);
                    break;
                case RelicSelectionMode.Upgrade:
                    HandleUpgradeSelected(relic);
                    break;
            }
        }

        /// <summary>
        /// Order: validate, check the inventory accepts the swap, spawn the dropped pickup,
        /// purchase, then replace. If the purchase or the replacement fails, the spawned drop goes
        /// back to the pool so it never stays in the world. Only after both succeed is the source
        /// marked collected and disabled, the state reset and the panel closed.
        /// </summary>
        private void HandleReplacementSelected(RelicDataSO relicToReplace)
        {
            RelicDataSO newRelic = currentRequest.NewRelic;
            POBPickup sourcePickup = currentRequest.SourcePickup;
            RelicInventory inventory = GetRelicInventory(currentRequest.Core);
            if (!relicToReplace || !newRelic || !sourcePickup || inventory == null)
                return;

            if (!inventory.CanReplaceRelic(relicToReplace, newRelic))
            {
                // Reuses the inventory-full message when this particular swap is not accepted.
                POBAlert.ShowUITable("RelicPickup_InventoryFull");
                return;
            }

            if (!CanDropReplacedRelicPickup(relicToReplace))
                return;

            Vector3 dropPosition = currentRequest.DropPosition;
            if (!TryCreateDroppedRelicPickup(relicToReplace, dropPosition, out GameObject droppedRelicPickup))
                return;

            if (!POBPickup.TryPurchase(sourcePickup, currentRequest.Core))
            {
                AssetsManager.ReturnObjectToPool(droppedRelicPickup);
                return;
            }

            if (!inventory.TryReplaceRelic(relicToReplace, newRelic))
            {
                AssetsManager.ReturnObjectToPool(droppedRelicPickup);
                return;
            }

            // The callback is optional and runs only after the inventory has changed.
            currentRequest.MarkCollected?.Invoke();

            sourcePickup.Disable();
            currentRequest = default;
            currentMode = RelicSelectionMode.None;
            PanelManager.Instance.ClosePanel();
        }

        /// <summary>
        /// A missing or rejected upgrade target shows an alert, while a failed commit returns with
        /// no message. After a successful commit the panel stays open and the list is rebuilt.
        /// Focus goes to the upgraded relic if it is now owned, and to the first option otherwise.
        /// </summary>
        private void HandleUpgradeSelected(RelicDataSO ownedRelic)
        {
            RelicDataSO upgradedRelic = ownedRelic ? ownedRelic.UpgradeTo : null;
            RelicInventory inventory = GetRelicInventory(currentUpgradeRequest.Core);
            if (!upgradedRelic || inventory == null || !inventory.CanUpgradeRelic(upgradedRelic))
            {
                POBAlert.ShowUITable("RelicUpgrade_NoTarget");
                return;
            }

            if (!currentUpgradeRequest.TryCommit(ownedRelic))
            {
                return;
            }

            RefreshUpgradeOptions(upgradedRelic);
        }

        private void RefreshUpgradeOptions(RelicDataSO selectedRelic)
        {
            UpdateRelicUI(GetOwnedRelics(currentUpgradeRequest.Core), selectedRelic);
        }

        /// <summary>
        /// A null or empty price reads as free, and outside upgrade mode the text is always the
        /// free label.
        /// </summary>
        private string GetUpgradePriceText(IReadOnlyDictionary<global::ResourceType, int> price)
        {
            if (currentMode != RelicSelectionMode.Upgrade || price == null || price.Count == 0)
            {
                return DALROVO.POBUtilities.LocalizationUtilities.GetUIText("RelicUpgrade_Free");
            }

            return StringUtilities.ResourceString(price);
        }

        /// <summary>
        /// Entries of zero or less are ignored, and a resource the player lacks counts as 0. A
        /// price of {X:3, Y:0} against {X:2} fails on X. With no resource dictionary the upgrade
        /// counts as unaffordable.
        /// </summary>
        private bool CanAffordUpgrade(IReadOnlyDictionary<global::ResourceType, int> price)
        {
            if (currentMode != RelicSelectionMode.Upgrade || price == null || price.Count == 0)
            {
                return true;
            }

            PlayerInventory playerInventory = null;
            if (currentUpgradeRequest.Core)
            {
                currentUpgradeRequest.Core.TryGetCoreComponent(out playerInventory);
            }

            Dictionary<global::ResourceType, int> currentResources = playerInventory?.ResourceInventory?.CurrentResources;
            if (currentResources == null)
            {
                return false;
            }

            foreach (KeyValuePair<global::ResourceType, int> entry in price)
            {
                if (entry.Value <= 0)
                {
                    continue;
                }

                if (currentResources.GetValueOrDefault(entry.Key, 0) < entry.Value)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// True only when the relic has an UpgradeTo and the core's relic inventory accepts that
        /// target.
        /// </summary>
        private bool CanUpgradeRelic(RelicDataSO ownedRelic)
        {
            RelicDataSO upgradedRelic = ownedRelic ? ownedRelic.UpgradeTo : null;
            RelicInventory inventory = GetRelicInventory(currentUpgradeRequest.Core);
            return upgradedRelic && inventory != null && inventory.CanUpgradeRelic(upgradedRelic);
        }

        private bool CanDropReplacedRelicPickup(RelicDataSO relicToDrop)
        {
            if (relicDropTemplate && relicToDrop)
            {
                return true;
            }

            Debug.LogWarning("[RelicSelectorPanel] Missing relic drop template or replaced relic.");
            return false;
        }

        private bool TryCreateDroppedRelicPickup(RelicDataSO relicToDrop, Vector3 dropPosition, out GameObject droppedRelicPickup)
        {
            // The search includes inactive children, so the RelicPickup may sit anywhere under the
            // spawned object.
            droppedRelicPickup = AssetsManager.Spawn(relicDropTemplate.gameObject, dropPosition, PoolType.Item);
            RelicPickup droppedPickup = droppedRelicPickup ? droppedRelicPickup.GetComponentInChildren<RelicPickup>(true) : null;
            if (!droppedPickup)
            {
                Debug.LogWarning("[RelicSelectorPanel] Failed to drop replaced relic pickup.");
                return false;
            }

            droppedPickup.ConfigureDroppedRelic(relicToDrop);
            return true;
        }

        /// <summary>
        /// Returns null when the core or its relic inventory is missing. UpdateRelicUI treats that
        /// as an empty list.
        /// </summary>
        private static IReadOnlyList<RelicDataSO> GetOwnedRelics(Core core)
        {
            return GetRelicInventory(core)?.Relics;
        }

        private static RelicInventory GetRelicInventory(Core core)
        {
            PlayerInventory inventory = null;
            if (core)
            {
                core.TryGetCoreComponent(out inventory);
            }
            return inventory?.RelicInventory;
        }
    }
}
