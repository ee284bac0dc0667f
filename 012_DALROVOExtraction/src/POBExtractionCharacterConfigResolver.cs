/*
 * Defines the fixed attribute, talent, injury, equipment slot and ability ids that the character
 * runtime binds to. It builds the starter character config from those ids and checks any other
 * config against the same fixed set. The starter config passes TryValidateBindings because it uses
 * only these constants and a search speed multiplier of 1. Validation stops at the first problem
 * and reports it through issue.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO.Extraction
{
    /// <summary>POB-local 角色 runtime 绑定与数值常量。</summary>
    public static class POBExtractionCharacterConfigResolver
    {
        /// <summary>
        /// Attribute ids accepted by IsSupportedAttribute.
        /// </summary>
        public const string HealthFlatAttributeId = "health-flat";
        public const string AttackDamagePercentAttributeId = "attack-damage-percent";
        public const string MovementPercentAttributeId = "movement-percent";

        /// <summary>
        /// Talent and injury ids accepted by validation; double-jump is the only talent allowed.
        /// </summary>
        public const string DoubleJumpTalentId = "double-jump";
        public const string WoundedInjuryId = "wounded";
        public const string LegInjuryId = "leg-injury";

        /// <summary>
        /// Slot ids accepted by IsSupportedEquipmentSlot. The weapon loadout bridge matches the
        /// "weapon" prefix these two share.
        /// </summary>
        public const string PrimaryWeaponSlotId = "weapon-primary";
        public const string SecondaryWeaponSlotId = "weapon-secondary";
        public const string RelicSlotId = "relic-1";
        public const string CardSlotId = "card-1";
        public const string CardSlot2Id = "card-2";

        /// <summary>
        /// Ability ids accepted by IsSupportedBaselineAbility.
        /// </summary>
        public const string MoveAbilityId = "move";
        public const string JumpAbilityId = "jump";
        public const string DashAbilityId = "dash";

        public static ExtractionCharacterConfig CreateStarterConfig()
        {
            return new ExtractionCharacterConfig
            {
                DefaultSearchSpeedMultiplier = 1f,
                AttributeDefinitions =
                {
                    new ExtractionCharacterAttributeDefinition(HealthFlatAttributeId, 0f, 0f, 1000f),
                    new ExtractionCharacterAttributeDefinition(AttackDamagePercentAttributeId, 0f, 0f, 4f),
                    new ExtractionCharacterAttributeDefinition(MovementPercentAttributeId, 0f, 0f, 1f),
                },
                TalentDefinitions =
                {
                    new ExtractionCharacterTalentDefinition(DoubleJumpTalentId),
                },
                InjuryDefinitions =
                {
                    new ExtractionCharacterInjuryDefinition(WoundedInjuryId, maximumStackCount: 3),
                    new ExtractionCharacterInjuryDefinition(LegInjuryId, maximumStackCount: 3),
                },
                EquipmentSlotIds =
                {
                    PrimaryWeaponSlotId,
                    SecondaryWeaponSlotId,
                    RelicSlotId,
                    CardSlotId,
                    CardSlot2Id,
                },
                BaselineAbilityIds =
                {
                    MoveAbilityId,
                    JumpAbilityId,
                    DashAbilityId,
                },
            };
        }

        public static bool TryValidateBindings(ExtractionCharacterConfig config, out string issue)
        {
            issue = null;
            if (config == null)
                return Fail("Character config is null.", out issue);
            // The tolerance absorbs float rounding: 1.00005 passes, while 1.001 fails.
            if (Math.Abs(config.DefaultSearchSpeedMultiplier - 1f) > 0.0001f)
                return Fail("POB Extraction v1 search speed multiplier must be 1.0.", out issue);

            if (config.AttributeDefinitions != null)
            {
                // Null entries in the definition lists are skipped. Null ids in the slot and
                // ability lists fail instead, because null matches no constant.
                foreach (var definition in config.AttributeDefinitions)
                {
                    if (definition != null && !IsSupportedAttribute(definition.AttributeId))
                        return Fail($"Unknown POB character attribute id '{definition.AttributeId}'.", out issue);
                }
            }

            if (config.TalentDefinitions != null)
            {
                foreach (var definition in config.TalentDefinitions)
                {
                    if (definition != null && definition.TalentId != DoubleJumpTalentId)
                        return Fail($"Unknown POB character talent id '{definition.TalentId}'.", out issue);
                }
            }

            if (config.InjuryDefinitions != null)
            {
                foreach (var definition in config.InjuryDefinitions)
                {
                    if (definition != null && !IsSupportedInjury(definition.InjuryId))
                        return Fail($"Unknown POB character injury id '{definition.InjuryId}'.", out issue);
                }
            }

            // Only membership is checked, so a slot listed twice still passes.
            if (!TryValidateIds(config.EquipmentSlotIds, IsSupportedEquipmentSlot, "equipment slot", out issue))
                return false;
            if (!TryValidateIds(config.BaselineAbilityIds, IsSupportedBaselineAbility, "baseline ability", out issue))
                return false;
            return true;
        }

        private static bool IsSupportedAttribute(string id)
        {
            return id == HealthFlatAttributeId ||
                   id == AttackDamagePercentAttributeId ||
                   id == MovementPercentAttributeId;
        }

        private static bool IsSupportedInjury(string id)
        {
            return id == WoundedInjuryId || id == LegInjuryId;
        }

        private static bool IsSupportedEquipmentSlot(string id)
        {
            return id == PrimaryWeaponSlotId ||
                   id == SecondaryWeaponSlotId ||
                   id == RelicSlotId ||
                   id == CardSlotId ||
                   id == CardSlot2Id;
        }

        private static bool IsSupportedBaselineAbility(string id)
        {
            return id == MoveAbilityId || id == JumpAbilityId || id == DashAbilityId;
        }

        /// <summary>
        /// A null or empty list counts as valid.
        /// </summary>
        private static bool TryValidateIds(
            List<string> ids,
            Func<string, bool> isSupported,
            string label,
            out string issue)
        {
            issue = null;
            if (ids == null)
                return true;

            foreach (var id in ids)
            {
                if (!isSupported(id))
                    return Fail($"Unknown POB character {label} id '{id}'.", out issue);
            }

            return true;
        }

        /// <summary>
        /// Sets issue and returns false in one expression, so callers can write `return Fail(...)`.
        /// </summary>
        private static bool Fail(string message, out string issue)
        {
            issue = message;
            return false;
        }
    }
}
