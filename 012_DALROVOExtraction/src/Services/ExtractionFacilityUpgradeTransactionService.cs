using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Completes a facility upgrade: the facility must still be one level below the plan, the
    /// costs are paid from the given containers and the level is raised.
    /// </summary>
    public static class ExtractionFacilityUpgradeTransactionService
    {
        public static bool TryCompleteUpgrade(
            ExtractionProfileSaveData profile,
            ExtractionFacilityUpgradePlan plan,
            List<ExtractionInventoryContainerType> sourceContainers,
            IExtractionItemCatalog catalog)
        {
            if (profile == null || plan == null)
            {
                return false;
            }

            profile.EnsureInitialized();
            if (profile.Facilities.GetLevel(plan.FacilityType) != plan.TargetLevel - 1 ||
                (plan.Costs.Count > 0 && !ExtractionItemCostService.TryConsumeCosts(profile, plan.Costs, sourceContainers, out _)))
            {
                return false;
            }

            return profile.Facilities.TrySetLevel(plan.FacilityType, plan.TargetLevel);
        }
    }
}
