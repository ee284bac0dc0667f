/*
 * One enhancement or forge step: the level it reaches and its item costs, a list that starts
 * empty.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    [Serializable]
    public sealed class ExtractionWeaponGrowthStepDefinition
    {
        public int TargetLevel;
        public List<ExtractionItemCost> Costs = new List<ExtractionItemCost>();

        public ExtractionWeaponGrowthStepDefinition(int targetLevel)
        {
            TargetLevel = targetLevel;
        }
    }
}
