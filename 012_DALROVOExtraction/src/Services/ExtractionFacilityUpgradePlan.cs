/*
 * Builds an upgrade plan from the definition of the level being reached. That level becomes
 * TargetLevel, and each non-null upgrade cost is copied as an item cost. A null cost list gives an
 * empty Costs list. The definition itself must not be null.
 */
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// The next level of a facility and what reaching it costs.
    /// </summary>
    public sealed class ExtractionFacilityUpgradePlan
    {
        public ExtractionFacilityUpgradePlan(ExtractionFacilityDefinition definition)
        {
            FacilityType = definition.FacilityType;
            TargetLevel = definition.Level;
            Costs = new List<ExtractionItemCost>();
            foreach (ExtractionFacilityUpgradeCost cost in definition.UpgradeCosts ?? new List<ExtractionFacilityUpgradeCost>())
            {
                if (cost != null)
                {
                    Costs.Add(new ExtractionItemCost(cost.ItemDefinitionId, cost.Quantity));
                }
            }
        }

        public ExtractionFacilityType FacilityType { get; }
        public int TargetLevel { get; }
        public List<ExtractionItemCost> Costs { get; }
    }
}
