/*
 * Each instance is one level of one facility type. Effects and upgrade costs are added after
 * construction, and the shared unlock and talent fields are left for the caller to set.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// One level of a base facility: its effects and what reaching it costs.
    /// </summary>
    [Serializable]
    public sealed class ExtractionFacilityDefinition
    {
        public ExtractionFacilityType FacilityType;
        public int Level;
        public string RequiredSharedUnlockId;
        public int RequiredSharedUnlockLevel;
        public string RequiredSharedTalentId;
        /// <summary>
        /// Starts empty; each effect pairs an effect id with an integer value.
        /// </summary>
        public List<ExtractionFacilityEffect> Effects = new List<ExtractionFacilityEffect>();
        public List<ExtractionFacilityUpgradeCost> UpgradeCosts = new List<ExtractionFacilityUpgradeCost>();

        public ExtractionFacilityDefinition(ExtractionFacilityType facilityType, int level)
        {
            FacilityType = facilityType;
            Level = level;
        }
    }
}
