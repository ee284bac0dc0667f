using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Buys an offer priced in items: takes the price from the given containers, counts down the
    /// offer's stock in the current rotation, and puts the bought item at the given cell of the
    /// target container. The caller commits; on false the working profile is discarded.
    /// </summary>
    public static class ExtractionMerchantPurchaseTransactionService
    {
        public static bool TryPurchaseOffer(
            ExtractionProfileSaveData profile,
            ExtractionMerchantOfferDefinition offer,
            IExtractionItemCatalog catalog,
            List<ExtractionInventoryContainerType> priceSourceContainers,
            ExtractionInventoryContainerType targetContainer,
            string purchasedItemInstanceId,
            int x,
            int y,
            bool rotated)
        {
            if (profile == null || offer == null || catalog == null || string.IsNullOrEmpty(purchasedItemInstanceId) ||
                string.IsNullOrEmpty(offer.PriceItemDefinitionId) ||
                !catalog.TryGetItemDefinition(offer.ItemDefinitionId, out ExtractionItemDefinition definition))
            {
                return false;
            }

            profile.EnsureInitialized();
            ExtractionMerchantOfferState stock = profile.Merchant.Offers.Find(o => o != null && o.OfferId == offer.OfferId);
            if (stock != null && stock.RemainingStock <= 0)
            {
                return false;
            }

            var price = new List<ExtractionItemCost> { new ExtractionItemCost(offer.PriceItemDefinitionId, offer.PriceQuantity) };
            if (!ExtractionItemCostService.TryConsumeCosts(profile, price, priceSourceContainers, out _))
            {
                return false;
            }

            var item = new ExtractionItemInstance(purchasedItemInstanceId, offer.ItemDefinitionId, offer.Quantity, "MerchantPurchase", purchasedItemInstanceId);
            ExtractionItemActionPolicyService.ApplyDefinitionPolicyToInstance(definition, item);
            if (!ExtractionProfileGrids.TryAdd(profile, item, definition, targetContainer, x, y, rotated))
            {
                return false;
            }

            if (stock != null)
            {
                stock.RemainingStock--;
            }

            return true;
        }
    }
}
