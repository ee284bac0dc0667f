/*
 * TryInitialize, TryRotateAfterSettledRaid and TryRefresh all build a rotation id and pass it to
 * TryRoll. TryRoll draws the offers and then writes RotationId, PaidRefreshCount and Offers on the
 * merchant state together. The three rotation id forms are the caller's id, "raid:" plus the raid
 * id, and the base id plus ":refresh:" and a count. GetPaidRefreshCost only reads
 * PaidRefreshCount, which each new roll resets to 0 and TryRefresh then raises by one.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Fills the merchant's slots from their offer pools and rotates them. Each slot draws one
    /// offer by selection weight, never one another slot already shows; the same seed and rotation
    /// id always draw the same offers. A settled raid rotates the stock once when it lasted long
    /// enough or the player traded in it; paid refreshes grow dearer until the next rotation.
    /// </summary>
    public static class ExtractionMerchantRotationService
    {
        /// <summary>
        /// Draws the first rotation; a merchant that already has stock is left as it is.
        /// </summary>
        public static bool TryInitialize(ExtractionProfileSaveData profile, ExtractionPlayableConfig config, string rotationId, int seed)
        {
            if (profile == null || config == null || string.IsNullOrEmpty(rotationId))
            {
                return false;
            }

            profile.Merchant ??= new ExtractionMerchantState();
            // A null Offers list counts as empty, so it triggers a roll just as zero offers does.
            return profile.Merchant.Offers?.Count > 0 || TryRoll(profile.Merchant, config, rotationId, seed);
        }

        public static int GetPaidRefreshCost(ExtractionMerchantState merchant, ExtractionMerchantRotationSettings settings)
        {
            if (settings == null)
            {
                return 0;
            }

            // Cost is the base (at least 1) plus the refresh count times the increment. For
            // example, base 100, increment 50 and 2 refreshes give 200. The sum is computed in
            // long and capped at int.MaxValue, so large counts cannot wrap negative.
            long cost = (long)Math.Max(1, settings.BasePaidRefreshCost) + (long)Math.Max(0, merchant?.PaidRefreshCount ?? 0) * Math.Max(0, settings.PaidRefreshCostIncrement);
            return (int)Math.Min(int.MaxValue, cost);
        }

        public static bool TryRotateAfterSettledRaid(ExtractionProfileSaveData profile, ExtractionPlayableConfig config, ExtractionMerchantRaidOutcome outcome, int seed)
        {
            if (profile == null || config == null || outcome == null || string.IsNullOrEmpty(outcome.RaidId))
            {
                return false;
            }

            profile.Merchant ??= new ExtractionMerchantState();
            profile.Merchant.SettledRaidIds ??= new List<string>();
            // A raid counts if the player traded in it or it ran at least the configured minimum.
            // With no rotation settings, the minimum is 0 and every raid counts.
            bool counts = outcome.HasMerchantParticipationReceipt ||
                          outcome.RaidElapsedSeconds >= (config.MerchantRotation?.MinimumValidRaidGameplaySeconds ?? 0);
            // Returns true without rotating, so a raid that does not count, or one already
            // settled, is a successful no-op. This keeps repeated settlement of one raid from
            // rotating twice.
            if (!counts || profile.Merchant.SettledRaidIds.Contains(outcome.RaidId))
            {
                return true;
            }

            if (!TryRoll(profile.Merchant, config, "raid:" + outcome.RaidId, seed))
            {
                return false;
            }

            // The raid id is recorded only after a successful roll; a failed roll leaves it
            // unrecorded, so a later call can still rotate.
            profile.Merchant.SettledRaidIds.Add(outcome.RaidId);
            return true;
        }

        /// <summary>
        /// Redraws the current rotation for a paid refresh and counts the refresh.
        /// </summary>
        internal static bool TryRefresh(ExtractionMerchantState merchant, ExtractionPlayableConfig config, int seed)
        {
            if (merchant == null)
            {
                return false;
            }

            int paidRefreshes = merchant.PaidRefreshCount;
            string rotationId = merchant.RotationId;
            // Each paid refresh uses a new id suffix, such as "base:refresh:1" and then
            // "base:refresh:2", so each refresh draws differently but reproducibly.
            if (!TryRoll(merchant, config, rotationId + ":refresh:" + (paidRefreshes + 1), seed))
            {
                return false;
            }

            // TryRoll stored the refresh id and reset the count to 0, so both are put back: the
            // base id keeps later refresh ids from nesting, and the count keeps rising.
            merchant.RotationId = rotationId;
            merchant.PaidRefreshCount = paidRefreshes + 1;
            return true;
        }

        private static bool TryRoll(ExtractionMerchantState merchant, ExtractionPlayableConfig config, string rotationId, int seed)
        {
            var offers = new List<ExtractionMerchantOfferState>();
            var shown = new HashSet<string>();
            foreach (ExtractionMerchantSlotDefinition slot in config.MerchantSlots)
            {
                // A null slot or a slot whose pool or pool offer list is missing aborts the whole
                // roll before the merchant state is written, so the old offers stay.
                ExtractionMerchantOfferPoolDefinition pool = slot == null ? null : config.MerchantOfferPools.Find(p => p != null && p.PoolId == slot.PoolId);
                if (pool?.OfferIds == null)
                {
                    return false;
                }

                var candidates = new List<ExtractionMerchantOfferDefinition>();
                long totalWeight = 0;
                foreach (string offerId in pool.OfferIds)
                {
                    ExtractionMerchantOfferDefinition offer = config.MerchantOfferDefinitions.Find(o => o != null && o.OfferId == offerId);
                    // Unknown offers, offers with non-positive weight, and offers already shown in
                    // an earlier slot are excluded.
                    if (offer != null && offer.SelectionWeight > 0 && !shown.Contains(offer.OfferId))
                    {
                        candidates.Add(offer);
                        totalWeight += offer.SelectionWeight;
                    }
                }

                // A slot with no remaining candidates is skipped and gets no offer, while the
                // other slots still fill.
                if (candidates.Count == 0)
                {
                    continue;
                }

                // The random generator is seeded per slot from the rotation id, slot id and seed,
                // so slots draw independently of one another.
                var random = new Random(ExtractionStableHash.ComputeInt32(rotationId, slot.SlotId, seed.ToString()));
                // The roll lands in [0, totalWeight). With weights 3 and 1, rolls 0 to 2 pick the
                // first offer and a roll of 3 picks the second. The last candidate is the fallback
                // pick.
                long roll = (long)(random.NextDouble() * totalWeight);
                ExtractionMerchantOfferDefinition picked = candidates[candidates.Count - 1];
                foreach (ExtractionMerchantOfferDefinition candidate in candidates)
                {
                    roll -= candidate.SelectionWeight;
                    if (roll < 0)
                    {
                        picked = candidate;
                        break;
                    }
                }

                shown.Add(picked.OfferId);
                // Stock starts at least at 1, even if the configured initial stock is 0 or
                // negative.
                offers.Add(new ExtractionMerchantOfferState { SlotId = slot.SlotId, OfferId = picked.OfferId, RemainingStock = Math.Max(1, picked.InitialStock) });
            }

            merchant.RotationId = rotationId;
            merchant.PaidRefreshCount = 0;
            merchant.Offers = offers;
            return true;
        }
    }
}
