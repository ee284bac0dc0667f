using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// The phase rules and raid effects the raid started with, so later config changes don't alter a running raid.
    /// </summary>
    [Serializable]
    public sealed class ExtractionRaidRuleSnapshot
    {
        public string ProfileId;
        public int DifficultyLevel;
        public List<ExtractionRaidPhaseRuleDefinition> PhaseRules = new List<ExtractionRaidPhaseRuleDefinition>();
        public List<ExtractionRaidEffectDefinition> Effects = new List<ExtractionRaidEffectDefinition>();
    }
}
