/*
 * Checks a weekly tower challenge configuration and throws InvalidOperationException at the first
 * rule it finds broken; it returns nothing when everything passes. ValidateOrThrow first checks
 * the identity fields and slot count. It then hands the floor list to ValidateFloors, which checks
 * each floor's entity rules through ValidateEntityRule. Finally it walks the rule selections and
 * sends every candidate rule through ValidateGameplayRule and ValidateWeaponPackage. Uniqueness is
 * tracked with ordinal HashSets that live for a single call, so candidate rule IDs and floor
 * entity rule IDs are each checked in their own ID space.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DALROVO
{
    public static class WeeklyTowerChallengeConfigValidator
    {
        /// <summary>
        /// SlotCount and the floor count are both required to be 10 but are checked separately, so
        /// a config with SlotCount 10 and nine floors still fails inside ValidateFloors.
        /// </summary>
        public static void ValidateOrThrow(WeeklyTowerChallengeConfig config)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            if (config.SchemaVersion < 7 || config.ProfileVersion <= 0 ||
                string.IsNullOrWhiteSpace(config.RulesetRevision))
            {
                throw new InvalidOperationException("Weekly tower config identity is invalid.");
            }
            if (config.SlotCount != 10)
            {
                throw new InvalidOperationException("Weekly tower SlotCount must be exactly 10.");
            }
            ValidateFloors(config.Floors);

            // These sets span the whole selection loop, so a RuleId reused in two different
            // selections fails just like a repeat inside one selection.
            var seenSelections = new HashSet<string>(StringComparer.Ordinal);
            var seenRules = new HashSet<string>(StringComparer.Ordinal);
            int weaponSelectionCount = 0;
            // A null selection list is treated as empty. The loop then runs zero times,
            // weaponSelectionCount stays 0, and the final check throws, so a list is required in
            // practice.
            foreach (var selection in config.RuleSelectionSlots ?? new List<WeeklyTowerRuleSelectionSlot>())
            {
                if (selection == null || string.IsNullOrWhiteSpace(selection.SelectionId) ||
                    !seenSelections.Add(selection.SelectionId))
                {
                    throw new InvalidOperationException("Weekly tower rule SelectionId values must be non-empty and unique.");
                }
                // NaN is tested explicitly because comparisons with NaN are always false and would
                // slip past the range checks. Quantity must lie between 1 and the candidate count:
                // with 3 candidates, 1 to 3 pass and 4 fails.
                if (float.IsNaN(selection.Probability) || float.IsInfinity(selection.Probability) ||
                    selection.Probability < 0f || selection.Probability > 1f ||
                    selection.Quantity <= 0 ||
                    selection.CandidateRules == null || selection.CandidateRules.Count == 0 ||
                    selection.Quantity > selection.CandidateRules.Count)
                {
                    throw new InvalidOperationException(
                        $"Weekly tower rule selection '{selection.SelectionId}' is invalid.");
                }
                // A rule counts as a weapon package when its WeaponIds list has at least one
                // entry. A selection must then be all weapon packages or none.
                bool hasWeaponPackage = selection.CandidateRules.Any(HasWeaponPackage);
                if (hasWeaponPackage &&
                    !selection.CandidateRules.All(HasWeaponPackage))
                {
                    throw new InvalidOperationException(
                        $"Weekly tower rule selection '{selection.SelectionId}' cannot mix weapon and ordinary rules.");
                }
                if (hasWeaponPackage)
                {
                    weaponSelectionCount++;
                    // The weapon selection must not repeat per challenge, must fire with
                    // probability exactly 1, and must pick one rule.
                    if (selection.RepeatPerChallenge || selection.Probability != 1f ||
                        selection.Quantity != 1)
                    {
                        throw new InvalidOperationException(
                            "The weapon-and-balance rule selection must be cycle-wide, guaranteed, and select exactly one rule.");
                    }
                }
                foreach (var rule in selection.CandidateRules)
                {
                    // A duplicate shows up as seenRules.Add returning false, and RuleRevision must
                    // be positive.
                    if (rule == null || string.IsNullOrWhiteSpace(rule.RuleId) ||
                        rule.RuleRevision <= 0 || !seenRules.Add(rule.RuleId))
                    {
                        throw new InvalidOperationException(
                            "Weekly tower RuleId values must be non-empty and globally unique.");
                    }
                    // Both checks run for every candidate, including ordinary rules.
                    // ValidateWeaponPackage still validates the WeaponIds list on rules without
                    // weapons.
                    ValidateGameplayRule(rule);
                    ValidateWeaponPackage(rule);
                }
            }
            // Zero weapon selections and two or more both fail here.
            if (weaponSelectionCount != 1)
            {
                throw new InvalidOperationException(
                    "Weekly tower config must define exactly one weapon-and-balance rule selection.");
            }
        }

        private static void ValidateFloors(
            IReadOnlyCollection<WeeklyTowerFloorDefinition> floors)
        {
            // Ten floors, each numbered 1 to 10 with no repeats through seenNumbers, means the
            // floors cover exactly 1 through 10 in any order.
            if (floors == null || floors.Count != 10)
                throw new InvalidOperationException("Weekly tower config must define exactly 10 floors.");
            var seenNumbers = new HashSet<int>();
            var seenRuleIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var floor in floors)
            {
                if (floor == null || floor.FloorNumber < 1 ||
                    floor.FloorNumber > 10 ||
                    !seenNumbers.Add(floor.FloorNumber) ||
                    floor.Revision <= 0 || string.IsNullOrWhiteSpace(floor.RoomId) ||
                    !IsValidSpawnArea(floor.SpawnArea) ||
                    floor.EntityRules == null || floor.EntityRules.Count == 0)
                {
                    throw new InvalidOperationException(
                        "Weekly tower floor definitions must cover 1-10 with valid rooms and candidates.");
                }
                // An entity rule ID must be unique on its own floor and across all floors, since
                // seenRuleIds persists over the outer loop.
                var localRules = new HashSet<string>(StringComparer.Ordinal);
                foreach (var rule in floor.EntityRules)
                {
                    if (rule == null || string.IsNullOrWhiteSpace(rule.RuleId) ||
                        rule.Revision <= 0 || !localRules.Add(rule.RuleId) ||
                        !seenRuleIds.Add(rule.RuleId))
                    {
                        throw new InvalidOperationException(
                            $"Weekly tower floor {floor.FloorNumber:00} has an invalid or duplicate EntityRule.");
                    }
                    ValidateEntityRule(rule);
                }
            }
        }

        public static bool IsValidSpawnArea(Rect area)
        {
            // The origin may be negative or zero. All four components must be finite, and only
            // width and height must be strictly positive.
            return IsFinite(area.x) && IsFinite(area.y) && IsFinite(area.width) &&
                IsFinite(area.height) && area.width > 0f && area.height > 0f;
        }
        private static bool IsFinite(float value) =>
            !float.IsNaN(value) && !float.IsInfinity(value);

        private static void ValidateEntityRule(WeeklyTowerEntityRuleDefinition rule)
        {
            if (rule.Entities == null || rule.Entities.Count == 0)
                throw new InvalidOperationException($"EntityRule '{rule.RuleId}' has no entities.");
            var entityIds = new HashSet<string>(StringComparer.Ordinal);
            // Counts are summed in a long so that many int counts cannot overflow, and the sum
            // must still fit in an int. For example, two entries of 1,500,000,000 give
            // 3,000,000,000, which exceeds 2,147,483,647 and throws.
            long total = 0;
            foreach (var entry in rule.Entities)
            {
                if (entry == null || string.IsNullOrWhiteSpace(entry.EntityId) ||
                    entry.Count <= 0 || !entityIds.Add(entry.EntityId))
                {
                    throw new InvalidOperationException(
                        $"EntityRule '{rule.RuleId}' has invalid or duplicate entity entries.");
                }
                total += entry.Count;
            }
            if (total <= 0 || total > int.MaxValue)
                throw new InvalidOperationException(
                    $"EntityRule '{rule.RuleId}' has an invalid total count.");
        }

        private static void ValidateGameplayRule(WeeklyTowerChallengeRule rule)
        {
            // Enum.IsDefined rejects integers cast to the enum that match no declared member,
            // before the switch runs.
            if (!Enum.IsDefined(typeof(WeeklyChallengeRuleType), rule.RuleType))
            {
                throw new InvalidOperationException(
                    $"Rule '{rule.RuleId}' has an invalid gameplay rule type.");
            }
            // Only None, FixedStartClass and FixedDifficulty are accepted; any other declared rule
            // type throws.
            switch (rule.RuleType)
            {
                case WeeklyChallengeRuleType.None:
                case WeeklyChallengeRuleType.FixedStartClass:
                case WeeklyChallengeRuleType.FixedDifficulty:
                    break;
                default:
                    throw new InvalidOperationException(
                        $"Rule '{rule.RuleId}' uses {rule.RuleType}, which conflicts with the pure weekly tower loadout.");
            }
            // The fixed difficulty is checked only when the rule type uses it, and the fixed class
            // fields below are handled the same way.
            if (rule.RuleType == WeeklyChallengeRuleType.FixedDifficulty &&
                !Enum.IsDefined(typeof(DifficultyType), rule.FixedDifficulty))
            {
                throw new InvalidOperationException(
                    $"Rule '{rule.RuleId}' has an invalid fixed difficulty.");
            }
            if (rule.RuleType == WeeklyChallengeRuleType.FixedStartClass &&
                (!Enum.IsDefined(typeof(PlayerClassType), rule.FixedClassType) ||
                 !Enum.IsDefined(typeof(ClassTier), rule.FixedClassTier)))
            {
                throw new InvalidOperationException(
                    $"Rule '{rule.RuleId}' has an invalid fixed class.");
            }
            // A null reference list becomes an empty array and passes. A null entry maps to a null
            // GUID and fails the blank check.
            string[] additionalGuids = (rule.AdditionalAbilityReferences?
                .Select(value => value?.AssetGUID) ?? Enumerable.Empty<string>()).ToArray();
            if (additionalGuids.Any(string.IsNullOrWhiteSpace) || additionalGuids
                    .Distinct(StringComparer.Ordinal).Count() != additionalGuids.Length)
            {
                throw new InvalidOperationException(
                    $"Rule '{rule.RuleId}' has invalid or duplicate additional abilities.");
            }
        }

        private static void ValidateWeaponPackage(WeeklyTowerChallengeRule rule)
        {
            ValidateStableIdList(rule.WeaponIds, $"rule '{rule.RuleId}' weapon");
            // The rarity and enhancement checks apply only when weapons are present. An
            // enhancement level of 0 is allowed.
            if (!HasWeaponPackage(rule)) return;
            if (!Enum.IsDefined(typeof(ItemRarity), rule.WeaponRarity) ||
                rule.WeaponEnhancementLevel < 0)
            {
                throw new InvalidOperationException(
                    $"Rule '{rule.RuleId}' has invalid weapon power values.");
            }
        }

        /// <summary>
        /// A null rule or a null WeaponIds list counts as having no weapon package.
        /// </summary>
        private static bool HasWeaponPackage(WeeklyTowerChallengeRule rule) =>
            rule?.WeaponIds != null && rule.WeaponIds.Count > 0;

        private static void ValidateStableIdList(IEnumerable<string> values, string label)
        {
            // A null list is treated as empty and passes. Duplicates are found by comparing the
            // distinct count with the length: for ["a","b","a"], 2 is not 3, so it throws.
            string[] parsed = values?.ToArray() ?? Array.Empty<string>();
            if (parsed.Any(string.IsNullOrWhiteSpace) ||
                parsed.Distinct(StringComparer.Ordinal).Count() != parsed.Length)
            {
                throw new InvalidOperationException(
                    $"Weekly tower {label} IDs must be non-empty and unique.");
            }
        }
    }
}
