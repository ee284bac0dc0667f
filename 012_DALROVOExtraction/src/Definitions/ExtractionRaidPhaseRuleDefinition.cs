/*
 * Plain data row that ties a raid rule profile and difficulty level to an effect by a countdown
 * threshold; the constructor stores every value unchecked.
 */
using System;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Applies an effect once the raid's remaining time falls to RemainingSeconds.
    /// </summary>
    [Serializable]
    public sealed class ExtractionRaidPhaseRuleDefinition
    {
        public string RuleId;
        public string ProfileId;
        public int DifficultyLevel;
        /// <summary>
        /// Counts seconds still left on the raid clock, not seconds elapsed.
        /// </summary>
        public int RemainingSeconds;
        /// <summary>
        /// Refers to the effect by its id only, so the effect itself has to be looked up before it
        /// is applied.
        /// </summary>
        public string EffectId;

        public ExtractionRaidPhaseRuleDefinition(string ruleId, string profileId, int difficultyLevel, int remainingSeconds, string effectId)
        {
            RuleId = ruleId;
            ProfileId = profileId;
            DifficultyLevel = difficultyLevel;
            RemainingSeconds = remainingSeconds;
            EffectId = effectId;
        }
    }
}
