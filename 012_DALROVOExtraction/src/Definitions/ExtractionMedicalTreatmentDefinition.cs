/*
 * Defines a treatment for one condition, paid in a quantity of one item and gated by a medical
 * level. IsValid needs non-blank treatment, condition and cost item ids, a cost above 0 and a
 * level of 0 or more. The shared unlock and talent fields are not set by the constructor, and
 * IsValid does not look at them.
 */
using System;

namespace DALROVO.Extraction
{
    [Serializable]
    public sealed class ExtractionMedicalTreatmentDefinition
    {
        public string TreatmentId;
        public string ConditionId;
        public string CostItemDefinitionId;
        public int CostQuantity;
        public int RequiredMedicalLevel;
        public string RequiredSharedUnlockId;
        public int RequiredSharedUnlockLevel;
        public string RequiredSharedTalentId;

        public ExtractionMedicalTreatmentDefinition(string treatmentId, string conditionId, string costItemDefinitionId, int costQuantity, int requiredMedicalLevel)
        {
            TreatmentId = treatmentId;
            ConditionId = conditionId;
            CostItemDefinitionId = costItemDefinitionId;
            CostQuantity = costQuantity;
            RequiredMedicalLevel = requiredMedicalLevel;
        }

        public bool IsValid =>
            !string.IsNullOrWhiteSpace(TreatmentId) && !string.IsNullOrWhiteSpace(ConditionId) &&
            !string.IsNullOrWhiteSpace(CostItemDefinitionId) && CostQuantity > 0 && RequiredMedicalLevel >= 0;
    }
}
