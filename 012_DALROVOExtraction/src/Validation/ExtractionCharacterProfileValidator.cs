using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Checks the character rules of the config, and a saved character against them.
    /// </summary>
    public static class ExtractionCharacterProfileValidator
    {
        /// <summary>
        /// Ids are non-blank and unique within each list, attribute defaults lie within their
        /// bounds, injuries stack at least once and the search speed is positive. issue is only
        /// written on failure.
        /// </summary>
        public static bool TryValidateConfig(ExtractionCharacterConfig config, ref string issue)
        {
            if (config == null)
            {
                issue = "Character config is null.";
                return false;
            }

            if (!(config.DefaultSearchSpeedMultiplier > 0f))
            {
                issue = "Character search speed multiplier must be positive.";
                return false;
            }

            var ids = new HashSet<string>();
            foreach (ExtractionCharacterAttributeDefinition attribute in config.AttributeDefinitions ?? new List<ExtractionCharacterAttributeDefinition>())
            {
                if (attribute == null || string.IsNullOrWhiteSpace(attribute.AttributeId) || !ids.Add(attribute.AttributeId))
                {
                    issue = "Character attribute is null, blank or duplicated: " + attribute?.AttributeId;
                    return false;
                }

                if (attribute.MinValue > attribute.MaxValue || attribute.DefaultValue < attribute.MinValue || attribute.DefaultValue > attribute.MaxValue)
                {
                    issue = $"Character attribute '{attribute.AttributeId}' default lies outside its bounds.";
                    return false;
                }
            }

            ids.Clear();
            foreach (ExtractionCharacterTalentDefinition talent in config.TalentDefinitions ?? new List<ExtractionCharacterTalentDefinition>())
            {
                if (talent == null || string.IsNullOrWhiteSpace(talent.TalentId) || !ids.Add(talent.TalentId))
                {
                    issue = "Character talent is null, blank or duplicated: " + talent?.TalentId;
                    return false;
                }
            }

            ids.Clear();
            foreach (ExtractionCharacterInjuryDefinition injury in config.InjuryDefinitions ?? new List<ExtractionCharacterInjuryDefinition>())
            {
                if (injury == null || string.IsNullOrWhiteSpace(injury.InjuryId) || !ids.Add(injury.InjuryId) || injury.MaxSeverity <= 0)
                {
                    issue = "Character injury is null, blank, duplicated or never stacks: " + injury?.InjuryId;
                    return false;
                }
            }

            return ValidateIdList(config.EquipmentSlotIds, "equipment slot", ref issue) &&
                   ValidateIdList(config.BaselineAbilityIds, "baseline ability", ref issue);
        }

        private static bool ValidateIdList(List<string> values, string label, ref string issue)
        {
            var ids = new HashSet<string>();
            foreach (string value in values ?? new List<string>())
            {
                if (string.IsNullOrWhiteSpace(value) || !ids.Add(value))
                {
                    issue = $"Character {label} id is blank or duplicated: {value}";
                    return false;
                }
            }

            return true;
        }
    }
}
