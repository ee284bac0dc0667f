using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// The enhancement and forge steps and the affixes a weapon can take, each with its costs.
    /// </summary>
    [Serializable]
    public sealed class ExtractionWeaponGrowthDefinition
    {
        public string ItemDefinitionId;
        public List<ExtractionWeaponGrowthStepDefinition> EnhancementSteps = new List<ExtractionWeaponGrowthStepDefinition>();
        public List<ExtractionWeaponGrowthStepDefinition> ForgeSteps = new List<ExtractionWeaponGrowthStepDefinition>();
        public List<ExtractionWeaponAffixDefinition> Affixes = new List<ExtractionWeaponAffixDefinition>();
    }
}
