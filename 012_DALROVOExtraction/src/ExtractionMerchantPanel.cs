/*
 * Runs the extraction merchant screen. It shows offers bought with blood samples, a stash grid
 * where one item can be picked for sale, the blood sample balance, and buttons to sell the picked
 * item or pay for new offers. Every view update goes through Refresh, which gets the runtime
 * service and then rebuilds offers, stash cells, balance and buttons in that order. Each click
 * handler calls the service and then Refresh, so the screen is redrawn from service state after
 * every action. Rows and cells are pooled and only grow. The only state kept between refreshes is
 * the selected item instance id.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DALROVO.Item;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DALROVO.Extraction
{
    public sealed class ExtractionMerchantPanel : BasePanel
    {
        /// <summary>
        /// Declared with new so it hides the base member of the same name and gives this panel its
        /// own registration key.
        /// </summary>
        public new const POBPanelKey RegisteredPanelKey = POBPanelKey.ExtractionMerchantPanel;

        /// <summary>
        /// These constants are localization keys that go through T; they are not shown as is.
        /// </summary>
        private const string MerchantTitleText = "Extraction_MerchantTitle";
        private const string SellText = "Extraction_Sell";
        private const string MerchantLockedText = "Extraction_MerchantLocked";
        private const string BackText = "Extraction_Back";
        private const string BloodSampleText = "Extraction_BloodSample";
        private const string PaidRefreshText = "Extraction_PaidRefresh";

        [SerializeField] private TMP_Text balanceText;
        [SerializeField] private TMP_Text statusText;
        [SerializeField] private Transform offerContainer;
        [SerializeField] private ExtractionCorpseLootRowInfo offerRowPrefab;
        [SerializeField] private Transform cellContainer;
        [SerializeField] private ExtractionStashGridCellInfo cellPrefab;
        [SerializeField] private Button sellButton;
        [SerializeField] private Button paidRefreshButton;

        /// <summary>
        /// The pools are filled on demand and never shrink; cellPool index row * width + column
        /// matches the stash grid layout.
        /// </summary>
        private readonly List<ExtractionCorpseLootRowInfo> offerRowPool = new List<ExtractionCorpseLootRowInfo>();
        private readonly List<ExtractionStashGridCellInfo> cellPool = new List<ExtractionStashGridCellInfo>();
        /// <summary>
        /// Reused buffer that RefreshOffers clears and the service fills each time.
        /// </summary>
        private readonly List<ExtractionMerchantOfferDefinition> offerBuffer = new List<ExtractionMerchantOfferDefinition>();
        /// <summary>
        /// Null or empty means nothing is selected; compared with placement instance ids to
        /// highlight a cell and to enable selling.
        /// </summary>
        private string selectedItemInstanceId;

        public override bool CanRegisterPanel => true;

        protected override UniTask OnInitAsync()
        {
            // Must run before the listeners are added so that a cloned button also gets the paid
            // refresh handler below.
            EnsurePaidRefreshButton();
            if (sellButton)
            {
                sellButton.onClick.AddListener(HandleSellClicked);
            }

            if (paidRefreshButton)
            {
                paidRefreshButton.onClick.AddListener(HandlePaidRefreshClicked);
            }

            ApplyStaticLocalizedText();
            return UniTask.CompletedTask;
        }

        /// <summary>
        /// Builds a paid refresh button only when none is assigned and a sell button exists, by
        /// cloning the sell button; otherwise it leaves things as they are.
        /// </summary>
        private void EnsurePaidRefreshButton()
        {
            if (paidRefreshButton || !sellButton)
            {
                return;
            }

            var buttonObject = Instantiate(sellButton.gameObject, transform);
            buttonObject.name = "PaidRefreshButton";
            var rectTransform = buttonObject.GetComponent<RectTransform>();
            // Min and max anchors are equal, so the button sits at a point at the horizontal
            // centre, 11.5% up from the bottom, and its size comes only from sizeDelta.
            rectTransform.anchorMin = new Vector2(0.5f, 0.115f);
            rectTransform.anchorMax = rectTransform.anchorMin;
            rectTransform.anchoredPosition = Vector2.zero;
            rectTransform.sizeDelta = new Vector2(320f, 88f);
            paidRefreshButton = buttonObject.GetComponent<Button>();
            // Clears runtime listeners on the clone so OnInitAsync can attach only the refresh
            // handler.
            paidRefreshButton.onClick.RemoveAllListeners();
        }

        protected override void OnDestroy()
        {
            if (sellButton)
            {
                sellButton.onClick.RemoveListener(HandleSellClicked);
            }

            if (paidRefreshButton)
            {
                paidRefreshButton.onClick.RemoveListener(HandlePaidRefreshClicked);
            }

            base.OnDestroy();
        }

        public override void OnEnter()
        {
            base.OnEnter();
            // Selection is reset on every entry so an id from an earlier visit is neither
            // highlighted nor sold.
            selectedItemInstanceId = null;
            Refresh();
        }

        private void Refresh()
        {
            // Static text is applied before the service check, so title and back label are set
            // even when no service exists and the rest of the panel keeps its old content.
            ApplyStaticLocalizedText();
            if (!ExtractionRuntimeContext.TryGetService(out var service))
            {
                return;
            }

            RefreshOffers(service);
            RefreshStashCells(service);
            RefreshBalance(service);
            RefreshSellButton(service);
        }

        private void RefreshOffers(ExtractionRuntimeService service)
        {
            offerBuffer.Clear();
            // The merchant counts as unlocked only when a MerchantHall level is reported and is
            // above zero; when locked, the buffer stays empty, every row is hidden and the locked
            // text is shown.
            var merchantUnlocked = service.TryGetFacilityLevel(ExtractionFacilityType.MerchantHall, out var merchantLevel) && merchantLevel > 0;
            if (merchantUnlocked)
            {
                // The return value is ignored; rows show whatever the call put in the buffer.
                service.TryGetAvailableMerchantOffers(new ExtractionNoOpMetaProgressProvider(), offerBuffer);
            }

            if (statusText)
            {
                statusText.text = merchantUnlocked ? string.Empty : T(MerchantLockedText);
            }

            EnsureOfferRowCapacity(offerBuffer.Count);
            // Walks the whole pool rather than only the buffer, so rows left over from a longer
            // earlier list are switched off.
            for (var index = 0; index < offerRowPool.Count; index++)
            {
                var active = index < offerBuffer.Count;
                offerRowPool[index].gameObject.SetActive(active);
                if (!active)
                {
                    continue;
                }

                var offer = offerBuffer[index];
                // For an offer of 2 items priced at 5, the label reads "<item name> x2  <-  5
                // <localized blood sample text>".
                var label = $"{ExtractionItemNameResolver.Resolve(service, offer.ItemDefinitionId)} x{offer.Quantity}  <-  " +
                            $"{offer.PriceQuantity} {T(BloodSampleText)}";
                offerRowPool[index].Bind(offer.OfferId, label, HandleOfferClicked);
            }
        }

        private void RefreshStashCells(ExtractionRuntimeService service)
        {
            if (!cellPrefab || !cellContainer)
            {
                return;
            }

            if (!service.TryGetStashGridView(out var view))
            {
                return;
            }

            // A 6 by 4 stash needs 24 cells; extra pooled cells from a larger grid are not
            // touched.
            EnsureCellCapacity(view.Width * view.Height);
            for (var row = 0; row < view.Height; row++)
            {
                for (var column = 0; column < view.Width; column++)
                {
                    // Null means the cell shows as empty.
                    var placement = FindPlacementAt(view, column, row);
                    var selected = placement != null && placement.ItemInstanceId == selectedItemInstanceId;
                    Sprite icon = null;
                    if (placement != null)
                    {
                        ExtractionItemIconResolver.TryResolve(service, placement.DefinitionId, out icon);
                    }

                    // In a 6-wide grid, column 2 of row 1 uses cell 1 * 6 + 2 = 8; an empty cell
                    // passes a null definition id to the name resolver.
                    cellPool[row * view.Width + column].Bind(column, row,
                            ExtractionItemNameResolver.Resolve(service, placement?.DefinitionId),
                            placement != null, selected, HandleCellClicked, iconSprite: icon);
                    cellPool[row * view.Width + column].BindGridPresentation(placement);
                }
            }
        }

        private void RefreshBalance(ExtractionRuntimeService service)
        {
            if (!balanceText)
            {
                return;
            }

            // The call's result is ignored and whatever value it writes out is shown.
            service.TryGetBloodSampleBalance(out var balance);
            balanceText.text = $"{T(BloodSampleText)}: {balance}";
        }

        private void RefreshSellButton(ExtractionRuntimeService service)
        {
            if (!sellButton)
            {
                return;
            }

            // Selling is allowed only with a selection and a quote above zero.
            var canSell = !string.IsNullOrEmpty(selectedItemInstanceId)
                && service.TryGetSellQuote(selectedItemInstanceId, out var quote)
                && quote > 0;
            sellButton.interactable = canSell;
            var label = T(SellText);
            // The quote from the condition above is not definitely assigned here, so it is
            // requested again for the label.
            if (canSell && service.TryGetSellQuote(selectedItemInstanceId, out var quotedBlood))
            {
                label = $"{label} (+{quotedBlood} {T(BloodSampleText)})";
            }

            SetButtonText(sellButton, label);

            if (paidRefreshButton)
            {
                var hasCost = service.TryGetPaidMerchantRefreshCost(out var cost);
                var hasBalance = service.TryGetBloodSampleBalance(out var balance);
                // Enabled only when both cost and balance are known and the balance covers the
                // cost; a balance of 30 against a cost of 50 disables it.
                paidRefreshButton.interactable = hasCost && hasBalance && balance >= cost;
                SetButtonText(paidRefreshButton, hasCost
                    ? $"{T(PaidRefreshText)} (-{cost} {T(BloodSampleText)})"
                    : T(PaidRefreshText));
            }
        }

        private void HandleOfferClicked(string offerId)
        {
            if (!ExtractionRuntimeContext.TryGetService(out var service))
            {
                return;
            }

            // The result is ignored; Refresh then shows whatever state the purchase left.
            service.TryPurchaseMerchantOfferAutoPlace(offerId, out _);
            Refresh();
        }

        private void HandleCellClicked(int x, int y)
        {
            if (!ExtractionRuntimeContext.TryGetService(out var service))
            {
                return;
            }

            if (!service.TryGetStashGridView(out var view))
            {
                return;
            }

            var placement = FindPlacementAt(view, x, y);
            // Clicking the selected item's cell deselects it, clicking another item selects that
            // one, and clicking an empty cell clears the selection.
            selectedItemInstanceId = placement != null && placement.ItemInstanceId == selectedItemInstanceId
                ? null
                : placement?.ItemInstanceId;
            Refresh();
        }

        private void HandleSellClicked()
        {
            if (string.IsNullOrEmpty(selectedItemInstanceId))
            {
                return;
            }

            if (!ExtractionRuntimeContext.TryGetService(out var service))
            {
                return;
            }

            service.TrySellItemForBloodSample(selectedItemInstanceId, out _);
            // Cleared whether or not the sale succeeded.
            selectedItemInstanceId = null;
            Refresh();
        }

        private void HandlePaidRefreshClicked()
        {
            if (!ExtractionRuntimeContext.TryGetService(out var service))
            {
                return;
            }

            // Passes a random seed from int.MinValue up to but not including int.MaxValue, as the
            // int overload excludes the upper bound.
            service.TryPaidRefreshMerchant(UnityEngine.Random.Range(int.MinValue, int.MaxValue), out _);
            Refresh();
        }

        private static ExtractionItemGridPlacementView FindPlacementAt(ExtractionItemGridView view, int x, int y)
        {
            return ExtractionGridViewUtility.FindPlacementAt(view, x, y);
        }

        private void EnsureOfferRowCapacity(int count)
        {
            while (offerRowPool.Count < count)
            {
                offerRowPool.Add(Instantiate(offerRowPrefab, offerContainer));
            }
        }

        private void EnsureCellCapacity(int count)
        {
            while (cellPool.Count < count)
            {
                cellPool.Add(Instantiate(cellPrefab, cellContainer));
            }
        }

        private void ApplyStaticLocalizedText()
        {
            SetChildText("Title", T(MerchantTitleText));
            // exitButton comes from BasePanel.
            SetButtonText(exitButton, T(BackText));
        }

        private void SetChildText(string childName, string text)
        {
            ExtractionPanelTextUtility.SetChildText(transform, childName, text);
        }

        private static void SetButtonText(Button button, string text)
        {
            ExtractionPanelTextUtility.SetButtonText(button, text);
        }

        private static string T(string key)
        {
            return ExtractionPanelTextUtility.Localize(key);
        }
    }
}
