/*
 * Defines one merchant offer: the item and quantity sold, its price in an item or in a shared
 * resource, the merchant level and shared unlock or talent that gate it, and its stock, selection
 * weight and relief flag. The constructor sets the item, price and level fields; the rest are
 * assigned afterwards.
 */
using System;

namespace DALROVO.Extraction
{
    [Serializable]
    public sealed class ExtractionMerchantOfferDefinition
    {
        public string OfferId;
        public string ItemDefinitionId;
        public int Quantity;
        public string PriceItemDefinitionId;
        public int PriceQuantity;
        public int RequiredMerchantLevel;
        public string RequiredSharedUnlockId;
        public int RequiredSharedUnlockLevel;
        public string RequiredSharedTalentId;
        /// <summary>
        /// When this equals ExtractionBloodSampleWallet.SupportedResourceId by ordinal string
        /// comparison, UsesSharedBloodSample is true.
        /// </summary>
        public string PriceResourceId;
        /// <summary>
        /// Stock and selection weight both start at 1 when config does not set them.
        /// </summary>
        public int InitialStock = 1;
        public int SelectionWeight = 1;
        public bool IsReliefOffer;

        public ExtractionMerchantOfferDefinition(string offerId, string itemDefinitionId, int quantity, string priceItemDefinitionId, int priceQuantity, int requiredMerchantLevel)
        {
            OfferId = offerId;
            ItemDefinitionId = itemDefinitionId;
            Quantity = quantity;
            PriceItemDefinitionId = priceItemDefinitionId;
            PriceQuantity = priceQuantity;
            RequiredMerchantLevel = requiredMerchantLevel;
        }

        /// <summary>
        /// The offer is priced in the shared BloodSample resource instead of an item.
        /// </summary>
        public bool UsesSharedBloodSample => PriceResourceId == ExtractionBloodSampleWallet.SupportedResourceId;
    }
}
