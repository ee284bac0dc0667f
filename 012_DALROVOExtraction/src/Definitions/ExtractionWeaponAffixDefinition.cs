/*
 * Weapon affix by id with its item costs; the costs list starts empty, not null.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    [Serializable]
    public sealed class ExtractionWeaponAffixDefinition
    {
        public string AffixId;
        public List<ExtractionItemCost> Costs = new List<ExtractionItemCost>();

        public ExtractionWeaponAffixDefinition(string affixId)
        {
            AffixId = affixId;
        }
    }
}
