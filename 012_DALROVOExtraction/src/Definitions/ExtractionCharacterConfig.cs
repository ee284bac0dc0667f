/*
 * Groups the mode's character rules in one serializable object. Every list starts empty rather
 * than null, so a fresh config can be iterated without null checks. Attributes, talents and
 * injuries are definition objects; equipment slots and baseline abilities are plain ids.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// The character rules of the mode: attributes, talents, injuries, equipment slots and baseline abilities.
    /// </summary>
    [Serializable]
    public sealed class ExtractionCharacterConfig
    {
        /// <summary>
        /// A multiplier of 1 leaves search speed unchanged.
        /// </summary>
        public float DefaultSearchSpeedMultiplier = 1f;
        public List<ExtractionCharacterAttributeDefinition> AttributeDefinitions = new List<ExtractionCharacterAttributeDefinition>();
        public List<ExtractionCharacterTalentDefinition> TalentDefinitions = new List<ExtractionCharacterTalentDefinition>();
        public List<ExtractionCharacterInjuryDefinition> InjuryDefinitions = new List<ExtractionCharacterInjuryDefinition>();
        public List<string> EquipmentSlotIds = new List<string>();
        public List<string> BaselineAbilityIds = new List<string>();
    }
}
