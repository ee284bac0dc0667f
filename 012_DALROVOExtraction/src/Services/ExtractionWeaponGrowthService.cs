/*
 * Applies one growth step to a weapon instance held in the profile. Enhancement and forge share
 * TryStep and differ only in which level field they read and write; affixes go through
 * TryReplaceAffix. Every path first validates the request, then checks the receipt id against the
 * profile's recorded receipts, then pays its costs through ExtractionItemCostService, applies the
 * change and finally records the receipt. A replayed receipt returns true with Success and changes
 * nothing.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Grows a weapon one step at a time: the next enhancement level, the next forge tier, or an
    /// affix added or replaced (a replacement needs confirmation). The step's costs are paid from
    /// the given containers. The receipt id is recorded, so a replayed operation is not paid or
    /// applied twice.
    /// </summary>
    public static class ExtractionWeaponGrowthService
    {
        public static bool TryEnhance(ExtractionProfileSaveData profile, IExtractionItemCatalog catalog, ExtractionWeaponGrowthDefinition growth, string itemInstanceId, List<ExtractionInventoryContainerType> containers, string receiptId, out ExtractionWeaponGrowthResult result)
        {
            // Reads and writes EnhancementLevel. A null growth gives null steps, which fails with
            // InvalidRequest.
            return TryStep(profile, growth?.EnhancementSteps, itemInstanceId, containers, receiptId, item => item.EnhancementLevel, (item, level) => item.EnhancementLevel = level, out result);
        }

        public static bool TryForge(ExtractionProfileSaveData profile, IExtractionItemCatalog catalog, ExtractionWeaponGrowthDefinition growth, string itemInstanceId, List<ExtractionInventoryContainerType> containers, string receiptId, out ExtractionWeaponGrowthResult result)
        {
            // Follows the same path as TryEnhance, keyed on ForgeTier and the forge steps.
            return TryStep(profile, growth?.ForgeSteps, itemInstanceId, containers, receiptId, item => item.ForgeTier, (item, tier) => item.ForgeTier = tier, out result);
        }

        public static bool TryReplaceAffix(
            ExtractionProfileSaveData profile,
            IExtractionItemCatalog catalog,
            ExtractionWeaponGrowthDefinition growth,
            string itemInstanceId,
            int affixIndex,
            string affixId,
            bool confirmed,
            List<ExtractionInventoryContainerType> containers,
            string receiptId,
            out ExtractionWeaponGrowthResult result)
        {
            result = ExtractionWeaponGrowthResult.InvalidRequest;
            ExtractionWeaponAffixDefinition affix = growth?.Affixes?.Find(a => a != null && a.AffixId == affixId);
            // affixIndex may equal the current affix count, which appends. For example, with two
            // affixes, index 1 replaces, index 2 appends and index 3 is rejected.
            if (string.IsNullOrEmpty(receiptId) || !TryGetItem(profile, itemInstanceId, out ExtractionItemInstance item) || affix == null ||
                affixIndex < 0 || affixIndex > item.AffixIds.Count)
            {
                return false;
            }

            // The replay check runs after validation, so a replay still needs the item to exist
            // and the affix id to resolve.
            if (IsReplay(profile, receiptId, out result))
            {
                return true;
            }

            // Replacing an existing affix without confirmation returns true with
            // AffixReplaceConfirmationRequired. It pays nothing and records no receipt, so the
            // same receipt can be sent again with confirmed set.
            if (affixIndex < item.AffixIds.Count && !confirmed)
            {
                result = ExtractionWeaponGrowthResult.AffixReplaceConfirmationRequired;
                return true;
            }

            if (!TryPay(profile, affix.Costs, containers, out result))
            {
                return false;
            }

            if (affixIndex < item.AffixIds.Count)
            {
                item.AffixIds[affixIndex] = affixId;
            }
            else
            {
                item.AffixIds.Add(affixId);
            }

            // The receipt is recorded only after payment and the change. A failed payment
            // therefore leaves the receipt free for a retry.
            profile.ItemActionReceiptIds.Add(receiptId);
            result = ExtractionWeaponGrowthResult.Success;
            return true;
        }

        private static bool TryStep(
            ExtractionProfileSaveData profile,
            List<ExtractionWeaponGrowthStepDefinition> steps,
            string itemInstanceId,
            List<ExtractionInventoryContainerType> containers,
            string receiptId,
            Func<ExtractionItemInstance, int> current,
            Action<ExtractionItemInstance, int> set,
            out ExtractionWeaponGrowthResult result)
        {
            result = ExtractionWeaponGrowthResult.InvalidRequest;
            if (string.IsNullOrEmpty(receiptId) || !TryGetItem(profile, itemInstanceId, out ExtractionItemInstance item) || steps == null)
            {
                return false;
            }

            if (IsReplay(profile, receiptId, out result))
            {
                return true;
            }

            // The next step is the one whose TargetLevel is one above the current value: at level
            // 2, only a step targeting 3 applies. If no such step exists, as at the highest
            // defined level, the result is InvalidRequest.
            ExtractionWeaponGrowthStepDefinition step = steps.Find(s => s != null && s.TargetLevel == current(item) + 1);
            if (step == null)
            {
                result = ExtractionWeaponGrowthResult.InvalidRequest;
                return false;
            }

            if (!TryPay(profile, step.Costs, containers, out result))
            {
                return false;
            }

            set(item, step.TargetLevel);
            profile.ItemActionReceiptIds.Add(receiptId);
            result = ExtractionWeaponGrowthResult.Success;
            return true;
        }

        private static bool TryGetItem(ExtractionProfileSaveData profile, string itemInstanceId, out ExtractionItemInstance item)
        {
            item = null;
            if (profile == null || string.IsNullOrEmpty(itemInstanceId))
            {
                return false;
            }

            profile.EnsureInitialized();
            if (!profile.Items.TryGet(itemInstanceId, out item))
            {
                return false;
            }

            // AffixIds is made non-null here so the affix index checks can read Count.
            item.AffixIds ??= new List<string>();
            return true;
        }

        private static bool IsReplay(ExtractionProfileSaveData profile, string receiptId, out ExtractionWeaponGrowthResult result)
        {
            // result is Success for the replay case; callers overwrite it when this returns false.
            result = ExtractionWeaponGrowthResult.Success;
            return profile.ItemActionReceiptIds.Contains(receiptId);
        }

        private static bool TryPay(ExtractionProfileSaveData profile, List<ExtractionItemCost> costs, List<ExtractionInventoryContainerType> containers, out ExtractionWeaponGrowthResult result)
        {
            // Null or empty costs are free and skip consumption. result is MaterialsInsufficient
            // whenever this returns false, and callers replace it with Success after applying the
            // change.
            result = ExtractionWeaponGrowthResult.MaterialsInsufficient;
            return costs == null || costs.Count == 0 || ExtractionItemCostService.TryConsumeCosts(profile, costs, containers, out _);
        }
    }
}
