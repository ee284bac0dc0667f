/*
 * Validates the character part of the config and brings a saved character in line with it.
 * TryValidateConfig checks each definition list in turn and stops at the first problem.
 * TryInitializeAndValidate runs that check first, then rebuilds the saved attribute, talent and
 * injury lists from the config, and finally checks the equipped slots. The rebuilt lists are
 * written into the character even when the later slot check fails.
 */
using System;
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

            // The check is written as a negated comparison so that NaN, which fails every
            // comparison, is rejected along with zero and negative values.
            if (!(config.DefaultSearchSpeedMultiplier > 0f))
            {
                issue = "Character search speed multiplier must be positive.";
                return false;
            }

            // One set is reused for every list and cleared between them, so the same id may appear
            // in different lists.
            var ids = new HashSet<string>();
            foreach (ExtractionCharacterAttributeDefinition attribute in config.AttributeDefinitions ?? new List<ExtractionCharacterAttributeDefinition>())
            {
                if (attribute == null || string.IsNullOrWhiteSpace(attribute.AttributeId) || !ids.Add(attribute.AttributeId))
                {
                    issue = "Character attribute is null, blank or duplicated: " + attribute?.AttributeId;
                    return false;
                }

                // These bounds are what make the later Math.Clamp call valid, since Math.Clamp
                // throws when the minimum exceeds the maximum.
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
                // MaxSeverity must be at least 1, because it later caps saved severities.
                if (injury == null || string.IsNullOrWhiteSpace(injury.InjuryId) || !ids.Add(injury.InjuryId) || injury.MaxSeverity <= 0)
                {
                    issue = "Character injury is null, blank, duplicated or never stacks: " + injury?.InjuryId;
                    return false;
                }
            }

            return ValidateIdList(config.EquipmentSlotIds, "equipment slot", ref issue) &&
                   ValidateIdList(config.BaselineAbilityIds, "baseline ability", ref issue);
        }

        /// <summary>
        /// Brings a saved character in line with the config: every configured attribute gets a
        /// value (its default when missing), values are clamped to their bounds, unknown
        /// attributes, talents and healed injuries are dropped, and injuries are capped at their
        /// maximum. Equipped slots must be slots the config knows.
        /// </summary>
        public static bool TryInitializeAndValidate(
            ExtractionCharacterProfile character,
            ExtractionEquipmentState equipment,
            ExtractionCharacterConfig config,
            out string error)
        {
            // error is null on success; on failure it holds the first problem found.
            error = null;
            if (character == null || config == null)
            {
                error = "Character profile or config is null.";
                return false;
            }

            // The config is validated first, so the loops below can rely on non-null, unique
            // definition entries and ordered bounds.
            if (!TryValidateConfig(config, ref error))
            {
                return false;
            }

            var values = new List<ExtractionCharacterValue>();
            foreach (ExtractionCharacterAttributeDefinition attribute in config.AttributeDefinitions)
            {
                ExtractionCharacterValue saved = character.AttributeValues?.Find(v => v != null && v.AttributeId == attribute.AttributeId);
                // A missing or NaN saved value takes the default, and every value is then clamped.
                // With bounds 0..10 and default 5, a saved 12 becomes 10 and a missing value
                // becomes 5. Saved values for attributes the config does not define are dropped,
                // since only configured attributes are rebuilt.
                float value = saved == null || float.IsNaN(saved.Value) ? attribute.DefaultValue : saved.Value;
                values.Add(new ExtractionCharacterValue
                {
                    AttributeId = attribute.AttributeId,
                    Value = Math.Clamp(value, attribute.MinValue, attribute.MaxValue)
                });
            }

            character.AttributeValues = values;
            var talents = new List<string>();
            foreach (string talentId in character.UnlockedTalentIds ?? new List<string>())
            {
                // Unknown talent ids and repeats are dropped; each first occurrence keeps its
                // original order.
                if (config.TalentDefinitions.Exists(t => t.TalentId == talentId) && !talents.Contains(talentId))
                {
                    talents.Add(talentId);
                }
            }

            character.UnlockedTalentIds = talents;
            var injuries = new List<ExtractionCharacterInjuryState>();
            foreach (ExtractionCharacterInjuryState injury in character.Injuries ?? new List<ExtractionCharacterInjuryState>())
            {
                ExtractionCharacterInjuryDefinition definition = injury == null ? null : config.InjuryDefinitions.Find(d => d.InjuryId == injury.InjuryId);
                // An injury needs a known id and a positive severity, and a repeated id keeps only
                // its first entry. Severity is capped: 7 with MaxSeverity 3 is stored as 3.
                if (definition != null && injury.Severity > 0 && !injuries.Exists(i => i.InjuryId == injury.InjuryId))
                {
                    injuries.Add(new ExtractionCharacterInjuryState { InjuryId = injury.InjuryId, Severity = Math.Min(injury.Severity, definition.MaxSeverity) });
                }
            }

            character.Injuries = injuries;
            // A non-positive or NaN search speed falls back to the config default.
            if (!(character.SearchSpeedMultiplier > 0f))
            {
                character.SearchSpeedMultiplier = config.DefaultSearchSpeedMultiplier;
            }

            // Null equipment and null slots pass. The first slot id the config does not list fails
            // the call.
            foreach (ExtractionEquipmentSlotState slot in equipment?.Slots ?? new List<ExtractionEquipmentSlotState>())
            {
                if (slot != null && !config.EquipmentSlotIds.Contains(slot.SlotId))
                {
                    error = $"Equipped slot '{slot.SlotId}' is not a configured equipment slot.";
                    return false;
                }
            }

            return true;
        }

        private static bool ValidateIdList(List<string> values, string label, ref string issue)
        {
            // Used for slot and ability ids. Blank or repeated values fail, and a null list
            // passes.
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
