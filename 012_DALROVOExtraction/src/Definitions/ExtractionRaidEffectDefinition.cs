using System;

namespace DALROVO.Extraction
{
    /// <summary>
    /// An effect that a phase rule or a gate applies to the running raid.
    /// </summary>
    [Serializable]
    public sealed class ExtractionRaidEffectDefinition
    {
        public string EffectId;
        public ExtractionRaidEffectType EffectType;
        public string TargetId;
        public float Amount;
        public int SafetyMinimumSeconds;

        public ExtractionRaidEffectDefinition(
            string effectId,
            ExtractionRaidEffectType effectType,
            string targetId,
            float amount,
            int safetyMinimumSeconds)
        {
            EffectId = effectId;
            EffectType = effectType;
            TargetId = targetId;
            Amount = amount;
            SafetyMinimumSeconds = safetyMinimumSeconds;
        }
    }
}
