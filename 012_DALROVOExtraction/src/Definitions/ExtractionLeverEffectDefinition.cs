/*
 * Holds one inline lever effect: the kind of change, the id it targets, an amount and a safety
 * minimum in seconds, all copied unchecked by the constructor.
 */
using System;

namespace DALROVO.Extraction
{
    [Serializable]
    public sealed class ExtractionLeverEffectDefinition
    {
        public ExtractionLeverEffectType EffectType;
        public string TargetId;
        public int Amount;
        public int SafetyMinimumSeconds;

        public ExtractionLeverEffectDefinition(ExtractionLeverEffectType effectType, string targetId, int amount, int safetyMinimumSeconds)
        {
            EffectType = effectType;
            TargetId = targetId;
            Amount = amount;
            SafetyMinimumSeconds = safetyMinimumSeconds;
        }
    }
}
