using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Treats a condition at the clinic: the clinic must be at the treatment's level, the cost is
    /// paid from the given containers, the injury is healed and the condition recorded as treated.
    /// </summary>
    public static class ExtractionMedicalTreatmentTransactionService
    {
        public static bool TryCompleteTreatment(
            ExtractionProfileSaveData profile,
            ExtractionMedicalTreatmentDefinition treatment,
            IExtractionItemCatalog catalog,
            List<ExtractionInventoryContainerType> costSourceContainers)
        {
            if (profile == null || treatment == null || !treatment.IsValid)
            {
                return false;
            }

            profile.EnsureInitialized();
            int clinicLevel = Math.Max(
                profile.Facilities.GetLevel(ExtractionFacilityType.Medical),
                profile.Facilities.GetLevel(ExtractionFacilityType.Clinic));
            if (clinicLevel < treatment.RequiredMedicalLevel)
            {
                return false;
            }

            var costs = new List<ExtractionItemCost> { new ExtractionItemCost(treatment.CostItemDefinitionId, treatment.CostQuantity) };
            if (!ExtractionItemCostService.TryConsumeCosts(profile, costs, costSourceContainers, out _))
            {
                return false;
            }

            profile.Character.Injuries.RemoveAll(i => i != null && i.InjuryId == treatment.ConditionId);
            if (!profile.MedicalTreatments.HasTreatedCondition(treatment.ConditionId))
            {
                profile.MedicalTreatments.TreatedConditionIds.Add(treatment.ConditionId);
            }

            return true;
        }
    }
}
