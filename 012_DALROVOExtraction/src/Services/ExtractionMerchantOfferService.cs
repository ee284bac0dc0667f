/*
 * Filters the given offers into results, keeping config order. The merchant facility level is read
 * once. Each offer must name a catalog item, have a positive quantity, meet that level and pass
 * the shared requirement check.
 */
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// The offers the merchant may show: well-formed offers of known items whose merchant level,
    /// shared unlock and shared talent requirements the player meets, in config order.
    /// </summary>
    public static class ExtractionMerchantOfferService
    {
        public static bool TryGetAvailableOffers(
            ExtractionProfileSaveData profile,
            List<ExtractionMerchantOfferDefinition> offers,
            IExtractionItemCatalog catalog,
            IExtractionMetaProgressProvider metaProgress,
            List<ExtractionMerchantOfferDefinition> results)
        {
            if (profile == null || offers == null || catalog == null || results == null)
            {
                return false;
            }

            // Cleared only after the argument checks, so a false return leaves the caller's list
            // as it was.
            results.Clear();
            profile.EnsureInitialized();
            int merchantLevel = profile.Facilities.GetLevel(ExtractionFacilityType.Merchant);
            foreach (ExtractionMerchantOfferDefinition offer in offers)
            {
                if (offer != null && !string.IsNullOrEmpty(offer.OfferId) && offer.Quantity > 0 &&
                    catalog.TryGetItemDefinition(offer.ItemDefinitionId, out _) &&
                    offer.RequiredMerchantLevel <= merchantLevel &&
                    ExtractionSharedRequirements.AreMet(metaProgress, offer.RequiredSharedUnlockId, offer.RequiredSharedUnlockLevel, offer.RequiredSharedTalentId))
                {
                    results.Add(offer);
                }
            }

            // Returns true even when no offer qualifies; an empty results list is what tells the
            // caller.
            return true;
        }
    }
}
